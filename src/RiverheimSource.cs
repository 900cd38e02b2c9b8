/*
 * Reads river flow out of Riverheim's world generation and attaches it to the channels Dalvavo
 * hands to Valheim. Harmony postfixes on the two builders' Compute methods run in sequence: the
 * index postfix records catchment, width and Strahler order per index vertex, and the spline
 * postfix maps each built spline to the flow along its own vertex list. Both tables are weakly
 * keyed, so the spline step finds flow only if the same index passed through the first postfix.
 * Channels later samples each river spline, matches samples to the recorded vertices, and scales
 * everything by the stretch factor. Any failure is reported once through Status, and the channels
 * then carry no flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Riverheim;
using Riverheim.Rendering;
using Riverheim.Util.Splines;
using Riverheim.Util.Tilings;
using Riverheim.World;
using Riverheim.World.Rivers;
using UnityEngine;
using Vec2 = UnityEngine.Vector2;

namespace Dalvavo
{
    /// <summary>
    /// Everything that reads Riverheim's rivers: once per world, when Dalvavo turns them into
    /// the components Valheim draws water from.
    /// </summary>
    internal static class RiverheimSource
    {
        /// <summary>The flow recorded at every vertex of a polyline index.</summary>
        private sealed class VertexFlow
        {
            /// <summary>
            /// Catchment per vertex, in the order of index.Vertices(); zero where the vertex lies
            /// on no tile or no basin.
            /// </summary>
            public float[] Drained;
            public float[] Width;
            /// <summary>
            /// Strahler number clamped into a byte, so 300 becomes 255 and -1 becomes 0.
            /// </summary>
            public byte[] Order;

            /// <summary>The highest river id on any tile; rivers past it are straits.</summary>
            public int LastRiver;
        }

        /// <summary>The flow Valheim gets: along the spline it follows.</summary>
        private sealed class Flow
        {
            /// <summary>
            /// Index vertex positions in the order of this river's vertex list; Read searches them
            /// for each sample's nearest vertex.
            /// </summary>
            public Rfloat2[] At;
            public float[] Drained;
            public float[] Width;
            public byte[] Order;

            /// <summary>Past the last river on a tile: no flow is read for it.</summary>
            public bool Strait;
        }

        /// <summary>The flow at every vertex, for each index until its rivers are built.</summary>
        private static readonly ConditionalWeakTable<RiverPolylineIndex, VertexFlow> vertexFlows =
            new ConditionalWeakTable<RiverPolylineIndex, VertexFlow>();

        /// <summary>The flow along each river's spline.</summary>
        private static readonly ConditionalWeakTable<Spline, Flow> flows = new ConditionalWeakTable<Spline, Flow>();

        /// <summary>
        /// Samples each river's spline, drops points whose tangent has no length, and attaches flow
        /// when the spline has any recorded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Channel[] Channels(object renderer, float stretch)
        {
            var components = new List<Channel>();
            foreach (River river in Rivers((WorldRenderer)renderer))
            {
                var at = new List<Vec2>();
                var up = new List<Vec2>();
                var width = new List<float>();
                var depth = new List<float>();
                // The step shrinks as stretch grows, so with stretch 2 it is 4 before scaling and
                // 8 after Stretched.
                foreach (PolylineProgress point in SplineWalk.Walk(river.spline, 8.0 / stretch))
                {
                    Rfloat2 p = river.spline.EvaluatePosition(point);
                    Rfloat2 t = river.spline.EvaluateTangent(point);
                    double length = Math.Sqrt(t.x * t.x + t.y * t.y);
                    // A zero tangent can't be normalised; the whole sample is skipped, so all four
                    // lists keep the same length.
                    if (length < 1e-9) continue;
                    at.Add(new Vec2((float)p.x, (float)p.y));
                    up.Add(new Vec2((float)(t.x / length), (float)(t.y / length)));
                    RiverVertexData data = river.data.Evaluate(point);
                    width.Add((float)data.width);
                    depth.Add((float)data.depth);
                }
                var channel = new Channel
                {
                    At = at.ToArray(),
                    Up = up.ToArray(),
                    Width = width.ToArray(),
                    Depth = depth.ToArray(),
                    Riverheim = true
                };
                // Read must run before Stretched: it compares channel positions with flow.At,
                // which are both still unscaled at this point.
                if (flows.TryGetValue(river.spline, out Flow flow)) Read(flow, channel);
                if (stretch != 1f) Stretched(channel, stretch);
                components.Add(channel);
            }

            return components.ToArray();
        }

        /// <summary>
        /// Scales a channel's positions and widths, and its flow with them.
        /// </summary>
        private static void Stretched(Channel channel, float stretch)
        {
            for (int i = 0; i < channel.Count; i++)
            {
                channel.At[i] *= stretch;
                channel.Width[i] *= stretch;
            }
            // Drained is still null when no flow was found for the spline, so only geometry gets
            // scaled.
            if (channel.Drained == null) return;
            for (int i = 0; i < channel.Count; i++)
            {
                // Drained is an area and scales with the square: at stretch 2 a catchment of 10
                // becomes 40.
                channel.Drained[i] *= stretch * stretch;
                channel.FlowWidth[i] *= stretch;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Patch(Harmony harmony)
        {
            try
            {
                // As postfixes, these run after Compute returns, and __result is the object it
                // built.
                harmony.Patch(AccessTools.Method(typeof(RiverPolylineIndexBuilder), "Compute"),
                    postfix: new HarmonyMethod(typeof(RiverheimSource), nameof(IndexBuilt)));
                harmony.Patch(AccessTools.Method(typeof(RiverSplineBuilder), "Compute"),
                    postfix: new HarmonyMethod(typeof(RiverheimSource), nameof(SplinesBuilt)));
            }
            catch (Exception e)
            {
                // When patching fails, no flow is ever recorded, and every channel keeps only its
                // sampled widths and depths.
                Fail(e);
            }
        }

        /// <summary>
        /// Shared by every failure path, so only the first error reaches Status.
        /// </summary>
        private static bool failed;

        private static void IndexBuilt(object __instance, object __result)
        {
            // The exception is caught here, so it doesn't propagate out of Riverheim's Compute.
            try { ReadIndex(__instance, __result); } catch (Exception e) { Fail(e); }
        }

        private static void SplinesBuilt(object __instance, object __result)
        {
            try { ReadSplines(__instance, __result); } catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Warns once: the rivers then keep their own widths, and their flow comes from how
        /// long they are.
        /// </summary>
        private static void Fail(Exception e)
        {
            if (failed) return;
            failed = true;
            // GetBaseException reports the innermost cause rather than a wrapping exception.
            Status.Write("couldn't read Riverheim's river flow (" + e.GetBaseException().Message
                + "): rivers keep their widths, and their flow comes from their length instead");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadIndex(object instance, object result)
        {
            var builder = (RiverPolylineIndexBuilder)instance;
            var index = (RiverPolylineIndex)result;
            // ReadSplines indexes arrays built from this same Vertices() order by the ids in each
            // river's vertex list.
            Rfloat2[] vertices = index.Vertices().ToArray();
            var flow = new VertexFlow
            {
                Drained = new float[vertices.Length],
                Width = new float[vertices.Length],
                Order = new byte[vertices.Length],
                LastRiver = -1
            };
            for (int i = 0; i < vertices.Length; i++)
            {
                // A vertex outside the tiling, or on a tile with no basin, keeps zero flow.
                Tile? tile = builder.tiling.GetTile(vertices[i]);
                RiverBasinTile basin = tile.HasValue ? builder.basins[tile.Value] : null;
                if (basin != null)
                {
                    flow.Drained[i] = (float)basin.catchment;
                    flow.Width[i] = (float)basin.width;
                    flow.Order[i] = (byte)Math.Min(Math.Max(basin.strahlerNumber, 0), 255);
                }
            }
            // The highest river id on any tile; rivers with a later id are straits.
            foreach (Tile tile in builder.tiling.Tiles)
            {
                // Tiles without a river give null and are skipped; with no river anywhere
                // LastRiver stays -1.
                RiverTile river = builder.rivers[tile];
                if (river != null) flow.LastRiver = Math.Max(flow.LastRiver, river.riverId);
            }
            // ConditionalWeakTable.Add throws on an existing key, so a rebuilt index first drops
            // its old entry.
            vertexFlows.Remove(index);
            vertexFlows.Add(index, flow);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadSplines(object instance, object result)
        {
            var builder = (RiverSplineBuilder)instance;
            var splines = (River[])result;
            // Without the index's vertex flow, because the first postfix didn't run or failed, no
            // spline gets flow.
            if (splines == null || !vertexFlows.TryGetValue(builder.index, out VertexFlow vertexFlow)) return;

            RiverPolylineIndex index = builder.index;
            Rfloat2[] all = index.Vertices().ToArray();
            var principals = new HashSet<int>(index.Principals());

            // Walk the rivers in the order the splines come in: the principals first, then
            // the tributaries of each river in turn.
            var order = new List<int>();
            // Breadth-first from the principals: each river is followed by later queue entries for
            // its tributaries.
            var queue = new Queue<int>(index.Principals());
            while (queue.Count > 0)
            {
                int next = queue.Dequeue();
                order.Add(next);
                foreach (RiverData.Tributary tributary in index.GetRiverData(next).Tributaries())
                {
                    queue.Enqueue(tributary.riverId);
                }
            }
            // A count mismatch means splines and ids can't be paired by position, so nothing is
            // recorded.
            if (order.Count != splines.Length)
            {
                Fail(new InvalidOperationException("Riverheim made " + splines.Length
                    + " rivers where Dalvavo counts " + order.Count));
                return;
            }

            // Every principal's spline should begin at its first vertex; if one doesn't, the
            // order is unknown and no flow is recorded.
            for (int i = 0; i < splines.Length; i++)
            {
                if (!principals.Contains(order[i])) continue;
                List<int> list = index.GetRiverData(order[i]).vertices;
                if (list.Count == 0) continue;
                Rfloat2 start = default;
                // Only the first walked point is taken, as the spline's start.
                foreach (PolylineProgress point in SplineWalk.Walk(splines[i].spline, 8.0))
                {
                    start = splines[i].spline.EvaluatePosition(point);
                    break;
                }
                Rfloat2 mouth = all[list[0]];
                double dx = start.x - mouth.x, dy = start.y - mouth.y;
                // Starts more than 5 units from the first vertex (squared distance above 25) count
                // as a mismatch.
                if (dx * dx + dy * dy > 5.0 * 5.0)
                {
                    Fail(new InvalidOperationException(
                        "Riverheim's rivers came out in an order Dalvavo doesn't know"));
                    return;
                }
            }

            for (int i = 0; i < splines.Length; i++)
            {
                // Despite its name, this holds any river id in the walk, tributaries included.
                int principal = order[i];
                List<int> list = index.GetRiverData(principal).vertices;
                int count = list.Count;
                var flow = new Flow
                {
                    At = new Rfloat2[count],
                    Drained = new float[count],
                    Width = new float[count],
                    Order = new byte[count],
                    Strait = principal > vertexFlow.LastRiver
                };
                for (int v = 0; v < count; v++)
                {
                    int vertex = list[v];
                    flow.At[v] = all[vertex];
                    flow.Drained[v] = vertexFlow.Drained[vertex];
                    flow.Width[v] = vertexFlow.Width[vertex];
                    flow.Order[v] = vertexFlow.Order[vertex];
                }

                // A tributary's first two vertices take the flow of its third.
                if (!principals.Contains(principal) && count > 2)
                {
                    for (int v = 0; v < 2; v++)
                    {
                        flow.Drained[v] = flow.Drained[2];
                        flow.Width[v] = flow.Width[2];
                        flow.Order[v] = flow.Order[2];
                    }
                }
                // The flow never grows along the vertex list.
                for (int v = count - 2; v >= 0; v--)
                {
                    if (flow.Drained[v] < flow.Drained[v + 1])
                    {
                        flow.Drained[v] = flow.Drained[v + 1];
                        flow.Width[v] = flow.Width[v + 1];
                        flow.Order[v] = flow.Order[v + 1];
                    }
                }
                // Keyed by the spline object itself, which is what Channels later looks up.
                flows.Remove(splines[i].spline);
                flows.Add(splines[i].spline, flow);
            }
        }

        private static void Read(Flow flow, Channel channel)
        {
            int n = flow.At.Length, c = channel.Count;
            // With no vertices the channel's flow arrays stay null, as if no flow had been found.
            if (n == 0) return;
            channel.Drained = new float[c];
            channel.FlowWidth = new float[c];
            channel.Order = new byte[c];
            channel.Strait = flow.Strait;
            // A strait keeps arrays of zeros: no flow is read for it.
            if (flow.Strait) return;
            int lo = 0;
            for (int i = 0; i < c; i++)
            {
                double x = channel.At[i].x, y = channel.At[i].y;
                // Samples follow the vertices in order, so after the first sample only the
                // next few vertices from the last match are searched.
                int hi = i == 0 ? n - 1 : Math.Min(n - 1, lo + 6);
                double best = double.MaxValue;
                int at = lo;
                for (int v = lo; v <= hi; v++)
                {
                    double dx = flow.At[v].x - x, dy = flow.At[v].y - y, d = dx * dx + dy * dy;
                    // Strict less-than keeps the earliest vertex on a tie.
                    if (d < best) { best = d; at = v; }
                }
                lo = at;
                channel.Drained[i] = flow.Drained[at];
                channel.FlowWidth[i] = flow.Width[at];
                channel.Order[i] = flow.Order[at];
            }
        }

        /// <summary>
        /// The world settings' preset and its version.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Preset(object settings)
        {
            // Gives the preset name and version joined as "name vVersion".
            var s = (Riverheim.Configuration.WorldSettings)settings;
            return $"{s.Preset} v{s.PresetVersion}";
        }

        /// <remarks>
        /// The renderer's state is read through reflection.
        /// </remarks>
        private static River[] Rivers(WorldRenderer renderer)
        {
            // The field is looked up public or not; when it is missing, the exception propagates
            // to the caller of Channels, and null rivers become an empty array.
            FieldInfo state = typeof(WorldRenderer).GetField("state",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return ((WorldState)(state ?? throw new MissingFieldException(
                typeof(WorldRenderer).FullName + ".state isn't there"))
                .GetValue(renderer)).rivers ?? new River[0];
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// For looking into the currents (`dalvavo overlay`): a grid laid on the water round the
    /// player, bent to its surface a few times a second, each node coloured by the current there
    /// (blue still, through green, to white at the rivers' top speed) and carrying the current
    /// for the overlay shader to run along.
    /// </summary>
    internal sealed class FlowOverlay : MonoBehaviour
    {
        internal static ConfigEntry<float> Radius;

        private const float Spacing = 2f;   // m between the grid's nodes
        private const float Lift = 0.1f;    // m over the surface, so the grid isn't hidden in it
        private const float Bend = 0.25f;   // s between bends

        private static FlowOverlay live;
        private static bool shown;

        private GameObject root;
        private Mesh mesh;
        private readonly List<Vector3> nodes = new List<Vector3>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<Vector2> flows = new List<Vector2>();
        private readonly List<bool> wet = new List<bool>();
        private float nextBend;
        private int bentFrame = -1;

        internal static void Bind(ConfigFile config)
        {
            Radius = config.Bind("Diagnostics", "FlowOverlayRadius", 48f, "How far round you `dalvavo overlay` shows the water's flow (m, 8 to 128).");
        }

        /// <summary>
        /// Shows or hides the overlay; what it shows, in words.
        /// </summary>
        internal static string Toggle()
        {
            if (live == null) return "the flow overlay needs a game that draws (not a dedicated server)";
            shown = !shown;
            if (!shown)
            {
                live.Hide();
                return "flow overlay off";
            }
            return FormattableString.Invariant($"flow overlay on: the water's flow within {Extent():0} m of you, blue where it's still, green, yellow and white at {CurrentField.MaxSpeed.Value:0.#} m/s and over")
                + (Shaders.Overlay == null ? " (plain colours: " + (Shaders.Why ?? "no overlay shader") + ")" : "") + "; `dalvavo overlay` again to hide it";
        }

        /// <summary>
        /// The height the overlay lies at: the water's level as Dalvavo sets it, and the lift.
        /// </summary>
        private static float Height(float x, float z) => TideLevels.SurfaceAt(new Vector3(x, 0f, z)) + Lift;

        private static float Extent() => Mathf.Clamp(float.IsNaN(Radius.Value) ? 48f : Radius.Value, 8f, 128f);

        /// <summary>
        /// The overlay rises and falls with the water: at the player, its height less its lift is
        /// the water level the API gives. True with nothing to measure outside a world.
        /// </summary>
        internal static bool RiseTest(out string rise)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                rise = "the flow overlay rises with the water (nobody in a world to measure at)";
                return true;
            }
            Vector3 at = player.transform.position;
            float overlay = Height(at.x, at.z) - Lift, api = Api.DalvavoApi.WaterLevel(at);
            bool ok = Mathf.Abs(overlay - api) < 0.001f;
            rise = FormattableString.Invariant($"the flow overlay rises with the water ({overlay:0.000} m against the API's level {api:0.000})");
            return ok;
        }

        /// <summary>
        /// Whether the grid, as last bent, still lies on the water: every wet node against the
        /// surface now, 5 cm allowed. Null while it isn't showing or bends this frame.
        /// </summary>
        internal static string GridCheck(out bool ok)
        {
            ok = false;
            FlowOverlay o = live;
            if (o == null || !shown || o.mesh == null || o.bentFrame == Time.frameCount || o.nodes.Count == 0) return null;
            float worst = 0f;
            int count = 0;
            for (int i = 0; i < o.nodes.Count; i++)
            {
                if (!o.wet[i]) continue;
                Vector3 v = o.nodes[i];
                worst = Math.Max(worst, Math.Abs(v.y - Height(v.x, v.z)));
                count++;
            }
            if (count == 0) return null;
            ok = worst < 0.05f;
            return FormattableString.Invariant($"the moving surface's grid lies on the water ({count} nodes, worst {worst * 100f:0.0} cm off, 5 cm allowed)");
        }

        private void Awake()
        {
            live = this;
        }

        private void OnDestroy()
        {
            if (live == this) live = null;
            if (root != null) Destroy(root);
            if (mesh != null) Destroy(mesh);
        }

        private void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!shown || player == null || ZoneSystem.instance == null)
            {
                Hide();
                return;
            }
            if (Time.time < nextBend && root != null && root.activeSelf) return;
            nextBend = Time.time + Bend;
            Lay(player.transform.position);
        }

        // The grid round a spot: a node every Spacing metres, on the water's surface where there
        // is water and hidden (clear) where there isn't.
        private void Lay(Vector3 around)
        {
            if (root == null)
            {
                root = new GameObject("Dalvavo_FlowOverlay");
                DontDestroyOnLoad(root);
                mesh = new Mesh { name = "Dalvavo flow overlay" };
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                Shader shader = Shaders.Overlay != null ? Shaders.Overlay : Shader.Find("Sprites/Default");
                renderer.sharedMaterial = new Material(shader);
            }
            root.SetActive(true);
            float reach = Extent();
            int side = Mathf.RoundToInt(2f * reach / Spacing) + 1;
            float x0 = Mathf.Round(around.x / Spacing) * Spacing - reach, z0 = Mathf.Round(around.z / Spacing) * Spacing - reach;
            float top = Math.Max(CurrentField.MaxSpeed.Value, 0.1f);
            nodes.Clear(); colours.Clear(); flows.Clear(); wet.Clear();
            for (int row = 0; row < side; row++)
                for (int col = 0; col < side; col++)
                {
                    float x = x0 + col * Spacing, z = z0 + row * Spacing;
                    Vector3 at = new Vector3(x, around.y, z);
                    bool water = FlowFlecks.CurrentAt(at, out Vector2 flow, out float surface);
                    float y = water ? Height(x, z) : surface;
                    nodes.Add(new Vector3(x, water ? y : around.y, z));
                    flows.Add(flow);
                    wet.Add(water);
                    float share = Mathf.Clamp01(flow.magnitude / top);
                    // Blue still, green at a third of the top speed, yellow at two thirds, white at it.
                    Color c = share < 1f / 3f ? Color.Lerp(Color.blue, Color.green, share * 3f)
                        : share < 2f / 3f ? Color.Lerp(Color.green, Color.yellow, share * 3f - 1f)
                        : Color.Lerp(Color.yellow, Color.white, share * 3f - 2f);
                    c.a = water ? 0.6f : 0f;
                    colours.Add(c);
                }
            var triangles = new List<int>((side - 1) * (side - 1) * 6);
            for (int row = 0; row + 1 < side; row++)
                for (int col = 0; col + 1 < side; col++)
                {
                    int a = row * side + col, b = a + 1, c = a + side, d = c + 1;
                    // Only squares with water at all four corners are drawn.
                    if (!wet[a] || !wet[b] || !wet[c] || !wet[d]) continue;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
            mesh.Clear();
            mesh.SetVertices(nodes);
            mesh.SetColors(colours);
            mesh.SetUVs(1, flows);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            bentFrame = Time.frameCount;
        }
    }
}

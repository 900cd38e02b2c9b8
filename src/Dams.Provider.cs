/*
 * Holds the data types that describe dams and the adapter that exposes the static Dams members
 * through IWaterProvider and IWaterRecords. Provider forwards each query and tick to Dams
 * unchanged. It also turns records into tagged WaterEntry items for sharing, and on a client
 * rebuilds records from received entries, then calls Changed with the previous set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class Dams
    {
        internal sealed class Gate
        {
            public WaterKey Key;
            public long Owner;
            // The wall's own piece, by id.
            public uint Piece;
            public float X, Z;
            public float Sill, Soffit, Width;
            public Control Control;
            // The area curve by control.
            public float[] Flow;
            // NaN until it has been measured.
            public float Top = float.NaN;
            /// <summary>
            /// MemberwiseClone makes a shallow copy, so the copy shares the same Flow array with
            /// the original.
            /// </summary>
            internal Gate Copy() { return (Gate)MemberwiseClone(); }
        }

        private sealed class NaturalZone
        {
            public float[] Nodes;
            public float At;
            public float Used;
            public int Stamp;
            public int Version;
            public int Tick = -1;
        }

        private sealed class Provider : IWaterProvider, IWaterRecords
        {
            public bool Any { get { return Dams.Any; } }
            public bool Moving { get { return Dams.moving; } }
            public void Tick(double now) { Dams.Tick(now); }
            public float Up(float x, float z) { return Dams.Up(x, z); }
            public bool NeedsBend(long zone) { return Dams.NeedsBend(zone); }
            public bool Near(long zone) { return Dams.Near(zone); }
            /// <summary>
            /// Clears the bend collection directly; nothing else in Dams is called.
            /// </summary>
            public void BentAll() { Dams.bend.Clear(); }
            public bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal) { return Dams.Snap(points, plane, wx, wz, toLocal); }
            public void FlowChanges(List<FlowChange> into) { Dams.FlowChanges(into); }
            public Vector2 Jet(float x, float z) { return Dams.Jet(x, z); }
            public void Reset() { Dams.Reset(); }
            /// <summary>
            /// Write stamps this value on every entry, which lets readers tell dam entries from
            /// other kinds.
            /// </summary>
            public byte Kind { get { return 1; } }
            public void Write(List<WaterEntry> into)
            {
                foreach (var d in records)
                    into.Add(new WaterEntry { Kind = Kind, Key = d.Key, Id = d.Id, Payload = Payload(d) });
            }
            public void Read(List<WaterEntry> entries)
            {
                var net = ZNet.instance;
                // Only a connected client rebuilds from received entries; on a server or with no
                // network, the local records stay as they are.
                if (net == null || net.IsServer()) return;
                ServerShares = true;
                // Maps the current dams by key, so each entry can be matched with the dam it may
                // replace.
                var was = ByKey(records, null);
                var list = new List<Dam>();
                foreach (var e in entries)
                {
                    // Keeps at most 64 dams; any entries after that are ignored.
                    if (list.Count >= 64) break;
                    try
                    {
                        Dam old; was.TryGetValue(e.Key, out old);
                        var d = Received(old, e.Key, e.Id, e.Payload);
                        // A null result is dropped, and if a key repeats, only the first dam with
                        // that key is kept.
                        if (d != null && !list.Any(o => o.Key.Equals(d.Key))) list.Add(d);
                    }
                    catch (Exception) { }
                }
                // When the rebuilt list holds the very same instances in the same order as
                // records, records stays as it is and Changed is not called.
                if (list.Count == records.Count && list.Select((d, k) => ReferenceEquals(d, records[k])).All(same => same)) return;
                records.Clear();
                records.AddRange(list);
                Changed(was);
            }
        }
        /// <summary>
        /// Holding has the same value as Judged (0), so at runtime the two cannot be told apart.
        /// </summary>
        internal enum Verdict : byte { Judged, Bypassed, TooBig, Tidal, Flooding, Failed, Unknown, Holding = Judged }
        internal enum Over : byte { Wall, Bank, Ground, Banks, Round }
        internal struct Spot { public Over Kind; public float Level, X, Z, Top, Off; }
        internal struct Fall
        {
            public float X, Z;
            public float AX, AZ;
            public float Length, Low, High, Speed, Q, Tail;
            public float DownX, DownZ;
        }
        internal struct Draw
        {
            public Vector3 Pull;
            public Vector2 More;
            public float Hold;
            public bool Small, Through;
            public Vector3 Mouth, Out;
            public Vector2 Carry;
        }
    }
}

using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        /// <summary>
        /// Cell is a value type, so reading an array element into a local makes a copy; changes
        /// reach the array only through the indexed element or by writing the copy back.
        /// </summary>
        private struct Cell
        {
            public Vector2 River;
            public Vector2 Sea;
            public Vector2 Bank;
            public float Open;
            public float Wind;
            public float Depth;
            public float Size;
            public float Melt;
            public float Estuary;
            public int Line;
            public bool Cliff;
        }

        private struct LeeCell
        {
            public byte Kind;
            public bool Known;
            public float Depth;
            public float Scale;
            public float Mean;
            public float Inside;
        }

        /// <summary>
        /// Like Cell, LeePush is copied on assignment, so passing it by value leaves the caller's
        /// Sum, Back and Sway unchanged.
        /// </summary>
        private struct LeePush
        {
            public Vector2 Sum;
            public Vector2 Back;
            public Vector2 Sway;
            public float Slack;
            public float Stream;
            public float Over;
        }

        /// <summary>
        /// A new Point or array element starts with every float at zero and every flag false.
        /// </summary>
        private struct Point
        {
            public float X;
            public float Z;
            public float DX;
            public float DZ;
            public float Along;
            public float HalfWidth;
            public float MeanDepth;
            public float Scale;
            public float Speed;
            public float Head;
            public float Curve;
            public float Phase;
            public int River;
            public int Next;
            public bool Dry;
            public bool Lake;
            public bool Lagoon;
            public bool Shadowed;
            public bool Seaward;
            public bool Turned;
            public bool Linked;
            public bool Fed;
            public float Drift;
            public float DriftShare;
            public float ByWater;
            public float Designed;
            public float DesignedDepth;
            public float Drained;
            public float FlowWidth;
            public byte Order;
            public byte Split;
            public float Rise;
            public float Flow;

            /// <summary>
            /// The flow a flood brings past this point at its peak (m³/s); nothing on dry ground.
            /// </summary>
            public float Peak => Dry ? 0f : Flow;

            /// <summary>
            /// How wide that peak spreads: the channel's own flow width where it is known, else
            /// its width.
            /// </summary>
            public float PeakSpan => Math.Max(FlowWidth, 2f * HalfWidth);

            /// <summary>
            /// The share of the river's speed an unfed stretch drifts at over its sill; 0 where
            /// the water runs through or on dry ground.
            /// </summary>
            public float SillStep => Dry || Fed ? 0f : DriftShare;
        }
    }
}

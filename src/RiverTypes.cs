using System;
using System.Collections.Generic;
using Riverheim;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// The kind of river a spot is on: its size from its width, whether it is
    /// fed by snow or through a lake, whether it is a lake or the water it ends
    /// in, and how far up from its mouth the tide reaches.
    /// </summary>
    internal static class RiverTypes
    {
        internal const float SnowFed = .5f, LakeFed = .5f;   // shares of its water
        internal const float TidalShare = .05f;

        internal struct Facts
        {
            public float HalfWidth;   // metres
            public float Catchment;     // km² of land it drains
            public float SnowShare;     // of its water: mountain snowmelt
            public float LakeShare;     // of its water: come through a lake
            public float TidalReach;    // metres up from its mouth the tide reaches, 0 where none
            public float FromMouth;     // metres up from its mouth
            public bool Lake, Lagoon;   // the spot is a lake; the spot is the water a river ends in
            public bool Strait;         // a channel between seas, driven by the tide
        }

        // half-widths, in metres, from which a creek is a small river, a river
        // and a great river
        static readonly float SmallRiver = Mathf.Sqrt(30f);
        /// <summary>
        /// The half-widths are about 5.5, 17.3 and 52.0 m, so the widths are about 11, 35 and 104
        /// m.
        /// </summary>
        static readonly float River = Mathf.Sqrt(300f);
        static readonly float GreatRiver = Mathf.Sqrt(2700f);

        internal static string Words(Facts f)
        {
            if (f.Strait) return "a strait between seas (the tide drives it; it carries no river's water)";
            string size = f.HalfWidth < SmallRiver ? "creek"
                : f.HalfWidth < River ? "small river" : f.HalfWidth < GreatRiver ? "river" : "great river";
            var kind = new List<string>(2);
            if (f.SnowShare >= SnowFed) kind.Add("snow-fed");
            // A lake itself is not called lake-fed, unless it is the water a river ends in.
            if (f.LakeShare >= LakeFed && (!f.Lake || f.Lagoon)) kind.Add("lake-fed");
            string what = "a " + (kind.Count > 0 ? string.Join(", ", kind) + " " : "") + size;
            // A spot that is both a lake and a lagoon is named as the open water.
            if (f.Lake && !f.Lagoon) what = "a lake on " + what;          // the channel is the lake
            else if (f.Lagoon) what = "the open water " + what + " ends in"; // the water it ends in
            if (f.TidalReach > 0f) what += ", tidal in its last " + Distance(f.TidalReach);
            return what;
        }

        internal static string Describe(RiverState s)
        {
            if (!s.River || s.Line < 0 || s.Type == null) return null;
            Facts f = s.Kind;
            // A strait gets its width only; the other facts are not given.
            if (f.Strait) return FormattableString.Invariant($"river type: {s.Type}; {2f * f.HalfWidth:0} m wide");
            string tide = f.TidalReach > 0f ? (f.FromMouth <= f.TidalReach ? ", where the tide reaches" : ", above the tide's reach") : "";
            string drains = f.Catchment > 0f ? ", draining " + Area(f.Catchment) + " of land (Riverheim's own reckoning)" : "";
            return FormattableString.Invariant($"river type: {s.Type}; here {Distance(f.FromMouth)} up from its mouth{tide}, usually {2f * f.HalfWidth:0} m wide{drains}; ")
                + FormattableString.Invariant($"of its water, {f.SnowShare * 100f:0}% is mountain snowmelt and {f.LakeShare * 100f:0}% has come through a lake");
        }

        internal static string Distance(float metres)
        {
            // The negated test also sends NaN to km. From 995 m up, km is used, so no value rounds
            // to "1000 m": 994 reads "990 m" and 995 reads "1.0 km".
            if (!(metres < 995f)) return FormattableString.Invariant($"{metres / 1000f:0.0} km");
            return FormattableString.Invariant($"{Mathf.Round(metres / 10f) * 10f:0} m");
        }

        /// <summary>
        /// Fewer decimals as the area grows: 0.5 reads "0.50", 3.2 reads "3.2", 12.7 reads "13".
        /// </summary>
        static string Area(float km2) { return km2.ToString(km2 >= 10f ? "0" : km2 >= 1f ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture) + " km²"; }
    }
}

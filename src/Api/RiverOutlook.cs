using UnityEngine;

namespace Dalvavo.Api
{
    /// <summary>
    /// What a river is doing at a spot and what the hours ahead hold for it. −1 marks an id or a
    /// time that has no answer.
    /// </summary>
    public struct RiverOutlook
    {
        public bool River;
        public int RiverId;
        public string RiverType;
        public float Width;             // metres
        public float Catchment;         // km² of land it drains
        public float SnowShare;         // of its water: snowmelt
        public float LakeShare;         // of its water: come through a lake
        public float TidalReach;        // metres up from its mouth the tide reaches
        public float FromMouth;         // metres up from its mouth
        public float Stage, Season, Rain, Snowmelt, FloodStage;
        public float LevelUsual, LevelSpring, LevelNow;     // metres
        public float Tide;
        public float Discharge, DischargeUsual;             // m³/s
        public float FlowShare;
        public float Slope;             // metres a metre
        public bool FloodPlain;
        public string Cause;
        public float CrestStage, MinutesToCrest, CrestLevel, MinutesToCrestLevel;
        public float LowStage, MinutesToLow, LowLevel, MinutesToLowLevel;
        public float MinutesBackToUsual, MinutesToOverBanks, MinutesBackInBanks;
        public float RiverPush, TidePush;   // m/s, seaward
        public string Estuary;
        public int TrunkRiverId;
        public Vector2 Mouth;
        public bool ReachesSea;
        public long RiverAnchor, TrunkAnchor;
        public Vector2 Source;
    }
}

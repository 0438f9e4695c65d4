/*
 * Plain data carriers for missions: MissionHud holds what the flight display shows while a mission
 * runs, and MissionResult holds the outcome once it ends. The setters are internal, so only this
 * assembly fills them and other code only reads.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;

namespace CalroNia
{
    public sealed class MissionHud
    {
        public string Title { get; internal set; }
        public string Objective { get; internal set; }
        public string Progress { get; internal set; }
        public string TargetLabel { get; internal set; }
        /// <summary>
        /// Target can be null, which is distinct from a target at the world origin.
        /// </summary>
        public Vector3? Target { get; internal set; }
        public float DirectionDegrees { get; internal set; }
        public float DistanceMeters { get; internal set; }
        public float AltitudeMeters { get; internal set; }
        public float RelativeAltitudeMeters { get; internal set; }
        public Vector3 TargetVelocityMetersPerSecond { get; internal set; }
        public float ElapsedSeconds { get; internal set; }
        public float PenaltySeconds { get; internal set; }
        public string PenaltySummary { get; internal set; }
        public float? DeltaSeconds { get; internal set; }
        public string SplitSummary { get; internal set; }
        public bool CanCapture { get; internal set; }
    }

    public sealed class MissionResult
    {
        public MissionStatus Status { get; internal set; }
        public string Message { get; internal set; }
        public string Medal { get; internal set; }
        public float ElapsedSeconds { get; internal set; }
        public float PenaltySeconds { get; internal set; }
        /// <summary>
        /// The total is derived rather than stored, so it always matches its parts: 62.4 elapsed
        /// plus 5 penalty gives 67.4.
        /// </summary>
        public float TotalSeconds => ElapsedSeconds + PenaltySeconds;
        public float? DeltaSeconds { get; internal set; }
        public string SplitSummary { get; internal set; }
        public string PenaltySummary { get; internal set; }
        public IReadOnlyList<string> Photos { get; internal set; }
        public IReadOnlyList<string> Videos { get; internal set; }
    }
}

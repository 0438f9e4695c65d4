/*
 * Serialisable records for a flight log: one FlightSample per recorded step, an optional
 * FlightImpact describing a contact, and a FlightReport that gathers configuration, input and
 * mission details, summary figures and the list of samples. The classes hold data only and carry
 * no logic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// A single recorded step of the flight state, with time kept as a double and most other values
    /// as floats.
    /// </summary>
    [Serializable]
    public sealed class FlightSample
    {
        public double timeS;
        public Vector3 positionM, velocityMs, angularRateRad;
        /// <summary>Angular velocity expressed in the drone body frame.</summary>
        public Vector3 bodyRateRad;
        public Vector3 attitudeDeg, rollPitchYawDeg;
        public Vector3 windMs;
        public Vector3 torqueResidualNm;
        public Vector3 rateSetpointRad;
        public float rollCommand, pitchCommand, yawCommand;
        public float packEquationResidualV;
        public bool allocationSaturated;
        public bool batteryCutoff;
        public float batteryPolarizationV, cutoffLoadedVoltageV;
        /// <summary>
        /// Array fields default to null until assigned, so readers must check them before indexing.
        /// </summary>
        public float[] rotorAxialAirMs, rotorTransverseAirMs, rotorInducedAirMs, rotorGroundHeightM;
        public bool[] rotorDescentApproximation;
        public float[] firmwareRcPwm, firmwareOutputPwm;
        public bool firmwareArmRequested, firmwareRcValid;
        public float altitudeAGL, throttle, currentA, voltageV, soc, batteryTemperature;
        public float airspeedMs, forwardAirspeedMs, wingLiftN;
        public float cruiseMotorRpm;
        public bool vtolCruiseRequested;
        public VtolMode vtolMode;
        public float[] rotorThrustN, rotorRpm, rotorCurrentA, rotorTemperature;
        public float[] rotorTorqueNm;
    }

    /// <summary>
    /// Describes one recorded contact, with its speed given both in total and along the contact
    /// normal.
    /// </summary>
    [Serializable]
    public sealed class FlightImpact
    {
        public double timeS;
        public Vector3 relativeVelocityMs;
        public Vector3 contactPointM;
        public Vector3 contactNormal;
        public float speedMs;
        public float normalSpeedMs;
        public string colliderName;
        public bool hasContact;
        public VtolMode vtolMode;
    }

    /// <summary>
    /// The top-level log object that serialisation writes out, holding the samples, the impact and
    /// all summary fields.
    /// </summary>
    [Serializable]
    public sealed class FlightReport
    {
        /// <summary>
        /// A fixed default tag written into every report unless it is overwritten.
        /// </summary>
        public string schema = "calronia-unity-4";
        public string startedUtc;
        public string outcome = "";
        public string scenario = "Manual";
        public string modelStatus = "Unvalidated rigid-body and powertrain model. Not production certification.";
        public float missionPenaltyS;
        public string missionId = "";
        public string missionStatus = "";
        public string missionMedal = "";
        public float missionTotalS;
        public string missionPenaltySummary = "";
        public float[] missionSplitsS;
        public string[] missionPhotos;
        public string[] missionVideos;
        public string inputSource = "";
        public string inputDevice = "";
        public string inputProfileJson = "";
        public FirmwareProfile firmwareProfile;
        public SitlRunInfo firmwareRun;
        public string firmwareTraceFile;
        public DroneConfig configuration;
        public EnvironmentConfig environment;
        public float maxAltitude, maxSpeed, maxCurrent, distanceM, energyWh, hoverRmsM;
        public double durationS;
        public int gatesPassed;
        public FlightImpact impact;
        /// <summary>
        /// Only samples starts as an empty list; the other reference fields stay null until
        /// assigned.
        /// </summary>
        public List<FlightSample> samples = new List<FlightSample>();
    }
}

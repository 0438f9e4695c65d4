/*
 * Records one simulated flight at a time. Begin snapshots the configuration and environment and
 * resets the running totals. Sample is called once per step: it copies drone, rotor and optional
 * firmware state into a sample and updates the peak, distance and hover-error figures. Complete
 * stamps the outcome, puts the report at the front of the in-memory history and can persist it.
 * Save writes the report as JSON plus a CSV built by Csv, whose extra column groups depend on the
 * report schema and firmware profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Text;
using UnityEngine;

namespace CalroNia
{
    public sealed class FlightRecorder
    {
        /// <summary>
        /// Caps samples per report; once reached, Sample returns early, so peaks, distance, energy
        /// and duration also stop updating until the next Begin.
        /// </summary>
        const int MaxSamples = 36000;
        public FlightReport Current { get; private set; }
        /// <summary>
        /// Path of the JSON file from the most recent Save; the CSV sits beside it with the same
        /// base name.
        /// </summary>
        public string LastSaved { get; private set; } = "";
        /// <summary>
        /// Newest report first, trimmed to twenty entries by Complete.
        /// </summary>
        public readonly List<FlightReport> History = new();
        /// <summary>
        /// Previous sample position, used to accumulate path length in distanceM.
        /// </summary>
        Vector3 lastPosition;
        /// <summary>
        /// Running sum of squared altitude errors from the 3 m hover target; with steadySamples it
        /// yields hoverRmsM.
        /// </summary>
        double squaredErrorSum;
        int steadySamples;

        public void Begin(Multirotor drone, string scenario, RadioInput radio = null, FirmwareSession firmware = null, string missionId = "")
        {
            Current = new FlightReport
            {
                startedUtc = DateTime.UtcNow.ToString("o"),
                configuration = drone.Config.Clone(),
                environment = drone.Environment.Clone(),
                scenario = scenario,
                missionId = missionId
            };
            // Seeding from the current position keeps the first distance step from measuring
            // against the previous flight's last position.
            lastPosition = drone.Body.position;
            squaredErrorSum = 0;
            steadySamples = 0;
            if (firmware != null && firmware.Active)
            {
                Current.firmwareProfile = firmware.Profile;
                Current.firmwareRun = firmware.RunInfo;
            }
            // The ternary takes the whole OR as its condition, so manual or mission flights record
            // the radio source, or "External" when there is no radio; all other scenarios are
            // "Automated".
            Current.inputSource = scenario == "Manual" || missionId.Length > 0 ? radio?.Source.ToString() ?? "External" : "Automated";
            Current.inputDevice = radio?.Device?.displayName ?? "";
            Current.inputProfileJson = radio ? JsonUtility.ToJson(radio.Profile) : "";
        }

        public void Sample(Multirotor d, FirmwareSession firmware = null)
        {
            // Does nothing before Begin has been called or once MaxSamples is reached.
            if (Current == null || Current.samples.Count >= MaxSamples) return;
            var s = new FlightSample
            {
                airspeedMs = d.AirspeedMs, wingLiftN = d.WingLiftN, cruiseMotorRpm = d.CruiseMotorRpm,
                vtolMode = d.VtolMode, timeS = d.Elapsed, positionM = d.Body.position, velocityMs = d.Body.linearVelocity,
                angularRateRad = d.Body.angularVelocity,
                bodyRateRad = Quaternion.Inverse(d.Body.rotation) * d.Body.angularVelocity,
                attitudeDeg = d.Body.rotation.eulerAngles, rollPitchYawDeg = AircraftAngles(d.Body.rotation),
                rollCommand = d.Command.roll, pitchCommand = d.Command.pitch, yawCommand = d.Command.yaw,
                torqueResidualNm = d.TorqueResidual, rateSetpointRad = d.RateSetpointRad, allocationSaturated = d.AllocationSaturated,
                packEquationResidualV = d.PackEquationResidualV, windMs = d.Wind, altitudeAGL = d.AltitudeAGL,
                throttle = d.Command.throttle, currentA = d.CurrentA, voltageV = d.VoltageV, soc = d.Soc,
                batteryTemperature = d.BatteryTemperatureC
            };
            s.forwardAirspeedMs = d.ForwardAirspeedMs;
            s.vtolCruiseRequested = d.VtolCruiseRequested;
            s.batteryPolarizationV = d.BatteryPolarizationV;
            s.batteryCutoff = d.BatteryCutoff;
            // A null loaded voltage is stored as 0.
            s.cutoffLoadedVoltageV = d.CutoffLoadedVoltageV ?? 0;
            int rotorCount = d.Rotors.Length;
            s.rotorThrustN = new float[rotorCount];
            s.rotorRpm = new float[rotorCount];
            s.rotorCurrentA = new float[rotorCount];
            s.rotorTemperature = new float[rotorCount];
            s.rotorTorqueNm = new float[rotorCount];
            s.rotorAxialAirMs = new float[rotorCount];
            s.rotorTransverseAirMs = new float[rotorCount];
            s.rotorInducedAirMs = new float[rotorCount];
            s.rotorGroundHeightM = new float[rotorCount];
            s.rotorDescentApproximation = new bool[rotorCount];
            // Every per-rotor array has the rotor count as its length, so index i refers to the
            // same rotor in each array.
            for (int i = 0; i < rotorCount; i++)
            {
                var r = d.Rotors[i];
                s.rotorThrustN[i] = r.thrustN;
                s.rotorRpm[i] = r.rpm;
                s.rotorCurrentA[i] = r.currentA;
                s.rotorTemperature[i] = r.temperatureC;
                s.rotorTorqueNm[i] = r.torqueNm;
                s.rotorAxialAirMs[i] = r.axialAirMs;
                s.rotorTransverseAirMs[i] = r.transverseAirMs;
                s.rotorInducedAirMs[i] = r.inducedAirMs;
                s.rotorGroundHeightM[i] = r.rotorGroundHeightM;
                s.rotorDescentApproximation[i] = r.descentApproximation;
            }
            if (firmware != null && firmware.Active)
            {
                s.firmwareRcPwm = Array.ConvertAll(firmware.RcPwm, pwm => (float)pwm);
                s.firmwareOutputPwm = new float[rotorCount];
                for (int i = 0; i < rotorCount; i++)
                    s.firmwareOutputPwm[i] = firmware.OutputPwm[firmware.Profile.outputs[i] - 1];
                s.firmwareArmRequested = firmware.ArmRequested;
                s.firmwareRcValid = firmware.IsReceivingRc;
            }
            Current.samples.Add(s);
            Current.maxAltitude = Mathf.Max(Current.maxAltitude, s.altitudeAGL);
            Current.maxSpeed = Mathf.Max(Current.maxSpeed, s.velocityMs.magnitude);
            Current.maxCurrent = Mathf.Max(Current.maxCurrent, d.CurrentA);
            // Path length sums straight segments between samples, so it depends on the sampling
            // rate.
            Current.distanceM += Vector3.Distance(lastPosition, s.positionM);
            lastPosition = s.positionM;
            // Energy and duration are copied from the drone's own totals rather than accumulated
            // here.
            Current.energyWh = d.EnergyWh;
            Current.durationS = d.Elapsed;
            // Hover error counts only automated flights after the first 10 s. For example,
            // altitudes 2.5 m and 3.5 m give squared errors of 0.25 each, a sum of 0.5 over 2
            // samples, and an RMS of 0.5 m.
            if (d.Elapsed > 10 && Current.inputSource == "Automated")
            {
                squaredErrorSum += Math.Pow(s.altitudeAGL - 3, 2);
                steadySamples++;
                Current.hoverRmsM = (float)Math.Sqrt(squaredErrorSum / steadySamples);
            }
        }

        public string Complete(Multirotor d, string outcome, int gates = 0, bool persist = true)
        {
            if (Current == null) return "";
            Current.impact = d.LastImpact;
            Current.outcome = outcome;
            Current.durationS = d.Elapsed;
            Current.energyWh = d.EnergyWh;
            Current.gatesPassed = gates;
            // The Contains check keeps a report from being inserted twice when Complete runs again
            // for the same flight.
            if (!History.Contains(Current)) History.Insert(0, Current);
            while (History.Count > 20) History.RemoveAt(History.Count - 1);
            // When persist is false the report stays in History only and the result is an empty
            // string.
            return persist ? Save(Current) : "";
        }

        public string Save(FlightReport r)
        {
            // Null or sample-less reports write no files and return an empty string.
            if (r == null || r.samples.Count == 0) return "";
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            string baseName = Path.Combine(AppPaths.Folder("Reports"), stamp + "-flight");
            File.WriteAllText(baseName + ".json", JsonUtility.ToJson(r, true));
            // The CSV is written as UTF-8 with a byte order mark.
            File.WriteAllText(baseName + ".csv", Csv(r), new UTF8Encoding(true));
            LastSaved = baseName + ".json";
            return LastSaved;
        }

        /// <summary>
        /// Derives roll, pitch and yaw from the rotated basis vectors instead of Unity's Euler
        /// angles. Yaw is the heading of the forward vector in the XZ plane (0 along +Z, 90 along
        /// +X), and pitch is the arcsine of its Y component, clamped so rounding cannot push it
        /// past ±1. Roll compares the rotated right and up vectors. The identity rotation gives (0,
        /// 0, 0), and the result is ordered roll, pitch, yaw.
        /// </summary>
        public static Vector3 AircraftAngles(Quaternion q)
        {
            Vector3 f = q * Vector3.forward, right = q * Vector3.right, up = q * Vector3.up;
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(f.y, -1, 1)) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2(-right.y, up.y) * Mathf.Rad2Deg;
            return new Vector3(roll, pitch, yaw);
        }

        public static string Csv(FlightReport r)
        {
            // The header order must match the row array built below, column for column.
            var sb = new StringBuilder("time_s,x_m,y_m,z_m,agl_m,vx_ms,vy_ms,vz_ms,roll_deg,pitch_deg,yaw_deg,throttle,current_a,voltage_v,soc,battery_c,wind_x_ms,wind_y_ms,wind_z_ms,roll_cmd,pitch_cmd,yaw_cmd,body_roll_rads,body_pitch_rads,body_yaw_rads,torque_residual_x_nm,torque_residual_y_nm,torque_residual_z_nm,allocation_saturated,pack_equation_residual_v");
            // The number of rotor column groups comes from the configuration's rotorCount.
            for (int i = 0; i < r.configuration.rotorCount; i++)
                sb.Append($",m{i + 1}_thrust_n,m{i + 1}_rpm,m{i + 1}_current_a,m{i + 1}_temp_c,m{i + 1}_torque_nm");
            // Schema "calronia-unity-4" adds VTOL columns and also enables the physics columns that
            // "calronia-unity-3" adds alone.
            bool vtolExtension = r.schema == "calronia-unity-4";
            bool physicsExtension = vtolExtension || r.schema == "calronia-unity-3";
            if (physicsExtension)
            {
                sb.Append(",battery_polarization_v,battery_cutoff,cutoff_loaded_voltage_v");
                for (int i = 1; i <= r.configuration.rotorCount; i++)
                    sb.Append($",m{i}_axial_air_ms,m{i}_transverse_air_ms,m{i}_induced_air_ms,m{i}_ground_height_m,m{i}_descent_approximation");
            }
            if (r.firmwareProfile != null)
            {
                sb.Append(",sitl_arm_requested,sitl_rc_valid");
                // Exactly 16 RC channel columns are written, matching the 16 values per row below.
                for (int i = 1; i <= 16; i++) sb.Append($",sitl_rc{i}_us");
                for (int i = 1; i <= r.configuration.rotorCount; i++) sb.Append($",m{i}_sitl_pwm_us");
            }
            if (vtolExtension) sb.Append(",airspeed_ms,forward_airspeed_ms,wing_lift_n,cruise_motor_rpm,vtol_mode,vtol_cruise_requested");
            sb.AppendLine();
            // The invariant culture keeps a '.' decimal separator, so values never contain commas
            // that would split CSV fields.
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (var s in r.samples)
            {
                double[] row =
                {
                    s.timeS,s.positionM.x,s.positionM.y,s.positionM.z,s.altitudeAGL,s.velocityMs.x,s.velocityMs.y,s.velocityMs.z,
                    s.rollPitchYawDeg.x,s.rollPitchYawDeg.y,s.rollPitchYawDeg.z,s.throttle,s.currentA,s.voltageV,s.soc,s.batteryTemperature,
                    s.windMs.x,s.windMs.y,s.windMs.z,s.rollCommand,s.pitchCommand,s.yawCommand,-s.bodyRateRad.z,-s.bodyRateRad.x,s.bodyRateRad.y,
                    s.torqueResidualNm.x,s.torqueResidualNm.y,s.torqueResidualNm.z,s.allocationSaturated?1:0,s.packEquationResidualV
                };
                for (int i = 0; i < row.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(row[i].ToString("G8", ci));
                }
                for (int i = 0; i < s.rotorThrustN.Length; i++)
                    foreach (float v in new[] { s.rotorThrustN[i], s.rotorRpm[i], s.rotorCurrentA[i], s.rotorTemperature[i], s.rotorTorqueNm[i] })
                        sb.Append(',').Append(v.ToString("G8", ci));
                if (physicsExtension)
                {
                    AppendValue(sb, s.batteryPolarizationV);
                    AppendValue(sb, s.batteryCutoff ? 1 : 0);
                    AppendValue(sb, s.cutoffLoadedVoltageV);
                    for (int i = 0; i < r.configuration.rotorCount; i++)
                    {
                        // A null per-rotor array writes 0, so the row still has as many fields as
                        // the header.
                        AppendValue(sb, s.rotorAxialAirMs?[i] ?? 0);
                        AppendValue(sb, s.rotorTransverseAirMs?[i] ?? 0);
                        AppendValue(sb, s.rotorInducedAirMs?[i] ?? 0);
                        AppendValue(sb, s.rotorGroundHeightM?[i] ?? 0);
                        // The ?? binds before the ternary, so a null array or a false entry both
                        // write 0.
                        AppendValue(sb, s.rotorDescentApproximation?[i] ?? false ? 1 : 0);
                    }
                }
                if (r.firmwareProfile != null)
                {
                    AppendValue(sb, s.firmwareArmRequested ? 1 : 0);
                    AppendValue(sb, s.firmwareRcValid ? 1 : 0);
                    for (int i = 0; i < 16; i++) AppendValue(sb, s.firmwareRcPwm?[i] ?? 0);
                    for (int i = 0; i < r.configuration.rotorCount; i++) AppendValue(sb, s.firmwareOutputPwm?[i] ?? 0);
                }
                if (vtolExtension)
                {
                    AppendValue(sb, s.airspeedMs);
                    AppendValue(sb, s.forwardAirspeedMs);
                    AppendValue(sb, s.wingLiftN);
                    AppendValue(sb, s.cruiseMotorRpm);
                    // The mode enum is written as its integer value.
                    AppendValue(sb, (int)s.vtolMode);
                    AppendValue(sb, s.vtolCruiseRequested ? 1 : 0);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every extension column goes through this helper, so each value gets a leading comma and
        /// the same G8 invariant formatting.
        /// </summary>
        static void AppendValue(StringBuilder builder, double value)
        {
            builder.Append(',').Append(value.ToString("G8", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Per-rotor state whose fields Sample copies into each sample's rotor arrays.
    /// </summary>
    [Serializable]
    public sealed class RotorTelemetry
    {
        public float duty, thrustN, currentA, rpm, temperatureC, torqueNm, axialAirMs, transverseAirMs, inducedAirMs, rotorGroundHeightM;
        public bool failed, descentApproximation;
    }

    public struct PilotCommand
    {
        public float throttle, roll, pitch, yaw;
        public bool valid;
        /// <summary>
        /// A command is usable only if it is flagged valid, all four values are finite, throttle is
        /// within 0–1, and roll, pitch and yaw are within ±1. For example, a throttle of 1.2 or a
        /// NaN yaw makes it unusable.
        /// </summary>
        public bool IsUsable => valid && float.IsFinite(throttle) && float.IsFinite(roll) && float.IsFinite(pitch) && float.IsFinite(yaw)
            && throttle >= 0 && throttle <= 1 && Mathf.Abs(roll) <= 1 && Mathf.Abs(pitch) <= 1 && Mathf.Abs(yaw) <= 1;
        /// <summary>
        /// Neutral has all axes and throttle at 0 and is flagged valid, so it passes IsUsable.
        /// </summary>
        public static PilotCommand Neutral => new PilotCommand { valid = true };
    }
}

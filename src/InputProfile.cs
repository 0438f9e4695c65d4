/*
 * Holds a serializable radio-controller profile with four stick calibrations, three gimbal axis
 * paths and seven switch bindings. Validate fixes a missing or wrong-sized gimbal array, then
 * throws ArgumentException at the first incomplete or out-of-range value.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CalroNia
{
    [Serializable] public sealed class ChannelCalibration
    {
        public string controlPath = "";
        public float minimum=-1, center=0, maximum=1;
        public bool invert;
    }

    [Serializable] public sealed class RadioBinding
    {
        public string controlPath = "";
        public float threshold = .5f, hysteresis = .08f;
        public bool below;
    }

    [Serializable] public sealed class RadioProfile
    {
        public int schema = 2;
        public string deviceKey = "";
        public ChannelCalibration roll = new(), pitch = new(), yaw = new(), throttle = new();
        public float deadzone = .035f, expo = .25f;
        public string[] gimbalAxes = new string[3];
        public RadioBinding arm = new(), pause = new(), reset = new(), camera = new();
        public RadioBinding emergency = new(), flightMode = new(), vtolTransition = new();
        public float signalTimeoutS;
        public bool armToggle;
        /// <summary>
        /// Must equal the length of Bindings.
        /// </summary>
        internal const int BindingCount = 7;
        /// <summary>
        /// Both arrays are rebuilt on every access in a fixed order, so writing into them leaves
        /// the profile's fields unchanged.
        /// </summary>
        public ChannelCalibration[] Channels => new[] { roll, pitch, yaw, throttle };
        public RadioBinding[] Bindings => new[] { arm, pause, reset, camera, emergency, flightMode, vtolTransition };
        public void Validate()
        {
            // This repair happens before any throw, so even a rejected profile ends with a
            // three-slot array.
            if (gimbalAxes == null || gimbalAxes.Length != 3) gimbalAxes = new string[3];
            if (Channels.Any(c => c == null) || Bindings.Any(c => c == null)) throw new ArgumentException(Loc.T("Неполный профиль пульта."));
            DroneConfig.Check(deadzone,0,.3,"Deadzone");
            DroneConfig.Check(expo,0,.8,"Expo");
            DroneConfig.Check(signalTimeoutS, 0, 5, Loc.T("Таймаут сигнала"));
            // Center must lie strictly between the ends, with a span of at least 0.1. For example,
            // -1, 0, 1 passes, but a center equal to the minimum fails.
            foreach(var c in Channels) if (!float.IsFinite(c.minimum) || !float.IsFinite(c.maximum) || !float.IsFinite(c.center) ||
                    c.maximum - c.minimum < .1f || c.center <= c.minimum || c.center >= c.maximum)
                    throw new ArgumentException(Loc.T("Неверный диапазон калибровки."));
            // Threshold only has to be finite, while hysteresis must fall between 0 and 0.5.
            foreach(var b in Bindings)
                if (!float.IsFinite(b.threshold) || !float.IsFinite(b.hysteresis) || b.hysteresis<0 || b.hysteresis>.5f)
                    throw new ArgumentException(Loc.T("Неверные параметры переключателя."));
        }
    }

}

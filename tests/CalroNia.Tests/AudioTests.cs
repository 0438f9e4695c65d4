/*
 * Checks the rotor sound through the audio output. Tone reads the latest 8192 output samples and
 * turns their sign changes into a frequency. The test compares that frequency with the drone's
 * average rotor speed, and checks the output while idle, while flying and after the flight ends.
 */
using System;
using System.Linq;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    public class AudioTests
    {
        /// <summary>Blade-pass tone in Hz estimated from the sign changes of the latest output.</summary>
        static float Tone(out float peak)
        {
            var samples = new float[8192];
            AudioListener.GetOutputData(samples, 0);
            peak = samples.Max(Math.Abs);
            int crossings = 0;
            for (int i = 1; i < samples.Length; i++) if (Math.Sign(samples[i]) != Math.Sign(samples[i - 1])) crossings++;
            // Two sign changes make one cycle, and the buffer lasts its length divided by the
            // output sample rate in seconds: at 48000 Hz, 100 changes give 50 cycles in about
            // 0.171 s, roughly 293 Hz.
            return crossings / 2f / (samples.Length / (float)AudioSettings.outputSampleRate);
        }

        [Fact]
        public void RotorToneFollowsRotorSpeedAndStopsWithTheFlight()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            host.Run(0.2f);
            Tone(out float idle);
            // A peak of exactly zero means nothing is heard before the flight starts.
            Assert.Equal(0f, idle);

            host.Key("space");
            Assert.True(host.App.Drone.Running);
            host.Hold("w", 1.2f);
            float rpm = host.App.Drone.Rotors.Average(r => r.rpm);
            float tone = Tone(out float flying);
            Assert.True(flying > 0.01f);
            // The fundamental dominates: revolutions per second within the harmonics' spread.
            Assert.InRange(tone, rpm / 60f * 0.8f, rpm / 60f * 1.6f);

            host.Key("space");
            host.Run(0.2f);
            Tone(out float ended);
            Assert.Equal(0f, ended);
        }
    }
}

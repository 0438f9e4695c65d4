/*
 * Drives the running app through keys, a virtual radio device and menu clicks to check the
 * controls a pilot switches during a session. The last test calls thrust table parsing and the
 * powertrain directly. Each test builds its own AppHost, so state is carried between starts only
 * where the test calls Restart.
 */
using System;
using CalroNia;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>What the pilot switches during a session: flight mode, camera views, graphics, quitting.</summary>
    public class ControlTests
    {
        [Fact]
        public void RadioModeSwitchTogglesAngleAndAcro()
        {
            using var host = new AppHost();
            RadioInput radio = host.App.Radio;
            // The HidRadio is added to the input system, and one frame runs so the app sees it
            // before its four axes are learnt.
            var device = new HidRadio();
            InputSystem.AddDevice(device);
            host.Frame();
            host.LearnSticks(device);
            // After LearnSticks, channel 3 is the throttle axis; it is held at its lowest value
            // from here on.
            device.Set(3, -1f);
            radio.SetBinding(RadioAction.FlightMode, "button1");
            host.App.SetMenuOpen(false);
            host.Run(0.3f);
            ControlMode before = host.App.Drone.Config.mode;
            // Whichever mode the drone starts in, one press of the switch must give the other
            // mode.
            ControlMode other = before == ControlMode.Angle ? ControlMode.Acro : ControlMode.Angle;

            // Raising channel 8 to 1 is one press of the bound control, and the new mode must
            // appear both in the drone and in the app's configuration.
            device.Set(8, 1f); host.Run(0.1f);
            Assert.Equal(other, host.App.Drone.Config.mode);
            Assert.Equal(other, host.App.Configuration.mode);
            // Releasing leaves the mode as it is, and a second press brings back the first mode,
            // so the switch toggles on each press rather than following its position.
            device.Set(8, 0f); host.Run(0.1f);
            Assert.Equal(other, host.App.Drone.Config.mode);
            device.Set(8, 1f); host.Run(0.1f);
            Assert.Equal(before, host.App.Drone.Config.mode);

            // The diagnostics carry the learnt profile with the binding.
            string diagnostics = System.IO.File.ReadAllText(radio.ExportDiagnostics());
            Assert.Contains("\"controlPath\": \"button1\"", diagnostics);
            Assert.Contains("Oxbot", diagnostics);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void KeysCycleTheFiveViewsAndSteerTheGimbal()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            FlightCamera view = host.App.View;
            var seen = new System.Collections.Generic.HashSet<FlightView>();
            // Five presses visit five distinct views and end on Follow, so c cycles through
            // exactly five views starting from Follow.
            for (int i = 0; i < 5; i++) { seen.Add(view.View); host.Key("c"); }
            Assert.Equal(5, seen.Count);
            Assert.Equal(FlightView.Follow, view.View);

            // g jumps straight to the gimbal view, and a later g returns to Follow.
            host.Key("g");
            Assert.Equal(FlightView.Gimbal, view.View);
            float tilt = view.GimbalTilt, fov = view.GimbalFov;
            // Half a second on each key must move the tilt and the field of view by more than ten
            // each, so they change for as long as the key is held.
            host.Hold("o", 0.5f);
            host.Hold("[", 0.5f);
            Assert.True(view.GimbalTilt > tilt + 10f);
            Assert.True(view.GimbalFov > fov + 10f);
            // h puts the tilt back to exactly 8.
            host.Key("h");
            Assert.Equal(8f, view.GimbalTilt);
            host.Key("g");
            Assert.Equal(FlightView.Follow, view.View);
        }

        [Fact]
        public void GraphicsPresetIsAppliedAndKeptForTheNextStart()
        {
            using var host = new AppHost();
            // Opens the screen tab and then picks the detailed preset. A render frame interval of
            // 1 means every frame is drawn.
            host.Click("Экран");
            host.Click("Детальная графика");
            Assert.Equal(GraphicsPreset.Detailed, host.App.Graphics);
            Assert.Equal(1, UnityEngine.Rendering.OnDemandRendering.renderFrameInterval);
            // Restart boots again on the same data folder, so the preset must come back from what
            // the app stored there.
            host.Restart();
            Assert.Equal(GraphicsPreset.Detailed, host.App.Graphics);
        }

        [Fact]
        public void QuitFromTheMenuFinishesTheRunningFlight()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            host.Key("space");
            Assert.True(host.App.Drone.Running);
            // Escape opens the menu while the flight is still running. The quit button only
            // requests quitting; EngineLoop.Quit then runs the shutdown that closes the flight
            // into a single report.
            host.Key("escape");
            host.Click("Отчёты");
            host.Click("Выход из программы");
            Assert.True(EngineLoop.QuitRequested);
            EngineLoop.Quit();
            Assert.Single(host.App.Recorder.History);
            Assert.Equal(Loc.T("Закрытие приложения"), host.App.Recorder.History[0].outcome);
        }
    

        [Fact]
        public void ThrustTableDrivesThePowertrainAndMalformedTablesAreRefused()
        {
            const string Header = "throttle_pct,thrust_g,current_a,rpm,voltage_v\n";
            // The table starts with a byte order mark, a comment line giving air density and a
            // CRLF line end, and the parser must accept all three. The reference voltage comes
            // from the voltage column.
            ThrustCurve curve = ThrustCurve.ParseCsv("\uFEFF# density_kg_m3=1.225\r\n" + Header +
                "0,0,0,0,16.8\n25,300,3,9000,16.8\n50,800,10,15000,16.8\n100,2000,30,25000,16.8\n", "bench");
            Assert.Equal(16.8, curve.referenceVoltage, 3);
            DroneConfig config = Presets.Drones()[0].Clone();
            config.thrustCurve = curve;
            config.Validate();
            // At the table's voltage and density the thrust is the table's: 800 g at half throttle.
            MotorPoint half = Powertrain.Evaluate(0.5, 16.8, 1.225, config.motor, config.prop, config.escCurrentA, 25, curve);
            Assert.Equal(0.8 * Powertrain.G, half.thrustN, 1);
            // 18.48 V is 10% above the table's 16.8 V. The thrust must rise by more than 15%, so
            // the powertrain scales the table's thrust with voltage.
            MotorPoint charged = Powertrain.Evaluate(0.5, 18.48, 1.225, config.motor, config.prop, config.escCurrentA, 25, curve);
            Assert.True(charged.thrustN > half.thrustN * 1.15);

            // A two-column table is refused without a checked message. The next three cases check
            // the localised messages for too few columns, a decimal that is not a point, and rows
            // at different voltages.
            Assert.Throws<FormatException>(() => ThrustCurve.ParseCsv("throttle,thrust\n0,0\n", "x"));
            Assert.Equal(Loc.T("CSV: нужны пять столбцов."),
                Assert.Throws<FormatException>(() => ThrustCurve.ParseCsv(Header + "0,0,0,0\n", "x")).Message);
            Assert.Equal(Loc.T("CSV: десятичный разделитель — точка."),
                Assert.Throws<FormatException>(() => ThrustCurve.ParseCsv(Header + "0,0,0,0,16;8\n", "x")).Message);
            Assert.Equal(Loc.T("Используйте измерения при одном напряжении."),
                Assert.Throws<FormatException>(() => ThrustCurve.ParseCsv(Header + "0,0,0,0,16.8\n50,800,10,15000,12.6\n", "x")).Message);
            // A header with no rows throws ArgumentException, not FormatException.
            Assert.Throws<ArgumentException>(() => ThrustCurve.ParseCsv(Header, "empty"));
        }
    }
}

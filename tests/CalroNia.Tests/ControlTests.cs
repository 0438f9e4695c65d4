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
            var device = new HidRadio();
            InputSystem.AddDevice(device);
            host.Frame();
            for (int channel = 0; channel < 4; channel++)
            {
                Assert.True(radio.LearnAxis(channel));
                device.Set(channel, 0.9f); host.Frame();
                device.Set(channel, 0f); host.Frame();
            }
            device.Set(3, -1f);
            radio.SetBinding(RadioAction.FlightMode, "button1");
            host.App.SetMenuOpen(false);
            host.Run(0.3f);
            ControlMode before = host.App.Drone.Config.mode;
            ControlMode other = before == ControlMode.Angle ? ControlMode.Acro : ControlMode.Angle;

            device.Set(8, 1f); host.Run(0.1f);
            Assert.Equal(other, host.App.Drone.Config.mode);
            Assert.Equal(other, host.App.Configuration.mode);
            device.Set(8, 0f); host.Run(0.1f);
            Assert.Equal(other, host.App.Drone.Config.mode);
            device.Set(8, 1f); host.Run(0.1f);
            Assert.Equal(before, host.App.Drone.Config.mode);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void KeysCycleTheFiveViewsAndSteerTheGimbal()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            FlightCamera view = host.App.View;
            var seen = new System.Collections.Generic.HashSet<FlightView>();
            for (int i = 0; i < 5; i++) { seen.Add(view.View); host.Key("c"); }
            Assert.Equal(5, seen.Count);
            Assert.Equal(FlightView.Follow, view.View);

            host.Key("g");
            Assert.Equal(FlightView.Gimbal, view.View);
            float tilt = view.GimbalTilt, fov = view.GimbalFov;
            host.Hold("o", 0.5f);
            host.Hold("[", 0.5f);
            Assert.True(view.GimbalTilt > tilt + 10f);
            Assert.True(view.GimbalFov > fov + 10f);
            host.Key("h");
            Assert.Equal(8f, view.GimbalTilt);
            host.Key("g");
            Assert.Equal(FlightView.Follow, view.View);
        }

        [Fact]
        public void GraphicsPresetIsAppliedAndKeptForTheNextStart()
        {
            using var host = new AppHost();
            host.Click("Экран");
            host.Click("Детальная графика");
            Assert.Equal(GraphicsPreset.Detailed, host.App.Graphics);
            Assert.Equal(1, UnityEngine.Rendering.OnDemandRendering.renderFrameInterval);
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
            host.Key("escape");
            host.Click("Отчёты");
            host.Click("Выход из программы");
            Assert.True(EngineLoop.QuitRequested);
            EngineLoop.Quit();
            Assert.Single(host.App.Recorder.History);
            Assert.Equal(Loc.T("Закрытие приложения"), host.App.Recorder.History[0].outcome);
        }
    }
}

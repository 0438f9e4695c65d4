/*
 * Exercises the lab menu the way a pilot would, clicking labelled buttons and reading the visible
 * texts through UiHost. It covers demo locks, preset and mission selection, flight-end notices and
 * the reports plot.
 */
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>The lab's menu, HUD and notices, used through the running app as a pilot would.</summary>
    public class LabUITests
    {
        [Fact]
        public void LockedPresetInDemoOpensTheLicenceScreenAndBlocksTheMenu()
        {
            using var host = new AppHost();
            // A preset locked in demo opens the licence screen and leaves the starting preset
            // selected. While the licence screen is open, the menu's buttons cannot be found.
            host.Click("Cargo Quad / Hobbywing X6");
            Assert.True(host.App.ActivationOpen);
            Assert.Equal("FPV Scout 5 inch", host.App.Configuration.name);
            Assert.Contains("Активация CalroNia", host.Screen);
            Assert.Null(UiHost.FindButton("Продолжить"));
            Assert.Null(UiHost.FindButton("FPV Ranger 7 inch"));
        }

        [Fact]
        public void DemoPresetOneIsAppliedFromTheAircraftTab()
        {
            using var host = new AppHost();
            // A demo preset is copied both into the app's configuration and into the drone's
            // config.
            host.Click("FPV Ranger 7 inch");
            Assert.False(host.App.ActivationOpen);
            Assert.Equal("FPV Ranger 7 inch", host.App.Configuration.name);
            Assert.Equal("FPV Ranger 7 inch", host.App.Drone.Config.name);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void DemoMissionStartedFromTheMissionsTabFliesAndItsResultLandsOnTheResultTab()
        {
            using var host = new AppHost();
            host.Click("Миссии");
            host.Click("Спринт аэродрома");
            // Starting the mission closes the menu. One second later the drone is flying and the
            // screen shows the mission name.
            host.Click("Начать миссию");
            Assert.False(host.App.MenuOpen);
            Assert.True(host.App.Missions.IsActive);
            host.Run(1f);
            Assert.True(host.App.Drone.Running);
            Assert.Contains("Спринт аэродрома", host.Screen);
            // Space ends the flight during a mission. This cancels the mission, reopens the menu
            // and shows the result with a retry button.
            host.Key("space");
            Assert.True(host.App.MenuOpen);
            Assert.Equal(MissionStatus.Cancelled, host.App.Missions.Result.Status);
            Assert.Contains("Миссия отменена · Без медали", host.Screen);
            Assert.NotNull(UiHost.FindButton("Повторить миссию"));
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>The notice of a flight ending stays a few seconds, counted while the menu stops time.</summary>
        [Fact]
        public void NoticeShowsAndExpiresWhileTheMenuStopsTime()
        {
            using var host = new AppHost();
            host.Click("Начать полёт");
            Assert.True(host.App.Drone.Running);
            host.Key("space");
            Assert.False(host.App.Drone.Running);
            Assert.Contains("Завершён пилотом", host.Screen);
            host.Key("escape");
            // Escape sets the time scale to 0, yet five seconds of frames still remove the notice,
            // so its timer does not depend on scaled time.
            Assert.Equal(0f, Time.timeScale);
            host.Run(5f);
            Assert.DoesNotContain("Завершён пилотом", host.Screen);
        }

        [Fact]
        public void ReportsTabPlotsTheLastFlight()
        {
            using var host = new AppHost();
            host.Click("Начать полёт");
            host.Hold("w", 1f);
            host.Key("space");
            host.Key("escape");
            host.Click("Отчёты");
            // Clicking the current label selects channel 1. The plot must show the first report in
            // the recorder's history.
            host.Click("Ток, А");
            var plot = Object.FindObjectOfType<TelemetryPlot>();
            Assert.Same(host.App.Recorder.History[0], plot.Report);
            Assert.Equal(1, plot.Channel);
            // The grid alone is five lines of four vertices.
            Assert.True(plot.BuiltVertexCount > 20);
            Assert.Contains("Manual · Завершён пилотом", host.Screen);
        }
    }
}

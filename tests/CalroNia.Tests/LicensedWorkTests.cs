/*
 * Checks licensed features in two ways. In demo mode, the gated entry points open the licence
 * screen and do the work nowhere. The work behind the check is then run directly, through
 * reflection into the app or through the classes that work uses. This covers automated flights, an
 * environment build, a VTOL aircraft, report files and AVI writing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>
    /// Licensed jobs: refused in demo mode, and their own work tried from behind the check through
    /// the classes the gated methods run.
    /// </summary>
    public class LicensedWorkTests
    {
        [Fact]
        public void VideoKeyInDemoOpensTheLicenceScreenAndRecordsNothing()
        {
            using var host = new AppHost(batchMode: false);
            // Four seconds of frames run before the flight starts in this player, which is not in
            // batch mode.
            host.Run(4f);
            host.App.SetMenuOpen(false);
            host.Key("space");
            // v during a flight opens the licence screen instead of recording, and calling
            // StartRecording directly throws.
            host.Key("v");
            Assert.True(host.App.ActivationOpen);
            Assert.False(host.App.Video.Recording);
            Assert.Throws<InvalidOperationException>(() => host.App.Video.StartRecording(Path.Combine(host.Data, "x.avi")));
        }

        [Fact]
        public void RenderedFramesMakeAnMjpegAviOnlyWhenSaved()
        {
            // With start false, no app object is created; the engine loop and data folder are
            // enough to drive a camera and the writers.
            using var host = new AppHost(start: false);
            var camera = new GameObject("Gimbal recording camera").AddComponent<Camera>();
            // The camera renders into a 64 by 36 texture with a 24-bit depth buffer and clears to
            // a solid colour whose blue component is 0.9.
            var buffer = new RenderTexture(64, 36, 24, RenderTextureFormat.ARGB32);
            Assert.True(buffer.Create());
            camera.targetTexture = buffer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.2f, .6f, .9f);
            var image = new Texture2D(64, 36, TextureFormat.RGB24, false);
            string saved = Path.Combine(host.Data, "clip.avi"), dropped = Path.Combine(host.Data, "dropped.avi");
            var avi = new MjpegAvi(saved, 64, 36, 12);
            var discarded = new MjpegAvi(dropped, 64, 36, 12);
            for (int i = 0; i < 3; i++)
            {
                camera.Render();
                RenderTexture.active = buffer;
                // ReadPixels copies from the active render texture, so the buffer is made active
                // for the read and then cleared.
                image.ReadPixels(new Rect(0, 0, 64, 36), 0, 0, false);
                RenderTexture.active = null;
                byte[] jpeg = image.EncodeToJPG(76);
                avi.WriteFrame(jpeg);
                discarded.WriteFrame(jpeg);
            }
            // Close(true) keeps the file and returns true. Close(false) returns false and leaves
            // neither the file nor its ".partial" working copy.
            Assert.True(avi.Close(true));
            Assert.False(discarded.Close(false));
            Assert.False(File.Exists(dropped) || File.Exists(dropped + ".partial"));

            byte[] file = File.ReadAllBytes(saved);
            // ASCII decoding maps each byte to one character, so character positions equal byte
            // offsets into the file.
            string text = Encoding.ASCII.GetString(file);
            Assert.StartsWith("RIFF", text);
            Assert.Equal("AVI ", text.Substring(8, 4));
            Assert.Contains("MJPG", text);
            Assert.Contains("idx1", text);
            int frames = 0;
            for (int at = text.IndexOf("00dc", StringComparison.Ordinal); at >= 0; at = text.IndexOf("00dc", at + 4, StringComparison.Ordinal)) frames++;
            // Each of the three frames has its 00dc chunk id once in the movi list and once in its
            // idx1 index entry, giving 6.
            Assert.Equal(6, frames);
            var decoded = new Texture2D(2, 2);
            // Skipping "movi", "00dc" and the four-byte chunk size (12 bytes) reaches the first
            // frame's JPEG data. LoadImage must decode it even with the rest of the file after it.
            int first = text.IndexOf("movi00dc", StringComparison.Ordinal) + 12;
            Assert.True(decoded.LoadImage(file.Skip(first).ToArray()));
            Assert.Equal(64, decoded.width);
            // The range around the clear colour's 0.9 blue allows for JPEG loss.
            Assert.InRange(decoded.GetPixel(10, 10).b, .8f, 1f);
        }
    

        [Fact]
        public void FlightReportIsKeptInDemoAndItsFilesWrittenBehindTheCheck()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            host.Key("space");
            host.Hold("w", 1.5f);
            host.Key("space");
            Assert.False(host.App.Drone.Running);
            FlightReport report = host.App.Recorder.History.Single();
            Assert.Equal(Loc.T("Завершён пилотом"), report.outcome);
            // An empty LastSaved shows that, in demo, the report is kept in history but not
            // written to disk.
            Assert.Equal("", host.App.Recorder.LastSaved);

            string json = host.App.Recorder.Save(report);
            // Save returns the JSON path under the data folder's Data/Reports. A CSV with the same
            // name holds a header line plus one line per sample.
            Assert.StartsWith(Path.Combine(host.Data, "Data", "Reports"), json);
            Assert.EndsWith("-flight.json", json);
            var loaded = JsonUtility.FromJson<FlightReport>(File.ReadAllText(json));
            Assert.Equal(report.samples.Count, loaded.samples.Count);
            Assert.True(loaded.samples.Max(sample => sample.altitudeAGL) > 0.5f);
            string[] csv = File.ReadAllLines(Path.ChangeExtension(json, ".csv"));
            Assert.Equal(report.samples.Count + 1, csv.Length);
        }

        /// <summary>BeginAuto's own steps after its licence check, reached without a licence.</summary>
        static void BeginAutoBehindTheCheck(CalroNiaBootstrap app, string scenario)
        {
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            app.SetMenuOpen(false); app.Reset();
            typeof(CalroNiaBootstrap).GetProperty("AutomatedScenario").SetValue(app, scenario);
            app.Drone.Command = PilotCommand.Neutral;
            // Begin reports its refusal reason through the out error, which becomes the assertion
            // message.
            Assert.True(app.Drone.Begin(out string error), error);
            app.Recorder.Begin(app.Drone, scenario, app.Radio, null, "");
            // SetFlightSpeed is private and is reached by reflection; the hover test then reads a
            // time scale of 4.
            typeof(CalroNiaBootstrap).GetMethod("SetFlightSpeed", Private).Invoke(app, new object[] { 4f });
        }

        [Fact]
        public void AutomatedHoverHoldsThreeMetresForThirtySecondsAndReports()
        {
            using var host = new AppHost();
            // In demo, the real entry point opens the licence screen. The test leaves that screen
            // and then starts the same flight through the helper.
            host.App.BeginAuto("Hover");
            Assert.True(host.App.ActivationOpen);
            host.Click("Вернуться в демо");
            BeginAutoBehindTheCheck(host.App, "Hover");
            Assert.Equal(4f, Time.timeScale);
            // At time scale 4, two seconds of frames are 8 flight seconds, by which the drone must
            // hover within half a metre of 3 m. Six more reach 32, past the 30-second end, after
            // which the time scale is back to 1.
            host.Run(2f);
            Assert.InRange(host.App.Drone.AltitudeAGL, 2.5f, 3.5f);
            host.Run(6f);
            Assert.False(host.App.Drone.Running);
            Assert.Equal(1f, Time.timeScale);
            FlightReport report = host.App.Recorder.History.Single();
            Assert.Equal(Loc.T("Автотест завершён"), report.outcome);
            Assert.InRange(report.durationS, 30f, 30.1f);
            Assert.InRange(report.hoverRmsM, 0f, 0.3f);
        }

        [Fact]
        public void AutomatedMotorFailureCutsRotorOneAtTwelveSeconds()
        {
            using var host = new AppHost();
            BeginAutoBehindTheCheck(host.App, "Motor failure");
            // At time scale 4, 2.9 s of frames is 11.6 flight seconds, before the failure; 0.2 s
            // more reaches 12.4, after it.
            host.Run(2.9f);
            Assert.False(host.App.Drone.Rotors[0].failed);
            host.Run(0.2f);
            Assert.True(host.App.Drone.Rotors[0].failed);
            Assert.Contains(Loc.T("Автотест: отказ мотора №1"), host.Screen);
        }

        [Fact]
        public void RainyIndustrialSiteIsBuiltBehindTheCheck()
        {
            using var host = new AppHost();
            host.Click("Условия");
            host.Click("Промзона");
            host.Click("дождь");
            // The Conditions tab's private draft is read before Apply, so the test holds the
            // choices the tab made.
            var draft = (EnvironmentConfig)typeof(LabUI).GetField("environment", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.App.UI);
            host.Click("Применить условия");
            // In demo, the apply button only opens the licence screen.
            Assert.True(host.App.ActivationOpen);
            host.Click("Вернуться в демо");
            // ConfigureEnvironment's own steps after its licence check, on the tab's draft.
            draft.Validate();
            // Environment is set by reflection to a clone of the draft, and ApplyMissionSetup then
            // applies the current aircraft together with it.
            typeof(CalroNiaBootstrap).GetProperty("Environment").SetValue(host.App, draft.Clone());
            host.App.ApplyMissionSetup(host.App.Configuration, host.App.Environment);
            host.App.UI.RefreshPanel();
            host.Frame();
            Assert.Empty(EngineLoop.Errors);
            // The industrial site has no civil district, eight gates and exactly one particle
            // system: the rain, drawn stretched.
            Assert.Equal(SiteKind.Industrial, host.App.Environment.site);
            Assert.False(host.App.World.HasCivilDistrict);
            Assert.Equal(8, host.App.World.GateCount);
            ParticleSystem rain = host.App.World.GetComponentsInChildren<ParticleSystem>().Single();
            Assert.Equal("Local rainfall", rain.name);
            Assert.Equal(ParticleSystemRenderMode.Stretch, rain.GetComponent<ParticleSystemRenderer>().renderMode);
        }

        [Fact]
        public void QuadPlaneGoesToCruiseAndBackBehindTheCheck()
        {
            using var host = new AppHost();
            DroneConfig quadPlane = Presets.Drones().Single(c => c.IsVtol);
            // SelectPreset takes the preset's index in the preset list. The VTOL preset is locked
            // in demo, so selecting it opens the licence screen.
            host.App.SelectPreset(Array.IndexOf(Presets.Drones().Select(c => c.name).ToArray(), quadPlane.name));
            Assert.True(host.App.ActivationOpen);
            host.Click("Вернуться в демо");
            // The path missions take to a mission's own aircraft.
            host.App.ApplyMissionSetup(quadPlane, new EnvironmentConfig { site = SiteKind.Airfield });
            host.App.SetMenuOpen(false);
            host.Key("space");
            // A t press right after starting leaves the aircraft in Hover.
            host.Key("t");
            Assert.Equal(VtolMode.Hover, host.App.Drone.VtolMode);
            // Holding w for 2.5 s, running 2 s and holding s for 1.2 s bring it above 8 m before
            // the transition is requested.
            host.Hold("w", 2.5f);
            host.Run(2f);
            host.Hold("s", 1.2f);
            Assert.True(host.App.Drone.AltitudeAGL > 8f);
            host.Key("t");
            Assert.Equal(VtolMode.Transition, host.App.Drone.VtolMode);
            // Ten seconds complete the forward transition to Cruise. The next t starts the back
            // transition, and 15 seconds bring the aircraft back to Hover with the flight still
            // running.
            host.Run(10f);
            Assert.Equal(VtolMode.Cruise, host.App.Drone.VtolMode);
            host.Key("t");
            Assert.Equal(VtolMode.BackTransition, host.App.Drone.VtolMode);
            host.Run(15f);
            Assert.Equal(VtolMode.Hover, host.App.Drone.VtolMode);
            Assert.True(host.App.Drone.Running);
        }
    }
}

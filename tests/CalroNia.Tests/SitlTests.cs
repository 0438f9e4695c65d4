// SITL, behind the licence check of FirmwareSession.Connect/StartLocal: FirmwareLaunch
// with the bundled helper run.py and the stand-in firmware of stubs/Sitl, FirmwareWire against the
// stand-in's packets, and the rules of the two links.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each one gets its own unstarted AppHost and
    /// the directory variable, and Dispose clears them afterwards.
    /// </summary>
    public sealed class SitlTests : IDisposable
    {
        static readonly string Stubs = Path.Combine(AppHost.Repo, "stubs", "Sitl");
        readonly AppHost host = new AppHost(start: false);

        /// <summary>
        /// Pointing CALRONIA_SITL_DIR at stubs/Sitl makes launches use the firmware programs there,
        /// which is why the binary hashes are checked against files in Stubs.
        /// </summary>
        public SitlTests() { Environment.SetEnvironmentVariable("CALRONIA_SITL_DIR", Stubs); }
        public void Dispose() { host.Dispose(); }

        /// <summary>Events of the launch up to and including the first of the given state.</summary>
        static List<FirmwareLaunch.Event> Until(FirmwareLaunch launch, string state)
        {
            var events = new List<FirmwareLaunch.Event>();
            var clock = Stopwatch.StartNew();
            // Polls the launch for up to 15 s, sleeping 20 ms whenever no event is waiting.
            while (clock.Elapsed.TotalSeconds < 15)
            {
                var next = launch.Next();
                if (next == null) { Thread.Sleep(20); continue; }
                // An "error" event fails the test at once with the launch's own message.
                Assert.True(next.state != "error", next.message);
                events.Add(next);
                if (next.state == state) return events;
            }
            // The exception names the state that was never reached.
            throw new TimeoutException(state);
        }

        /// <summary>Helpers and stand-in firmware started from this checkout (Linux /proc).</summary>
        static int Running() => Directory.GetDirectories("/proc").Count(dir =>
        {
            try
            {
                // cmdline separates arguments with NUL bytes; replacing them with spaces lets the
                // paths be found as substrings.
                string line = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                return line.Contains(Stubs) || line.Contains(Path.Combine(AppHost.Repo, "StreamingAssets"));
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

        /// <summary>
        /// Lower-case hex, as the run info is compared against.
        /// </summary>
        static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        [Theory]
        [InlineData(FirmwareKind.ArduCopter, "arducopter", "SIM_RATE_HZ 400\nRC7_OPTION 0\n")]
        [InlineData(FirmwareKind.Betaflight2026, "betaflight_SITL.elf", "# diff\nresource MOTOR 1 B04\nset gyro_lpf1_static_hz = 0\nsave\n")]
        public void LaunchReachesReadyWithTheRunInfoAndStopsBothOnDispose(FirmwareKind kind, string program, string settings)
        {
            var profile = FirmwareProfile.Quad(kind);
            // The step rate is set to 800 so the run info can show it: ArduCopter reports 800,
            // Betaflight reports 0.
            profile.arduStepHz = 800;
            string file = Path.Combine(host.Data, "settings.txt");
            File.WriteAllText(file, settings);
            var launch = new FirmwareLaunch(profile, file, false, "", "");
            try
            {
                var events = Until(launch, "ready");
                var ready = events.Last();
                // run.py in StreamingAssets marks a packaged build: runs go under persistentDataPath/Data.
                Assert.Equal(Path.Combine(host.Data, "Data", "SitlRuns", ready.run.runId), ready.directory);
                // The first event is "import", and its message names the log folder of the run.
                Assert.Equal("import", events[0].state);
                Assert.Equal("SITL запущен. Журналы: " + ready.directory, events[0].message);
                if (kind == FirmwareKind.Betaflight2026)
                    Assert.Contains(events, e => e.state == "configurator-warning" && e.message == "Команда diff требует ручного импорта в SITL: resource");
                var run = ready.run;
                Assert.Equal(program, run.engine);
                Assert.Equal(file, run.requestedFile);
                Assert.Equal(Sha256(File.ReadAllBytes(Path.Combine(Stubs, program))), run.binarySha256);
                Assert.Equal(Sha256(File.ReadAllBytes(file)), run.settingsSha256);
                Assert.Equal(kind == FirmwareKind.ArduCopter ? 800 : 0, run.rate);
                // Each kind gets its own TCP configurator port on loopback, with baud 0.
                Assert.Equal(("tcp", kind == FirmwareKind.ArduCopter ? "127.0.0.1:5760" : "127.0.0.1:5761", 0),
                             (run.configuratorKind, run.configuratorAddress, run.configuratorBaud));
                Assert.True(File.Exists(Path.Combine(ready.directory, "firmware.log")));
                // Exactly two processes, the helper and the firmware, run from this checkout while
                // the launch is alive.
                Assert.Equal(2, Running());
                Assert.False(launch.Exited);
            }
            finally { launch.Dispose(); }
            // Dispose must end both processes; AssertStopped allows them up to 5 s to exit.
            AssertStopped();
        }

        static void AssertStopped()
        {
            var clock = Stopwatch.StartNew();
            while (Running() > 0 && clock.Elapsed.TotalSeconds < 5) Thread.Sleep(50);
            Assert.Equal(0, Running());
        }

        /// <summary>
        /// The link from the app's side: the socket FirmwareSession binds, FirmwareWire's packets and
        /// FirmwareProfile.FillRc's channels. Returns the motor PWM the stand-in answers a sensor
        /// sample and RC with.
        /// </summary>
        sealed class Link : IDisposable
        {
            readonly FirmwareProfile profile;
            /// <summary>
            /// The socket stands in the app's place on the profile's listen port, so the firmware
            /// talks to this test instead.
            /// </summary>
            readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            readonly FirmwareWire wire = new FirmwareWire();
            /// <summary>
            /// Packet buffers: 1024 bytes for replies, 1536 for what is sent, sized like the app's.
            /// </summary>
            readonly byte[] input = new byte[1024], output = new byte[1536];
            readonly ushort[] rc = new ushort[16];
            public readonly float[] Pwm = new float[32];
            /// <summary>
            /// Learnt from each ArduCopter frame and used as the address to answer.
            /// </summary>
            EndPoint remote;
            uint frame;
            /// <summary>
            /// Sensor time starts at 0.001 and advances 5 ms on each exchange.
            /// </summary>
            double time = 0.001;
            public int Channels, Rate;

            public Link(FirmwareProfile profile)
            {
                this.profile = profile;
                socket.Bind(new IPEndPoint(IPAddress.Loopback, profile.ListenPort));
                // A firmware that stays silent makes ReceiveFrom throw after 3 s instead of
                // hanging the test.
                socket.ReceiveTimeout = 3000;
                // ArduCopter sends first, so the constructor waits for its opening frame to learn
                // where to reply; Betaflight is only written to.
                if (profile.firmware == FirmwareKind.ArduCopter) Assert.True(ReadFrame(0));
            }

            bool ReadFrame(uint after)
            {
                // Resetting to Any accepts a packet from any sender and records that sender as the
                // one to reply to.
                remote = new IPEndPoint(IPAddress.Any, 0);
                int bytes = socket.ReceiveFrom(input, ref remote);
                // True only for a valid packet whose frame number is above after; because of &&,
                // frame changes only when the packet parses. With after 0, a first frame numbered
                // 0 is rejected.
                return FirmwareWire.ReadArduPilot(input, bytes, Pwm, out Channels, out Rate, out uint number) && (frame = number) > after;
            }

            public float[] Exchange(float throttle, bool arm)
            {
                profile.FillRc(rc, new PilotCommand { valid = true, throttle = throttle }, arm, FirmwareWire.ModePwm[0]);
                // The sample is a craft at rest and level: -9.81 on the FRD z axis is the support
                // force against gravity, at 101325 Pa.
                var sample = new FirmwareSensors
                {
                    time = time += 0.005, pressurePa = 101325, specificForceFrd = new Vector3(0, 0, -9.81f),
                    orientationNed = Quaternion.identity, voltage = 16.8f
                };
                if (profile.firmware == FirmwareKind.ArduCopter)
                {
                    // An accepted line is answered with the next frame; the same frame again means refused.
                    uint last = frame;
                    socket.SendTo(output, wire.WriteArduPilot(output, sample, rc, true), SocketFlags.None, remote);
                    // Keeps reading and drops repeats or older frames until a newer one arrives.
                    while (!ReadFrame(last)) { }
                    // Requiring exactly last + 1 shows the line was accepted and not skipped past.
                    Assert.Equal(last + 1, frame);
                }
                else
                {
                    // Betaflight takes RC on port 9004 and sensor state on 9003, and answers with
                    // one PWM packet on the bound socket.
                    socket.SendTo(output, FirmwareWire.WriteBetaflightRc(output, sample.time, rc), SocketFlags.None, new IPEndPoint(IPAddress.Loopback, 9004));
                    socket.SendTo(output, FirmwareWire.WriteBetaflightState(output, sample), SocketFlags.None, new IPEndPoint(IPAddress.Loopback, 9003));
                    Assert.True(FirmwareWire.ReadBetaflight(input, socket.Receive(input), Pwm, out Channels));
                }
                return Pwm;
            }

            public void Dispose() { socket.Dispose(); }
        }

        [Theory]
        [InlineData(FirmwareKind.ArduCopter)]
        [InlineData(FirmwareKind.Betaflight2026)]
        public void WireTalksToTheStandInAndArmedThrottleRaisesEveryMotor(FirmwareKind kind)
        {
            var profile = FirmwareProfile.Quad(kind);
            using (var launch = new FirmwareLaunch(profile, null, false, "", ""))
            using (var link = new Link(profile))
            {
                Until(launch, "ready");
                // Disarmed, a throttle of 0.6 leaves every motor at 1000.
                Assert.Equal(new float[] { 1000, 1000, 1000, 1000 }, link.Exchange(0.6f, false).Take(4));
                // ArduCopter reports 16 channels at 1200 Hz; the Betaflight packet carries 4
                // outputs and no rate.
                Assert.Equal(kind == FirmwareKind.ArduCopter ? (16, 1200) : (4, 0), (link.Channels, link.Rate));
                // Arming needs the throttle low; then the throttle channel drives every output.
                Assert.Equal(new float[] { 1000, 1000, 1000, 1000 }, link.Exchange(0f, true).Take(4));
                // Throttle 0.6 gives 1000 + 0.6 × 1000 = 1600 on every motor.
                Assert.Equal(new float[] { 1600, 1600, 1600, 1600 }, link.Exchange(0.6f, true).Take(4));
                // Dropping arm brings every motor straight back to 1000.
                Assert.Equal(new float[] { 1000, 1000, 1000, 1000 }, link.Exchange(0.6f, false).Take(4));
            }
            AssertStopped();
        }

        /// <summary>
        /// Connect and StartLocal stop at the licence check, so the session is opened here as
        /// StartLocal does after it (reflection: nothing else reaches the session's stepping).
        /// </summary>
        static void OpenSession(FirmwareSession session, Multirotor drone, FirmwareProfile profile)
        {
            // Non-blocking, so stepping never waits on a packet that has not arrived.
            var link = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            link.Bind(new IPEndPoint(IPAddress.Loopback, profile.ListenPort));
            // The session and the drone share one duty array, one entry per output: the session
            // writes it and the drone flies on it.
            var duty = new float[profile.outputs.Length];
            drone.FirmwareDuty = duty;
            drone.FirmwareYawReaction = profile.yawReaction;
            double clock = Time.realtimeSinceStartupAsDouble;
            // Every name must match a field or property of FirmwareSession. formerMode keeps the
            // physics mode so Disconnect can restore it, and startupDeadline gives the firmware 45
            // s to become ready.
            var values = new Dictionary<string, object>
            {
                ["link"] = link, ["Profile"] = profile, ["launch"] = drone.Body.position, ["duty"] = duty,
                ["timestamp"] = 0.001, ["lastFrame"] = double.NegativeInfinity, ["stepAt"] = clock,
                ["betaflightEpoch"] = clock, ["FrameHz"] = profile.arduStepHz, ["formerMode"] = Physics.simulationMode,
                ["launcher"] = new FirmwareLaunch(profile, null, false, "", ""), ["startupDeadline"] = clock + 45
            };
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (var (name, value) in values)
            {
                // A field is tried first and a property second; a name matching neither makes
                // GetProperty return null and the test fail there.
                var field = typeof(FirmwareSession).GetField(name, flags);
                if (field != null) field.SetValue(session, value);
                else typeof(FirmwareSession).GetProperty(name, flags).SetValue(session, value);
            }
            // Script mode stops automatic physics steps so the session can step in lockstep with
            // the firmware.
            Physics.simulationMode = SimulationMode.Script;
        }

        /// <summary>
        /// The 1 ms sleep makes real time pass between frames, since the session's clock reads real
        /// time since startup.
        /// </summary>
        void Frames(int count) { for (int i = 0; i < count; i++) { host.Frame(); Thread.Sleep(1); } }

        void RunUntil(Func<bool> condition)
        {
            // Runs frames for up to 10 s, then asserts so a timeout fails with the condition still
            // false.
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < 10) Frames(1);
            Assert.True(condition());
        }

        [Fact]
        public void SessionStepsInLockstepAndFliesOnTheFirmwareOutputs()
        {
            // The host was built with start: false, so the app is started here before the session
            // can use it.
            host.Start();
            var app = host.App;
            var session = app.Firmware;
            OpenSession(session, app.Drone, FirmwareProfile.Quad(FirmwareKind.ArduCopter));
            string trace;
            try
            {
                RunUntil(() => session.Ready);
                Assert.Equal("arducopter", session.RunInfo.engine);
                Assert.StartsWith(Path.Combine(host.Data, "Data", "SitlRuns"), session.RunDirectory);
                // Before arming, the first output is at its minimum of 1000.
                Assert.Equal(1000, session.OutputPwm[0]);
                app.ToggleFlight();
                Assert.True(app.Drone.Running, host.Screen);
                // The trace path is taken before Disconnect, because the file is read after the
                // session is closed.
                trace = Path.Combine(AppPaths.Folder("Reports"), app.Recorder.Current.firmwareTraceFile);
                // The firmware arms only on a low throttle, as ArmFirmware requires of the stick.
                Assert.True(session.SetArm(true));
                // Thirty frames let arming take effect before the throttle rises.
                Frames(30);
                float ground = app.Drone.Body.position.y;
                app.Radio.KeyboardThrottle = 0.8f;
                RunUntil(() => app.Drone.Body.position.y > ground + 1);
                // Throttle 0.8 gives 1000 + 0.8 × 1000 = 1800.
                Assert.Equal(1800, session.OutputPwm[0]);
                Assert.Equal(0, session.Rejected);
                Assert.Matches(@"^ArduCopter · 1200 Гц · получено \d+ · отклонено 0$", session.Status);
            }
            finally { session.Disconnect(); }
            AssertStopped();
            // Disconnect must stop both processes and put physics back in FixedUpdate mode.
            Assert.Equal(SimulationMode.FixedUpdate, Physics.simulationMode);
            var rows = File.ReadAllLines(trace);
            Assert.StartsWith("flight_time_s,sitl_time_s,actuator_hz", rows[0]);
            // At least one trace row must hold 2000 in column 18 and 1800 in column 28.
            Assert.Contains(rows, row => row.Split(',')[18] == "2000" && row.Split(',')[28] == "1800");
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// ArduPilot rows: the first two accept a 40-byte packet with header 18458 (16 channels)
        /// and a 72-byte one with 29569 (32 channels), that is 8 header bytes plus 2 per channel.
        /// The next three reject a short packet and headers paired with the wrong length.
        /// </summary>
        [Theory]
        [InlineData("ardupilot", 40, 18458, 16)]
        [InlineData("ardupilot", 72, 29569, 32)]
        [InlineData("ardupilot", 39, 18458, 0)]
        [InlineData("ardupilot", 72, 18458, 0)]
        [InlineData("ardupilot", 40, 29569, 0)]
        [InlineData("betaflight", 68, 4, 4)]
        [InlineData("betaflight", 68, 40, 16)]
        [InlineData("betaflight", 67, 4, 0)]
        [InlineData("betaflight", 144, 4, 0)]
        [InlineData("betaflight-nan", 68, 4, 0)]
        public void ReadersTakeOnlyWholePacketsOfTheirLink(string link, int length, int head, int expected)
        {
            // The buffer starts zeroed, so only the fields written below hold data.
            var data = new byte[200];
            var pwm = new float[32];
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)head);
            bool read;
            int channels;
            if (link == "ardupilot")
            {
                // ArduPilot layout as written here: rate at offset 2, frame number at 4, PWM
                // values from 8, two bytes each.
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), 1200);
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 77);
                for (int i = 0; i < 32; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8 + 2 * i), (ushort)(1000 + i));
                read = FirmwareWire.ReadArduPilot(data, length, pwm, out channels, out int rate, out uint frame);
                if (read) Assert.Equal((1200, 77u), (rate, frame));
            }
            else
            {
                // Betaflight layout: 16 single-precision PWM values from offset 4, four bytes
                // each.
                for (int i = 0; i < 16; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(4 + 4 * i), 1000 + i);
                if (link == "betaflight-nan") BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(64), float.NaN);
                read = FirmwareWire.ReadBetaflight(data, length, pwm, out channels);
            }
            // A rejected packet must also report 0 channels.
            Assert.Equal(expected > 0, read);
            Assert.Equal(expected, channels);
            for (int i = 0; i < expected; i++) Assert.Equal(1000 + i, pwm[i]);
        }

        [Fact]
        public void WritersLayOutTheDocumentedFieldsInAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // ru-RU writes a comma as the decimal separator, so this shows the writers emit
            // culture-independent numbers such as 1.25.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var sample = new FirmwareSensors
                {
                    time = 1.25, pressurePa = 101000.5, gyroFrd = new Vector3(0.5f, -0.25f, 2),
                    specificForceFrd = new Vector3(0.1f, 0, -9.81f), positionNed = new Vector3(1, 2, -3.5f),
                    velocityNed = new Vector3(4, 5, 6), windNed = new Vector3(7, 8, 9),
                    orientationNed = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f), voltage = 15.5f, current = 12.25f
                };
                var rc = Enumerable.Range(0, 16).Select(i => (ushort)(1000 + i)).ToArray();
                var buffer = new byte[1536];
                var wire = new FirmwareWire();
                string line = Encoding.ASCII.GetString(buffer, 0, wire.WriteArduPilot(buffer, sample, rc, true));
                // The ArduPilot line is one JSON object with a newline before and after it.
                Assert.StartsWith("\n{", line);
                Assert.EndsWith("}\n", line);
                Assert.True(line.IndexOf("\"velocity\"") < line.IndexOf("\"velocity_wind\""));
                Assert.True(line.IndexOf("\"rc_1\"") < line.IndexOf("\"rc_10\""));
                var json = JsonDocument.Parse(line).RootElement;
                Assert.Equal(1.25, json.GetProperty("timestamp").GetDouble());
                // The quaternion goes out w first: (0.1, 0.2, 0.3, 0.9) becomes [0.9, 0.1, 0.2,
                // 0.3], rounded because the float values are widened to double.
                Assert.Equal(new[] { 0.9, 0.1, 0.2, 0.3 }, json.GetProperty("quaternion").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 6)));
                Assert.Equal(-9.81, json.GetProperty("imu").GetProperty("accel_body")[2].GetDouble(), 5);
                Assert.Equal(-3.5, json.GetProperty("position")[2].GetDouble());
                // Only 12 of the 16 channels are written; rc_12 is index 11, that is 1000 + 11 =
                // 1011.
                Assert.Equal(12, json.GetProperty("rc").EnumerateObject().Count());
                Assert.Equal(1011, json.GetProperty("rc").GetProperty("rc_12").GetInt32());
                Assert.Equal(15.5, json.GetProperty("battery").GetProperty("voltage").GetDouble());
                // With the last argument false, the rc object is left out.
                line = Encoding.ASCII.GetString(buffer, 0, wire.WriteArduPilot(buffer, sample, rc, false));
                Assert.False(JsonDocument.Parse(line).RootElement.TryGetProperty("rc", out _));

                // The Betaflight state packet is 18 little-endian doubles, 18 × 8 = 144 bytes.
                Assert.Equal(144, FirmwareWire.WriteBetaflightState(buffer, sample));
                double At(int index) => BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(8 * index));
                // Order: time, gyro (3), acceleration (3), quaternion w first (4), velocity (3),
                // position (3), pressure.
                Assert.Equal(new[] { 1.25, 0.5, -0.25, 2, 0.1, 0, -9.81, 0.9, 0.1, 0.2, 0.3, 4, 5, 6, 1, 2, -3.5, 101000.5 },
                             Enumerable.Range(0, 18).Select(i => Math.Round(At(i), 5)));
                // The RC packet is an 8-byte time followed by 16 two-byte channels: 8 + 32 = 40
                // bytes.
                Assert.Equal(40, FirmwareWire.WriteBetaflightRc(buffer, 2.5, rc));
                Assert.Equal(2.5, At(0));
                Assert.Equal(rc, Enumerable.Range(0, 16).Select(i => BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(8 + 2 * i))));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}

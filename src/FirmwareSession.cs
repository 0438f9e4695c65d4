/*
 * Runs flight-controller firmware against the Unity physics airframe over loopback UDP. ArduCopter
 * is stepped in lockstep with its frames, and Betaflight is stepped on the real-time clock.
 * FirmwareSession owns the socket and does all its work from Update. There it polls an optional
 * launcher, drains motor-output packets and advances physics in fixed steps. Each step turns the
 * latest PWM into rotor duty, simulates, packs a FirmwareSensors sample and sends it back.
 * FirmwareProfile is validated once in Connect and then supplies ports, channel mapping and the
 * PWM range in both directions, while Disconnect or OnDestroy restores the physics mode and
 * background setting that Connect replaced.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace CalroNia
{
    // External-firmware SITL: ArduPilot SITL lockstep or Betaflight SIMULATOR
    // over loopback UDP. The firmware writes motor outputs; this session steps
    // the airframe and returns the simulated sensor state.
    [DefaultExecutionOrder(1000)]
    public sealed class FirmwareSession : MonoBehaviour
    {
        private CalroNiaBootstrap app;
        private Socket link;
        private FirmwareLaunch launcher;
        /// <summary>
        /// Real-time limit for a managed launch to produce output: 45 s after start, and a fresh 15
        /// s after the launcher reports ready. It is checked only while no frame has been received.
        /// </summary>
        private double startupDeadline;
        /// <summary>
        /// True when the launcher only hosts a configurator helper; a failure then drops the helper
        /// instead of ending the session.
        /// </summary>
        private bool externalConfigurator;
        private bool previousRunInBackground;
        private FirmwareTrace trace;
        /// <summary>
        /// Sender of the latest accepted ArduPilot frame; replies go here, and once Ready, frames
        /// from any other endpoint are rejected.
        /// </summary>
        private EndPoint remote;
        private SimulationMode formerMode;
        /// <summary>
        /// Body position taken at connect or ResetOrigin; the position and altitude sent to the
        /// firmware are measured from it.
        /// </summary>
        private Vector3 launch;
        /// <summary>
        /// timestamp sums step lengths, lastFrame is the real time of the last accepted packet,
        /// stepAt is when the next step is due, and betaflightEpoch is the real-time origin for
        /// Betaflight sample times.
        /// </summary>
        private double timestamp, lastFrame, stepAt, betaflightEpoch;
        private uint sequence;
        /// <summary>
        /// pending marks an ArduPilot frame not yet answered by a step; hasSequence becomes true
        /// with the first accepted ArduPilot frame.
        /// </summary>
        private bool pending, hasSequence;
        /// <summary>
        /// Output count of the last frame, or zero when that frame lacks a mapped output; zero
        /// keeps Ready false.
        /// </summary>
        private int channelCount;
        /// <summary>
        /// Size of the last ArduPilot reply, kept so a repeated frame can be answered with the same
        /// bytes.
        /// </summary>
        private int lastArduStateBytes;
        /// <summary>
        /// Per-rotor duty in 0..1. The drone holds this same array as FirmwareDuty, so Step's
        /// writes reach the airframe directly.
        /// </summary>
        private float[] duty;
        private readonly byte[] input = new byte[1024];
        private readonly byte[] state = new byte[1536];
        private readonly byte[] rcPacket = new byte[40];
        private readonly float[] decoded = new float[32];
        /// <summary>
        /// PWM of the last accepted frame indexed by output number minus one, zero past its channel
        /// count.
        /// </summary>
        private readonly float[] lastPwm = new float[32];
        private readonly FirmwareWire wire = new FirmwareWire();
        /// <summary>
        /// Betaflight replies go to fixed loopback ports: sensor state to the first, RC channels to
        /// the second.
        /// </summary>
        private readonly IPEndPoint bfState = new IPEndPoint(IPAddress.Loopback, 9003);
        private readonly IPEndPoint bfRc = new IPEndPoint(IPAddress.Loopback, 9004);

        public FirmwareProfile Profile { get; private set; }
        public string Status { get; private set; } = "SITL отключён";
        public bool Active => link != null;
        /// <summary>
        /// Needs an open socket, a frame covering every mapped output, and that frame within the
        /// last 0.45 s of real time; losing it pauses a running flight in Update.
        /// </summary>
        public bool Ready => Active && channelCount > 0 && Clock - lastFrame < 0.45;
        public bool ArmRequested { get; private set; }
        public int ModeIndex { get; private set; }
        public double SimulationTime => timestamp;
        public int FrameHz { get; private set; }
        public int Received { get; private set; }
        public int Rejected { get; private set; }
        public ushort[] RcPwm { get; } = new ushort[16];
        public float[] OutputPwm => lastPwm;
        public bool IsReceivingRc { get; private set; }
        /// <summary>
        /// True only when the launcher started the firmware itself, not when it hosts a
        /// configurator helper.
        /// </summary>
        public bool Managed => launcher != null && !externalConfigurator;
        public SitlRunInfo RunInfo { get; private set; }
        public string RunDirectory { get; private set; }
        public string ConfiguratorWarning { get; private set; }

        /// <summary>
        /// Unaffected by Time.timeScale, so pacing and deadlines follow real time even while the
        /// game clock is scaled.
        /// </summary>
        private static double Clock => Time.realtimeSinceStartupAsDouble;

        public void Initialize(CalroNiaBootstrap owner) { app = owner; }

        private void EnsureLicensed()
        {
            // Refuses unless the app reports full access and its activation screen is closed.
            if (!app.HasFullAccess || app.ActivationOpen)
                throw new InvalidOperationException(Loc.T("Доступно после активации"));
        }

        public void Connect(FirmwareProfile profile)
        {
            // Every check and the bind happen before any field changes, so a throw leaves the
            // previous state untouched.
            EnsureLicensed();
            if (Active || app.Drone.Running)
                throw new InvalidOperationException(Loc.T("Завершите текущую сессию SITL."));
            if (app.Drone.Config.IsVtol)
                throw new InvalidOperationException(Loc.T("Для QuadPlane выберите встроенный контроллер VTOL."));
            profile.Validate(app.Drone.Rotors.Length);
            var next = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Non-blocking, so Receive and Send return at once and handle WouldBlock
                // themselves instead of stalling the frame.
                next.Blocking = false;
                next.Bind(new IPEndPoint(IPAddress.Loopback, profile.ListenPort));
            }
            catch
            {
                // A failed bind releases the socket so the port is not held.
                next.Dispose();
                throw;
            }
            link = next;
            RunInfo = null;
            RunDirectory = "";
            ConfiguratorWarning = "";
            externalConfigurator = false;
            previousRunInBackground = Application.runInBackground;
            // Keeps Update feeding the firmware while the window lacks focus; the old value is
            // restored on disconnect.
            Application.runInBackground = true;
            Profile = profile;
            formerMode = Physics.simulationMode;
            // Automatic physics stops here; Step advances it with Physics.Simulate using
            // firmware-sized steps.
            Physics.simulationMode = SimulationMode.Script;
            launch = app.Drone.Body.position;
            duty = new float[profile.outputs.Length];
            app.Drone.FirmwareDuty = duty;
            app.Drone.FirmwareYawReaction = profile.yawReaction;
            timestamp = 0.001;
            // Negative infinity keeps Ready false until the first valid frame arrives.
            lastFrame = double.NegativeInfinity;
            stepAt = betaflightEpoch = Clock;
            Rejected = lastArduStateBytes = Received = channelCount = 0;
            // ArduCopter paces by its configured step rate, and Betaflight by a fixed 200 Hz.
            FrameHz = profile.firmware == FirmwareKind.ArduCopter ? profile.arduStepHz : 200;
            pending = hasSequence = ArmRequested = false;
            ModeIndex = 0;
            Array.Clear(lastPwm, 0, lastPwm.Length);
            Status = Loc.F($"Ожидание прошивки, UDP 127.0.0.1:{profile.ListenPort}");
        }

        public void StartLocal(FirmwareProfile profile, string path, bool serial = false, string bridgePort = "", string configuratorPort = "")
        {
            EnsureLicensed();
            // A blank path means no settings file.
            string file = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
            // A missing file or one over 512,000 bytes is refused before any socket is opened.
            if (file != null && (!File.Exists(file) || new FileInfo(file).Length > 512_000))
                throw new ArgumentException(Loc.T("Выберите доступный файл настроек размером до 512 КБ."));
            Connect(profile);
            try
            {
                launcher = new FirmwareLaunch(profile, file, serial, bridgePort, configuratorPort, externalFirmware: false);
                startupDeadline = Clock + 45;
                Status = "Запуск локального SITL…";
            }
            catch
            {
                // If the launcher constructor throws, the just-opened session is torn down before
                // rethrowing, so no half-open socket remains.
                Disconnect();
                throw;
            }
        }

        // Startup and flight stay native; the optional configurator is a
        // managed helper supervised by FirmwareLaunch. Its failure is surfaced
        // in the panel instead of being able to kill the simulation loop.
        internal void ConnectExternal(FirmwareProfile profile, bool serial, string bridgePort, string configuratorPort)
        {
            Connect(profile);
            // Without serial the session runs with no launcher at all; a helper that fails to
            // start only leaves a warning.
            if (!serial) return;
            try
            {
                launcher = new FirmwareLaunch(profile, null, true, bridgePort, configuratorPort, externalFirmware: true);
                externalConfigurator = true;
            }
            catch (Exception exception)
            {
                ConfiguratorWarning = Loc.FirmwareMessage(exception.Message);
            }
        }

        // A configurator helper is separate from PWM. It may have a bad serial
        // port or disappear; never pause a healthy simulation or roll back the
        // opened flight when the purely optional managed bridge stops.
        private bool OnExternalConfiguratorFailure(string message)
        {
            // Drops the helper and reports it, returning true so Update keeps stepping the flight.
            launcher.Dispose();
            launcher = null;
            RunInfo = null;
            ConfiguratorWarning = Loc.FirmwareMessage(message);
            app.UI.RefreshFirmwareIfOpen();
            return true;
        }

        /// <summary>
        /// Returns whether Update may step this frame. It drains all queued launcher events and
        /// fails the launch on error, process exit or startup timeout. For a managed launch it
        /// holds stepping until a ready event supplies RunInfo.
        /// </summary>
        private bool PollLauncher()
        {
            if (launcher == null) return true;
            for (var pending = launcher.Next(); pending != null; pending = launcher.Next())
            {
                if (!string.IsNullOrEmpty(pending.directory)) RunDirectory = pending.directory;
                switch (pending.state)
                {
                    case "import":
                        Status = Loc.FirmwareMessage(pending.message);
                        app.UI.RefreshFirmwareIfOpen();
                        break;
                    case "ready":
                        RunInfo = pending.run;
                        if (RunInfo != null && Profile.firmware == FirmwareKind.ArduCopter)
                        {
                            // The rate reported by the running ArduCopter replaces the profile
                            // rate, which Receive copies into FrameHz on every frame.
                            Profile.arduStepHz = RunInfo.rate;
                            FrameHz = RunInfo.rate;
                        }
                        startupDeadline = Clock + 15;
                        Status = "Прошивка запущена. Ожидание моторных выходов…";
                        app.UI.RefreshFirmwareIfOpen();
                        break;
                    case "configurator-warning":
                        ConfiguratorWarning = Loc.FirmwareMessage(pending.message);
                        app.UI.RefreshFirmwareIfOpen();
                        break;
                    case "error":
                        if (externalConfigurator) return OnExternalConfiguratorFailure(pending.message);
                        LaunchFailed(Loc.FirmwareMessage(pending.message));
                        return false;
                }
            }
            // An exited launcher process ends a managed launch but only drops the helper in
            // configurator mode.
            if (launcher.Exited)
            {
                string failure = Loc.F($"Процесс запуска завершился (код {launcher.ExitCode}).");
                if (externalConfigurator) return OnExternalConfiguratorFailure(failure);
                LaunchFailed(failure);
                return false;
            }
            // Applies only until the first frame; later output loss is handled through Ready and
            // the pause in Update.
            if (!externalConfigurator && Received == 0 && Clock > startupDeadline)
            {
                LaunchFailed(Loc.T("SITL не передал моторные выходы. Проверьте журнал прошивки."));
                return false;
            }
            // External configurator ports are optional; PWM does not wait for them.
            return externalConfigurator || RunInfo != null;
        }

        private void LaunchFailed(string message)
        {
            // Disconnect overwrites Status, so the failure message is assigned after it to stay
            // visible.
            Disconnect();
            Status = message;
            app.UI.Notify(message);
            app.UI.RefreshFirmwareIfOpen();
        }

        public string OpenTrace()
        {
            CloseTrace();
            if (!Active) return "";
            // The name is UTC time to the millisecond, so traces opened in quick succession still
            // get distinct names.
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-sitl-trace.csv";
            try
            {
                // Motor columns follow duty.Length, which Validate tied to the rotor count.
                trace = new FirmwareTrace(Path.Combine(AppPaths.Folder("Reports"), name), duty.Length);
                return name;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                app.UI.Notify(Loc.T("Трасса SITL недоступна: ") + exception.Message);
                return "";
            }
        }

        public void CloseTrace()
        {
            var finished = trace;
            // The field is cleared before disposing, so a failing Dispose cannot leave Step
            // writing to a closing trace.
            trace = null;
            try
            {
                finished?.Dispose();
            }
            catch (IOException exception)
            {
                Debug.LogWarning(Loc.T("Трасса SITL: ") + exception.Message);
            }
        }

        public void Disconnect()
        {
            // The launcher is released even when no socket is open; the rest runs only for an
            // active session.
            launcher?.Dispose();
            launcher = null;
            if (!Active) return;
            ArmRequested = false;
            // The flight is finished while firmware duty is still attached; after that the drone's
            // firmware hooks are cleared.
            if (app.Drone.Running) app.Finish(Loc.T("SITL отключён"));
            app.Drone.FirmwareActuatorsEnabled = false;
            app.Drone.FirmwareDuty = null;
            app.Drone.FirmwareYawReaction = null;
            CloseTrace();
            link.Dispose();
            link = null;
            remote = null;
            Physics.simulationMode = formerMode;
            Application.runInBackground = previousRunInBackground;
            Status = "SITL отключён";
        }

        /// <summary>
        /// True when no session is open or the airframe has exactly one rotor per mapped output.
        /// </summary>
        public bool MatchAirframe(int rotorCount) => !Active || rotorCount == Profile.outputs.Length;

        public bool SetArm(bool arm)
        {
            // Disarming is always accepted; arming needs Ready outputs and a running, unpaused
            // flight above battery cutoff.
            if (arm && (!Ready || !app.Drone.Running || app.Drone.Paused || app.Drone.BatteryCutoff)) return false;
            ArmRequested = arm;
            return true;
        }

        /// <summary>
        /// Clamped to a valid FirmwareWire.ModePwm index, whose value Step sends on the mode
        /// channel.
        /// </summary>
        public void SetMode(int index) { ModeIndex = Mathf.Clamp(index, 0, FirmwareWire.ModePwm.Length - 1); }

        public void ResetOrigin()
        {
            ArmRequested = false;
            launch = app.Drone.Body.position;
            // Zeroed duty stops the rotors until the next armed step fills it again.
            if (duty != null) Array.Clear(duty, 0, duty.Length);
        }

        private void OnDestroy()
        {
            // Releases the launcher, trace and socket and restores physics and background
            // settings, but unlike Disconnect leaves the drone and UI untouched.
            launcher?.Dispose();
            launcher = null;
            if (!Active) return;
            CloseTrace();
            link.Dispose();
            link = null;
            Physics.simulationMode = formerMode;
            Application.runInBackground = previousRunInBackground;
        }

        private void Update()
        {
            if (!Active) return;
            try
            {
                if (!PollLauncher()) return;
                Receive();
                if (!Ready && app.Drone.Running && !app.Drone.Paused)
                {
                    // Disarming before the pause means flight resumes only after a new SetArm.
                    ArmRequested = false;
                    app.Drone.Pause(true);
                    app.UI.Notify(Loc.T("Пауза: потерян поток выходов SITL"));
                }
                double now = Clock;
                // More than 0.045 s behind drops the backlog instead of replaying it, so a stall
                // never causes a burst of catch-up steps.
                if (stepAt < now - 0.045) stepAt = now;
                // At most 10 ArduCopter or 20 Betaflight steps per frame; ArduCopter waits for
                // frames only until 6 ms past the frame start.
                int budget = Profile.firmware == FirmwareKind.ArduCopter ? 10 : 20;
                double deadline = now + 0.006;
                while (now >= stepAt && budget-- > 0)
                {
                    // ArduCopter is lockstep: a step needs a pending frame. Without one, the loop
                    // polls the socket and ends the frame if nothing arrives.
                    if (Profile.firmware == FirmwareKind.ArduCopter && !pending)
                    {
                        // Microseconds left before the deadline, clamped to 0..1500. For example,
                        // 2 ms left gives 1500, and an overrun gives 0, which ends the loop.
                        int wait = (int)Math.Max(0, Math.Min(1500, (deadline - Clock) * 1_000_000));
                        if (!Ready || wait == 0 || !link.Poll(wait, SelectMode.SelectRead)) return;
                        Receive();
                        if (!pending) return;
                    }
                    // ArduCopter's step is its period rounded up to whole microseconds plus one.
                    // At 1200 Hz, 1e6/1200 = 833.33 rounds to 834, and adding one gives 835 µs.
                    // Betaflight at 200 Hz steps 5 ms.
                    double dt = Profile.firmware == FirmwareKind.ArduCopter
                        ? (Math.Ceiling(1_000_000d / FrameHz) + 1) * 1e-6
                        : 1d / FrameHz;
                    Step(dt);
                    stepAt += dt;
                    // Draining after each step lets the firmware's answer to this step set pending
                    // again within the same frame.
                    Receive();
                }
            }
            catch (SocketException exception)
            {
                // Any other socket error ends the session as a failed launch.
                LaunchFailed(Loc.T("Ошибка канала SITL: ") + exception.SocketErrorCode);
            }
        }

        private void Receive()
        {
            // Reads at most 96 datagrams per call so one frame cannot be stuck draining a flood.
            for (int packets = 0; packets < 96 && link.Available > 0; packets++)
            {
                EndPoint source = new IPEndPoint(IPAddress.Any, 0);
                int bytes;
                try { bytes = link.ReceiveFrom(input, ref source); }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock) { break; }
                // Non-loopback senders are skipped without counting as rejected.
                if (!(source is IPEndPoint endpoint) || !IPAddress.IsLoopback(endpoint.Address)) continue;
                int channels;
                if (Profile.firmware == FirmwareKind.ArduCopter)
                {
                    if (!FirmwareWire.ReadArduPilot(input, bytes, decoded, out channels, out int _, out uint number))
                    { Rejected++; continue; }
                    // ArduPilot SITL has no session identity. Never let a stale
                    // process on the fixed UDP port become controller.
                    if (hasSequence && remote != null && !remote.Equals(endpoint) && Ready)
                    { Rejected++; continue; }
                    if (hasSequence && number == sequence && !pending && remote.Equals(endpoint))
                    {
                        // A repeated frame gets the previous state again;
                        // otherwise both ends wait.
                        if (lastArduStateBytes > 0) Send(state, lastArduStateBytes, remote);
                        continue;
                    }
                    // The signed difference tolerates wraparound. A number 3 after 500 is negative
                    // and treated as a firmware restart, while 5 after 4294967295 wraps to +6 and
                    // is accepted.
                    if (hasSequence && unchecked((int)(number - sequence)) < 0)
                    {
                        ArmRequested = false;
                        if (app.Drone.Running) app.Finish(Loc.T("Прошивка SITL перезапущена"));
                    }
                    sequence = number;
                    // The accepted frame becomes pending, so Update steps exactly once to answer
                    // it.
                    pending = hasSequence = true;
                    remote = endpoint;
                    FrameHz = Profile.arduStepHz;
                }
                else if (!FirmwareWire.ReadBetaflight(input, bytes, decoded, out channels)) { Rejected++; continue; }
                Received++;
                // Clearing first makes outputs beyond this frame's count read as zero rather than
                // stale values.
                Array.Clear(lastPwm, 0, lastPwm.Length);
                Array.Copy(decoded, lastPwm, channels);
                channelCount = channels;
                // Outputs are 1-based: a profile naming output 5 needs at least 5 channels.
                // Otherwise channelCount drops to 0 and Ready goes false.
                foreach (int selected in Profile.outputs)
                    if (selected > channels)
                    {
                        channelCount = 0;
                        Status = Loc.F($"SITL передал {channels} выходов, требуется канал {selected}");
                        break;
                    }
                // Even a frame lacking a mapped output refreshes lastFrame; Ready is held false
                // through channelCount instead.
                lastFrame = Clock;
                if (channelCount != 0) Status = Loc.F($"{Profile.firmware} · {FrameHz} Гц · получено {Received} · отклонено {Rejected}");
            }
        }

        private void Step(double stepSeconds)
        {
            float dt = (float)stepSeconds;
            var drone = app.Drone;
            Rigidbody body = drone.Body;
            Vector3 old = body.linearVelocity;
            PilotCommand stick = app.Radio.FirmwareStick;
            // live needs a running, unpaused flight with fresh outputs; otherwise physics still
            // advances but the drone model and actuators stay idle.
            bool live = drone.Running && !drone.Paused && Ready;
            // Pause or battery cutoff disarms, so recovery always needs a new SetArm.
            if (drone.Paused || drone.BatteryCutoff) ArmRequested = false;
            IsReceivingRc = stick.IsUsable;
            // A stopped flight or unusable stick sends neutral sticks, and the arm channel goes
            // high only when live, armed and the stick is usable.
            var send = drone.Running && !drone.Paused && stick.IsUsable ? stick : PilotCommand.Neutral;
            Profile.FillRc(RcPwm, send, live && ArmRequested && stick.IsUsable, FirmwareWire.ModePwm[ModeIndex]);
            // Maps each rotor's output PWM linearly onto pwmMin..pwmMax and clamps it. With
            // 1000..2000, 1500 µs gives 0.5 and 900 gives 0. Output 3 reads lastPwm[2].
            for (int i = 0; i < duty.Length; i++)
                duty[i] = live && ArmRequested ? Mathf.Clamp01((lastPwm[Profile.outputs[i] - 1] - Profile.pwmMin) / (Profile.pwmMax - Profile.pwmMin)) : 0;
            drone.FirmwareActuatorsEnabled = live && ArmRequested;
            drone.Command = send;
            if (live) drone.Advance(dt);
            // Runs on every step whether live or not, since automatic physics is off while
            // connected.
            Physics.Simulate(dt);
            timestamp += stepSeconds;
            var orientation = body.rotation;
            var inverse = Quaternion.Inverse(orientation);
            // Velocity change over the step minus gravity. A body at rest with gravity (0, -9.81,
            // 0) gives (0, 9.81, 0), which Polar turns into -9.81 down, an upward reading as an
            // accelerometer shows.
            var specific = (body.linearVelocity - old) / dt - Physics.gravity;
            double t = drone.Environment.temperatureC + 273.15;
            // Ideal gas law p = ρ·R·T with R = 287.05 J/(kg·K) and T in kelvin, using the density
            // at the current height.
            double pressure = Powertrain.AirDensity(
                drone.Environment.elevationM, drone.Environment.temperatureC, body.position.y) * 287.05 * t;
            var sample = new FirmwareSensors
            {
                time = timestamp,
                pressurePa = pressure,
                altitudeM = drone.Environment.elevationM + body.position.y - launch.y,
                positionNed = FirmwareSensors.Polar(body.position - launch),
                velocityNed = FirmwareSensors.Polar(body.linearVelocity),
                gyroFrd = FirmwareSensors.Axial(inverse * body.angularVelocity),
                specificForceFrd = FirmwareSensors.Polar(inverse * specific),
                orientationNed = FirmwareSensors.Orientation(orientation),
                windNed = FirmwareSensors.Polar(drone.Wind),
                voltage = drone.VoltageV,
                current = drone.CurrentA
            };
            // Betaflight time comes from real time since connect plus 0.001 s, while ArduPilot
            // gets the summed simulated timestamp.
            if (Profile.firmware == FirmwareKind.Betaflight2026) sample.time = Clock - betaflightEpoch + 0.001;
            // Only live steps are traced; a write error closes the trace and notifies without
            // stopping the flight.
            if (live && trace != null)
                try
                {
                    trace.Write(drone, this, sample);
                }
                catch (IOException exception)
                {
                    CloseTrace();
                    app.UI.Notify(Loc.T("Запись SITL остановлена: ") + exception.Message);
                }
            if (Profile.firmware == FirmwareKind.Betaflight2026)
            {
                Send(state, FirmwareWire.WriteBetaflightState(state, sample), bfState);
                // Sensor state goes every step, RC only while the stick is usable.
                if (IsReceivingRc) Send(rcPacket, FirmwareWire.WriteBetaflightRc(rcPacket, sample.time, RcPwm), bfRc);
                return;
            }
            // Clearing pending makes the next ArduCopter step wait for a new frame; the reply size
            // is kept for resending a repeated frame.
            pending = false;
            lastArduStateBytes = wire.WriteArduPilot(state, sample, RcPwm, IsReceivingRc);
            Send(state, lastArduStateBytes, remote);
        }

        private void Send(byte[] bytes, int size, EndPoint endpoint)
        {
            try { link.SendTo(bytes, 0, size, SocketFlags.None, endpoint); }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock) { Rejected++; }
        }
    }

    /// <summary>
    /// Writes a CSV trace: a header of time, rate, RC, gyro, attitude, altitude and four columns
    /// per motor, then one row per Write. Rows stop after one million calls. Numbers use the
    /// invariant culture so a decimal comma can never clash with the separator.
    /// </summary>
    internal sealed class FirmwareTrace : IDisposable
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly StreamWriter writer;
        private int count;
        private readonly System.Text.StringBuilder row = new System.Text.StringBuilder(512);

        public FirmwareTrace(string file, int motors)
        {
            // UTF-8 without a byte order mark, 64 KB buffer; a file of the same name is
            // overwritten.
            writer = new StreamWriter(file, false, new System.Text.UTF8Encoding(false), 65536);
            writer.Write("flight_time_s,sitl_time_s,actuator_hz,rc_valid,arm_requested,gyro_x_rad_s,gyro_y_rad_s,gyro_z_rad_s,roll_deg,pitch_deg,yaw_deg,agl_m");
            for (int channel = 1; channel <= 16; channel++) writer.Write($",rc{channel}_us");
            for (int motor = 1; motor <= motors; motor++) writer.Write($",m{motor}_pwm_us,m{motor}_duty,m{motor}_rpm,m{motor}_thrust_n");
            writer.WriteLine();
        }

        /// <summary>
        /// Values must follow the header order: times, rate, flags, gyro, attitude, AGL and the 16
        /// RC values, then per rotor the PWM of its mapped output, its duty, rpm and thrust.
        /// </summary>
        public void Write(Multirotor drone, FirmwareSession session, FirmwareSensors sample)
        {
            if (count >= 1000000) return;
            count++;
            row.Clear();
            row.Append(drone.Elapsed.ToString("G12", Invariant));
            Value(sample.time);
            Value(session.FrameHz);
            Value(session.IsReceivingRc ? 1 : 0);
            Value(session.ArmRequested ? 1 : 0);
            Value(sample.gyroFrd.x);
            Value(sample.gyroFrd.y);
            Value(sample.gyroFrd.z);
            Vector3 attitude = FlightRecorder.AircraftAngles(drone.Body.rotation);
            Value(attitude.x);
            Value(attitude.y);
            Value(attitude.z);
            Value(drone.AltitudeAGL);
            foreach (ushort value in session.RcPwm) Value(value);
            for (int i = 0; i < drone.Rotors.Length; i++)
            {
                var rotor = drone.Rotors[i];
                Value(session.OutputPwm[session.Profile.outputs[i] - 1]);
                Value(rotor.duty);
                Value(rotor.rpm);
                Value(rotor.thrustN);
            }
            writer.WriteLine(row.ToString());
        }

        /// <summary>
        /// Nine significant digits keep float values round-trippable.
        /// </summary>
        private void Value(double number) { row.Append(',').Append(number.ToString("G9", Invariant)); }
        public void Dispose() { writer.Dispose(); }
    }

    /// <summary>
    /// Serializable mapping between simulated sticks and RC channels and between firmware outputs
    /// and rotors; the listen port and RC channel count follow from the firmware kind.
    /// </summary>
    [Serializable]
    public sealed class FirmwareProfile
    {
        public FirmwareKind firmware;
        /// <summary>
        /// Letter position gives each axis's RC channel: in AETR, roll is channel 1, pitch 2,
        /// throttle 3 and yaw 4.
        /// </summary>
        public string rcOrder = "AETR";
        public bool invertPitch;
        /// <summary>
        /// Arm and mode channels are 1-based; 0 disables the assignment.
        /// </summary>
        public int armChannel = 5;
        public int modeChannel = 6;
        public int pwmMin = 1000, pwmMax = 2000;
        public int ListenPort => firmware == FirmwareKind.ArduCopter ? 9002 : 9001;
        public int RcCount => firmware == FirmwareKind.ArduCopter ? 12 : 16;
        public int arduStepHz = 1200;
        /// <summary>
        /// outputs[i] is the 1-based firmware output driving rotor i; yawReaction[i] is that
        /// rotor's torque sign, +1 or -1.
        /// </summary>
        public int[] outputs;
        public int[] yawReaction;

        /// <summary>
        /// ArduCopter arms on channel 7, switches modes on 5 and inverts pitch; Betaflight keeps
        /// the channel 5 and 6 defaults.
        /// </summary>
        public static FirmwareProfile Quad(FirmwareKind kind) => kind == FirmwareKind.ArduCopter
            ? new FirmwareProfile { firmware = kind, armChannel = 7, modeChannel = 5,
                                    invertPitch = true, outputs = new[] { 1, 3, 2, 4 },
                                    yawReaction = new[] { 1, -1, 1, -1 } }
            : new FirmwareProfile { firmware = kind, outputs = new[] { 2, 4, 3, 1 },
                                    yawReaction = new[] { 1, -1, 1, -1 } };

        // Validate once before any socket or UI state changes.
        public void Validate(int rotors)
        {
            if (!Enum.IsDefined(typeof(FirmwareKind), firmware))
                throw new ArgumentException(Loc.T("Неизвестная прошивка SITL."));
            // Normalizes in place, so "taer " is stored as "TAER"; null stays null and is refused
            // below.
            rcOrder = rcOrder?.Trim().ToUpperInvariant();
            // Four characters containing A, E, T and R must be a permutation, so FillRc always
            // finds every axis in the first four channels.
            if (rcOrder == null || rcOrder.Length != 4 || rcOrder.IndexOf('A') < 0 ||
                rcOrder.IndexOf('E') < 0 || rcOrder.IndexOf('T') < 0 || rcOrder.IndexOf('R') < 0)
                throw new ArgumentException(Loc.T("RC: четыре буквы A, E, T и R в порядке каналов."));
            // Each must be 0 or between 5 and RcCount, and the two must differ unless both are 0.
            if (!ValidAux(armChannel) || !ValidAux(modeChannel) || armChannel != 0 && armChannel == modeChannel)
                throw new ArgumentException(Loc.T("ARM и режим должны использовать разные AUX. 0 отключает назначение."));
            if (firmware == FirmwareKind.ArduCopter && arduStepHz is < 400 or > 1200)
                throw new ArgumentException(Loc.T("Частота ArduCopter должна быть 400–1200 Гц."));
            // 1000..2000 passes; 1000..1150 fails because the span is under 200.
            if (pwmMin < 800 || pwmMax > 2200 || pwmMax - pwmMin < 200)
                throw new ArgumentException(Loc.T("Проверьте диапазон PWM моторов."));
            if (outputs == null || yawReaction == null || outputs.Length != rotors || yawReaction.Length != rotors)
                throw new ArgumentException(Loc.T("Укажите выход и знак реактивного момента для каждого ротора."));
            int ceiling = firmware == FirmwareKind.Betaflight2026 ? 16 : 32;
            // Sized one past the ceiling so 1-based output numbers index it directly and
            // duplicates are caught.
            var seen = new bool[ceiling + 1];
            for (int i = 0; i < rotors; i++)
            {
                int output = outputs[i];
                if (output < 1 || output > ceiling || seen[output] || Math.Abs(yawReaction[i]) != 1)
                    throw new ArgumentException(Loc.T("Выходы моторов должны быть уникальны, знаки — +1 или -1."));
                seen[output] = true;
            }
        }

        private bool ValidAux(int channel) => channel == 0 || (channel >= 5 && channel <= RcCount);

        public void FillRc(ushort[] result, PilotCommand stick, bool arm, ushort mode)
        {
            // Every channel starts low; AUX channels start at 5, so the arm and mode writes never
            // overlap the four stick channels.
            for (int i = 0; i < result.Length; i++) result[i] = 1000;
            result[rcOrder.IndexOf('A')] = Pulse(stick.roll);
            result[rcOrder.IndexOf('E')] = Pulse(invertPitch ? -stick.pitch : stick.pitch);
            // Throttle 0..1 maps to 1000..2000, so 0.25 gives 1250.
            result[rcOrder.IndexOf('T')] = (ushort)Mathf.RoundToInt(1000 + 1000 * stick.throttle);
            result[rcOrder.IndexOf('R')] = Pulse(stick.yaw);
            if (armChannel > 0) result[armChannel - 1] = arm ? (ushort)2000 : (ushort)1000;
            if (modeChannel > 0) result[modeChannel - 1] = mode;
        }

        /// <summary>
        /// Centers an axis on 1500 µs with ±500 µs span: 0.4 gives 1700, and -1 gives 1000.
        /// </summary>
        private static ushort Pulse(float axis) => (ushort)Mathf.RoundToInt(1500 + axis * 500);
    }

    /// <summary>
    /// Sensor sample in firmware frames: NED for world vectors and FRD for body vectors, converted
    /// from Unity's left-handed, Y-up axes.
    /// </summary>
    public struct FirmwareSensors
    {
        public double time, pressurePa, altitudeM;
        public Vector3 positionNed, velocityNed, gyroFrd, specificForceFrd, windNed;
        public Quaternion orientationNed;
        public float voltage, current;

        /// <summary>
        /// Forward z becomes north, right x becomes east, and up y is negated into down, so (1, 2,
        /// 3) gives (3, 1, -2).
        /// </summary>
        public static Vector3 Polar(Vector3 unity) => new Vector3(unity.z, unity.x, -unity.y);
        /// <summary>
        /// The same mapping negated, since moving from left- to right-handed axes reverses the
        /// sense of rotation.
        /// </summary>
        public static Vector3 Axial(Vector3 unity) => new Vector3(-unity.z, -unity.x, unity.y);
        /// <summary>
        /// The vector part gets the same negated mapping as angular velocity, and w is unchanged.
        /// </summary>
        public static Quaternion Orientation(Quaternion unity) =>
            new Quaternion(-unity.z, -unity.x, unity.y, unity.w);
    }
}

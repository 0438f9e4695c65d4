/*
 * Runs the whole simulator session from a single component. On wake it keeps one instance and
 * shows the startup logo unless running headless. It then loads the license, builds the world,
 * aircraft, camera, firmware session, missions, video, UI and glasses display, and wires radio and
 * physics-step events to its own handlers. Each frame it feeds radio commands to the aircraft and
 * runs lease upkeep; that upkeep can start background transfer and lease requests, and either can
 * end the licensed session and drop back to the first demo preset. Flights start through
 * ToggleFlight, BeginMissionFlight or BeginAuto, and every ending runs through Finish. The menu
 * pause zeroes Time.timeScale and pauses the aircraft, so resuming must go through
 * SetMenuOpen(false).
 */
using System;
using System.IO;
using System.Collections;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CalroNia
{
    /// <summary>
    /// Sits as a single MonoBehaviour that owns every subsystem it creates. Other components reach
    /// it through Instance.
    /// </summary>
    public sealed class CalroNiaBootstrap : MonoBehaviour
    {
        /// <summary>
        /// The one mission id that IsMissionAvailable accepts without full access.
        /// </summary>
        internal const string DemoMissionId = "airfield-race-v1";
        /// <summary>
        /// Localization key for the message thrown by BeginMissionFlight when a mission is locked.
        /// </summary>
        internal const string Locked = "Доступно после активации";

        /// <summary>
        /// The loaded license object. It may hold an activation even when access is not valid.
        /// verifiedLicense is set only once access has been validated, and HasFullAccess depends on
        /// it alone. Checks of the form verifiedLicense == license tell whether the current session
        /// is still unlocked by this same object.
        /// </summary>
        private CalroNiaLicense license;
        private CalroNiaLicense verifiedLicense;
        private LicenseScreen activation;
        /// <summary>
        /// Cancellation source of the newest status check. CheckLicenseStatus only acts while this
        /// field still refers to its own source.
        /// </summary>
        private CancellationTokenSource statusCheck;
        private string activationMessage = "";
        /// <summary>
        /// Frame on which the license screen closed. Radio input is blocked for that frame, so the
        /// key or click that closed the screen is not also read as a radio action.
        /// </summary>
        private int activationClosedFrame = -1;
        /// <summary>
        /// Index into Presets.Drones used in demo mode. IsPresetAvailable keeps it at 0 or 1, and
        /// it goes back to 0 when a licensed session ends.
        /// </summary>
        private int demoPreset;
        /// <summary>
        /// Decides with HasFullAccess whether Finish writes the CSV and JSON report.
        /// </summary>
        private bool saveFlightReport;
        private bool failureInjected;
        /// <summary>
        /// Integral term of the automated hover controller, clamped to ±2 in UpdateAutoCommand.
        /// </summary>
        private float heightIntegral;
        /// <summary>
        /// Time scale to restore when the menu closes. SetFlightSpeed only stores it here while the
        /// menu is open.
        /// </summary>
        private float flightTimeScale = 1f;
        /// <summary>
        /// True only when the menu itself paused a running flight, so closing the menu never undoes
        /// a pause made by the pilot.
        /// </summary>
        private bool menuPausedFlight;
        /// <summary>
        /// Set when an armed SITL session was disarmed by a pause. The flight then stays paused
        /// until ArmFirmware clears the flag.
        /// </summary>
        private bool sitlRearmRequired;
        /// <summary>
        /// Realtime-second deadlines for the local check, the lease request and the transfer poll.
        /// Focus and resume events set all three to 0 to force an immediate check.
        /// </summary>
        private double nextLeaseCheck;
        private double nextLeaseNetwork;
        private double nextTransferPoll;
        /// <summary>
        /// Makes sure the two-hour warning appears once per lease. It is cleared after a successful
        /// renewal.
        /// </summary>
        private bool leaseWarning;
        /// <summary>
        /// Keep at most one lease request and one transfer request in flight, because the async
        /// tasks are started without await.
        /// </summary>
        private bool leaseNetworkRunning;
        private bool transferNetworkRunning;

        public static CalroNiaBootstrap Instance { get; private set; }
        public Multirotor Drone { get; private set; }
        public RadioInput Radio { get; private set; }
        public FirmwareSession Firmware { get; private set; }
        public WorldBuilder World { get; private set; }
        internal VideoCapture Video { get; private set; }
        internal GlassesDisplay Glasses { get; private set; }
        public GraphicsPreset Graphics { get; private set; }
        /// <summary>
        /// Applies the preset globally, then to the world and the camera, so World and View must
        /// already exist. StartSimulation passes save false to apply the stored preset without
        /// writing it back.
        /// </summary>
        public void SetGraphics(GraphicsPreset preset, bool save = true)
        {
            Graphics = preset;
            FlightGraphics.Apply(preset);
            World.SetGraphics(preset);
            View.SetGraphics(preset);
            if (save) FlightGraphics.Save(preset);
        }
        public FlightCamera View { get; private set; }
        public LabUI UI { get; private set; }
        public MissionDirector Missions { get; private set; }
        public DroneConfig Configuration { get; private set; }
        public FlightRecorder Recorder { get; private set; } = new FlightRecorder();
        public EnvironmentConfig Environment { get; private set; } = new EnvironmentConfig();
        public string AutomatedScenario { get; private set; } = "";
        public bool HasFullAccess => verifiedLicense != null;
        public bool ActivationOpen => activation != null;
        /// <summary>
        /// Gate for paid actions. It returns false while the license screen is open, even with full
        /// access. In demo mode it also opens the activation screen as a side effect.
        /// </summary>
        internal bool CanUsePaidFeature()
        {
            if (ActivationOpen) return false;
            if (HasFullAccess) return true;
            OpenActivation();
            return false;
        }
        internal bool IsMissionAvailable(string id) => HasFullAccess || id == DemoMissionId;
        /// <summary>
        /// Negative indices are always rejected. In demo mode only presets 0 and 1 pass, so index 2
        /// gives false.
        /// </summary>
        internal bool IsPresetAvailable(int index) => index >= 0 && (HasFullAccess || index < 2);
        /// <summary>
        /// In demo mode missions fly the currently selected demo preset instead of the mission's
        /// own aircraft.
        /// </summary>
        internal DroneConfig CreateMissionAircraft(MissionDefinition mission) => HasFullAccess ? mission.CreateAircraft() : Presets.Drones()[demoPreset];
        /// <summary>
        /// Editing is allowed only while no flight runs and no mission holds the flight. A null
        /// Missions counts as not holding it.
        /// </summary>
        public bool CanEdit
            => (Drone == null || !Drone.Running) && Missions?.ControlsFlight != true;
        public bool MenuOpen { get; private set; }
        /// <summary>
        /// Does nothing if the state is unchanged. The menu cannot close while the license screen
        /// is open.
        /// </summary>
        public void SetMenuOpen(bool open)
        {
            if (MenuOpen == open || (!open && ActivationOpen)) return;
            // Closing the menu over a shown mission result returns to free flight.
            if (!open && Missions?.Result != null) Missions.ReturnToFreeFlight();
            MenuOpen = open; View.PosePaused = open;
            if (open)
            {
                flightTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                // A flight that was already paused is not marked, so closing the menu leaves it
                // paused.
                menuPausedFlight = Drone.Running && !Drone.Paused;
                if (menuPausedFlight)
                {
                    // ArmRequested is read before SetArm(false) runs. A SITL flight that was armed
                    // must be re-armed by hand instead of resuming automatically.
                    sitlRearmRequired = Firmware.Active && Firmware.ArmRequested;
                    Drone.Pause(true);
                    if (sitlRearmRequired) Firmware.SetArm(false);
                }
            }
            else
            {
                Time.timeScale = flightTimeScale;
                if (sitlRearmRequired)
                    UI.Notify(Loc.T("SITL на паузе. Опустите газ и повторите ARM."));
                else if (menuPausedFlight && CanResumeFlight()) Drone.Pause(false);
                menuPausedFlight = false;
            }
            UI.SetMenuVisible(open);
        }
        /// <summary>
        /// Checks whether a paused flight may continue and notifies the pilot of the first reason
        /// it cannot. Automated tests skip the radio check because they do not use the radio
        /// command.
        /// </summary>
        private bool CanResumeFlight()
        {
            if (!Drone.Running) return false;
            if (Firmware.Active && !Firmware.Ready)
            {
                UI.Notify(Loc.T("Дождитесь связи с SITL."));
                return false;
            }
            if (AutomatedScenario.Length == 0 && !Radio.Command.IsUsable)
            {
                UI.Notify(Loc.T("Сначала восстановите сигнал пульта."));
                return false;
            }
            return true;
        }
        public void SetStereo(bool enabled, StereoFormat format)
        {
            // Opens the menu first, which pauses a running flight before the view layout changes.
            if (Drone.Running && !MenuOpen) SetMenuOpen(true);
            if (enabled) { View.SetStereoLayout(format); View.SetStereo(true); }
            else View.SetStereo(false);
            UI.SyncDisplayMode();
        }
        public void EmergencyCut()
        {
            // Ignored while the license screen is open or when no flight is running. Any pending
            // SITL re-arm is dropped because the motors are being cut anyway.
            if (ActivationOpen || !Drone.Running) return;
            sitlRearmRequired = false;
            Firmware.SetArm(false);
            Drone.EmergencyCut();
            // During a mission the cut ends the flight, using the aircraft's last event as the
            // reason.
            if (Missions.IsActive) { Finish(Drone.LastEvent); return; }
            UI.Notify(Loc.T("Моторы аварийно отключены"));
        }
        private void SetFlightSpeed(float speed)
        {
            flightTimeScale = speed;
            // While the menu is open the speed is only stored, and SetMenuOpen(false) applies it.
            if (!MenuOpen) Time.timeScale = speed;
        }

        private void Awake()
        {
            // A second copy destroys its own GameObject, so Instance always refers to the first
            // one.
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            if (!Application.isEditor) Screen.fullScreenMode = FullScreenMode.MaximizedWindow;
            // Stays false unless the license can poll a transfer; OpenClient and ActivateLicense
            // switch it on in that case.
            Application.runInBackground = false;
            // UI needs an EventSystem. One is created with the Input System module and its default
            // actions only if the scene has none.
            if (EventSystem.current == null)
            {
                GameObject eventSystem = new GameObject("Event System");
                eventSystem.AddComponent<EventSystem>();
                eventSystem.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();
            }
            // Headless or null-graphics runs skip the logo coroutine and start at once.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                OpenClient(); return;
            }
            StartCoroutine(ShowStartup());
        }

        private IEnumerator ShowStartup()
        {
            yield return StartupLogo.Show(transform);
            OpenClient();
        }

        /// <summary>
        /// The license loads first because StartSimulation restores the last configuration only
        /// with full access. Without access the menu opens so activation can be reached.
        /// </summary>
        private void OpenClient()
        {
            LoadLicense();
            StartSimulation();
            if (license?.CanPollTransfer == true)
                Application.runInBackground = true;
            if (HasFullAccess) StartLicenseStatusCheck();
            else SetMenuOpen(true);
        }

        /// <summary>
        /// Any failure becomes activationMessage for the license screen. verifiedLicense is set
        /// only when TryLoad succeeds.
        /// </summary>
        private void LoadLicense()
        {
            try
            {
                license = new CalroNiaLicense();
                if (license.TryLoad(out activationMessage)) verifiedLicense = license;
            }
            catch (Exception error) { activationMessage = error.Message; }
        }

        internal void OpenActivation()
        {
            // Returns when a licensed user has no activation to manage, when the screen is already
            // open, or before the aircraft exists.
            if ((HasFullAccess && !CanManageLease) || ActivationOpen || Drone == null) return;
            SetMenuOpen(true); UI.SetActivationBlocked(true); Radio.CancelLearning(); Radio.InvalidateActions();
            if (license == null) LoadLicense();
            // The reload may have produced valid access without a manageable activation. In that
            // case the block is lifted and the profile restored, and no screen is shown.
            if (HasFullAccess && !CanManageLease)
            {
                UI.SetActivationBlocked(false); Missions.LoadProfile(); UI.RefreshPanel(); StartLicenseStatusCheck(); return;
            }
            var screen = new GameObject("License screen");
            screen.transform.SetParent(transform, false);
            activation = screen.AddComponent<LicenseScreen>();
            // The screen calls ActivateLicense on success and CloseActivation on close, and
            // refreshes the UI language when it changes.
            activation.Initialize(license, activationMessage, ActivateLicense, CloseActivation, UI.RefreshLanguage);
        }

        private void ActivateLicense()
        {
            // Only a license whose access is currently valid is accepted.
            if (license?.AccessValid != true) return;
            Application.runInBackground = license.CanPollTransfer;
            // A zero deadline makes the next MaintainLease poll the transfer state at once.
            nextTransferPoll = 0d;
            verifiedLicense = license; activationMessage = "";
            Missions.LoadProfile();
            CloseActivation();
            UI.Notify(Loc.T("Полная версия активирована"));
            StartLicenseStatusCheck();
        }

        private void CloseActivation()
        {
            // Clearing the field first makes ActivationOpen false before the UI is refreshed.
            activation = null; activationClosedFrame = Time.frameCount;
            Radio.InvalidateActions();
            UI.SetActivationBlocked(false); UI.RefreshPanel();
        }

        internal bool CanManageLease => license?.HasActivation == true;

        internal void OpenLeaseManagement()
        {
            OpenActivation();
        }

        /// <summary>
        /// Called every frame from Update but throttled to once every 2 realtime seconds. For
        /// example, a run at now = 100 sets the next run for 102. It activates a license that has
        /// become valid and ends the session when access is lost. It then starts transfer polls
        /// every 8 seconds, warns when less than two hours of lease remain, and starts lease
        /// requests at most every 60 seconds, or 900 seconds after a successful one.
        /// </summary>
        private void MaintainLease()
        {
            if (!CanManageLease || Drone == null) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < nextLeaseCheck) return;
            nextLeaseCheck = now + 2d;
            bool valid = license.AccessValid;
            // Automatic activation waits while the screen is open, so it does not act under the
            // user's own activation.
            if (valid && verifiedLicense == null && !ActivationOpen)
            { ActivateLicense(); return; }
            // A transfer lock keeps the flight report, and the session ends with the suspension
            // message.
            if (!valid && verifiedLicense == license)
                EndLicensedSession(license.TransferLocked
                    ? "Лицензия приостановлена до подтверждения результата переноса."
                    : "Срок офлайн-доступа истёк или системное время изменилось. Подключитесь для проверки.",
                    true);
            // Started without await. transferNetworkRunning stops a second poll until the first
            // finishes.
            if (license.CanPollTransfer && !transferNetworkRunning && now >= nextTransferPoll)
            {
                nextTransferPoll = now + 8d;
                MaintainTransferOnline();
            }
            // A license without a lease, or one locked by a transfer, gets no warning and no
            // renewal.
            if (!license.HasLease || license.TransferLocked) return;
            if (!leaseWarning && license.LeaseValid && license.LeaseExpiry - DateTimeOffset.UtcNow < TimeSpan.FromHours(2))
            {
                leaseWarning = true;
                UI.Notify(Loc.T("До окончания офлайн-доступа осталось меньше двух часов."));
            }
            // This deadline is moved forward before the request starts, so a failed request is
            // retried after 60 seconds.
            if (leaseNetworkRunning || now < nextLeaseNetwork || ActivationOpen) return;
            nextLeaseNetwork = now + 60d;
            MaintainLeaseOnline();
        }

        /// <summary>
        /// The license is captured as candidate so that a result arriving after the license was
        /// replaced, or after the component was destroyed (Unity's this == null), changes nothing.
        /// The poll has a 10-second timeout. The listed network, data and crypto exceptions are
        /// swallowed, and MaintainLease retries 8 seconds later.
        /// </summary>
        private async Task MaintainTransferOnline()
        {
            transferNetworkRunning = true;
            CalroNiaLicense candidate = license;
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                bool wasLocked = candidate.TransferLocked;
                await candidate.PollTransferAsync(() =>
                {
                    if (this == null || candidate != license) return;
                    // A confirmed revocation or transfer ends background running and moves a
                    // verified session to demo without keeping its report. Otherwise only the
                    // message is stored and shown.
                    if (candidate.ConfirmedRevocation)
                    {
                        Application.runInBackground = false;
                        string message = candidate.ConfirmedTransfer
                            ? "Лицензия перенесена. На этом компьютере доступен пробный режим."
                            : "Лицензия отозвана. Доступен пробный режим.";
                        if (verifiedLicense == candidate) EndLicensedSession(message, false);
                        else
                        {
                            activationMessage = message;
                            UI.Notify(Loc.T(activationMessage));
                        }
                        activation?.ShowActivationStatus(activationMessage);
                    }
                    else if (verifiedLicense == candidate)
                    {
                        EndLicensedSession("Лицензия приостановлена до подтверждения результата переноса.", true);
                        activation?.ShowActivationStatus(activationMessage);
                    }
                }, timeout.Token);
                // A lock that was present before the poll and now gives valid access means the
                // transfer was cancelled. The stored message is cleared and the screen shows that
                // access is back.
                if (this != null && candidate == license && wasLocked && candidate.AccessValid)
                {
                    activationMessage = "";
                    activation?.ShowActivationStatus("Перенос отменён. Доступ восстановлен.");
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                HttpRequestException or OperationCanceledException or CryptographicException or
                UnauthorizedAccessException)
            {}
            finally { transferNetworkRunning = false; }
        }

        /// <summary>
        /// Runs with a 15-second timeout. Licenses that cannot poll transfers first check their
        /// status, and a false result ends a verified session without keeping its report. The lease
        /// is renewed when it is invalid or was issued 12 hours ago or more; a lease issued 13
        /// hours ago is renewed. Only an exception-free run pushes the next request 900 seconds
        /// ahead.
        /// </summary>
        private async Task MaintainLeaseOnline()
        {
            leaseNetworkRunning = true;
            CalroNiaLicense candidate = license;
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                if (!candidate.CanPollTransfer && !await candidate.CheckStatusAsync(timeout.Token))
                {
                    if (this != null && verifiedLicense == candidate)
                        EndLicensedSession("Лицензия отозвана. Доступен пробный режим.", false);
                    return;
                }
                if (!candidate.LeaseValid || DateTimeOffset.UtcNow - candidate.LeaseIssued >= TimeSpan.FromHours(12))
                {
                    await candidate.RenewLeaseAsync(1, timeout.Token);
                    // A renewal that gives valid access resets the warning and activates the
                    // license if it was not yet verified.
                    if (this != null && candidate == license && candidate.AccessValid)
                    {
                        leaseWarning = false;
                        if (verifiedLicense != candidate && !ActivationOpen) ActivateLicense();
                    }
                }
                nextLeaseNetwork = Time.realtimeSinceStartupAsDouble + 900d;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                HttpRequestException or OperationCanceledException or CryptographicException or UnauthorizedAccessException)
            {}
            finally { leaseNetworkRunning = false; }
        }

        private void OnApplicationPause(bool paused)
        {
            // Returning from pause forces all three checks on the next frame.
            if (!paused) nextLeaseCheck = nextLeaseNetwork = nextTransferPoll = 0d;
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                // Losing focus opens the menu only when the app keeps running in the background
                // during a flight. Otherwise Unity stops updating on its own.
                if (!Application.isBatchMode && Application.runInBackground && Drone?.Running == true)
                    SetMenuOpen(true);
                return;
            }
            nextLeaseCheck = nextLeaseNetwork = nextTransferPoll = 0d;
        }

        /// <summary>
        /// Ends the flight first, while verifiedLicense is still set. Because of that, Finish can
        /// still write the report when preserveReport is true. It then resets to demo preset 0, the
        /// default environment, demo missions and the first tab, and disconnects the firmware.
        /// </summary>
        private void EndLicensedSession(string message, bool preserveReport)
        {
            SetMenuOpen(true);
            if (Drone.Running)
            {
                if (!preserveReport) saveFlightReport = false;
                Finish(Loc.T(message));
            }
            verifiedLicense = null;
            activationMessage = message;
            // A license that still holds an activation keeps running in the background so transfer
            // polls can continue.
            if (license?.HasActivation != true) Application.runInBackground = false;
            // Cleared after Finish, so no later flight in this session writes a report.
            saveFlightReport = false;
            Firmware.Disconnect();
            demoPreset = 0;
            Configuration = Presets.Drones()[demoPreset];
            Environment = new EnvironmentConfig();
            Missions.ReturnToFreeFlight();
            Missions.EnterDemo();
            ApplyMissionSetup(Configuration, Environment);
            UI.ShowTab(0);
            UI.Notify(Loc.T(activationMessage));
        }

        /// <summary>
        /// Cancels the previous check and starts a new one without awaiting it. The task disposes
        /// its own source.
        /// </summary>
        private void StartLicenseStatusCheck()
        {
            statusCheck?.Cancel();
            CancellationTokenSource check = statusCheck = new CancellationTokenSource();
            CheckLicenseStatus(verifiedLicense, check);
        }

        /// <summary>
        /// A false status means revoked. The session ends only if the check was not cancelled, this
        /// is still the live instance, the check is still the newest one, and the same license is
        /// still verified.
        /// </summary>
        private async Task CheckLicenseStatus(CalroNiaLicense activeLicense, CancellationTokenSource check)
        {
            try
            {
                bool revoked = !await activeLicense.CheckStatusAsync(check.Token);
                if (revoked && !check.IsCancellationRequested && Instance == this &&
                    statusCheck == check && verifiedLicense == activeLicense)
                    EndLicensedSession("Лицензия отозвана. Доступен пробный режим.", false);
            }
            catch (Exception error)
            {
                // Failures of cancelled checks are silent. Other failures log only the exception
                // type name.
                if (!check.IsCancellationRequested)
                    Debug.LogWarning("CalroNia license status: " + error.GetType().Name);
            }
            finally
            {
                // The field is cleared only if a newer check has not already replaced it.
                if (statusCheck == check) statusCheck = null;
                check.Dispose();
            }
        }

        /// <summary>
        /// Runs once. The 5 ms fixed step gives 200 physics steps per second. The 0.1 s maximum
        /// frame time caps catch-up at 20 steps per frame. The creation order matters: World and
        /// View must exist before SetGraphics, and every subsystem must exist before the events are
        /// wired.
        /// </summary>
        private void StartSimulation()
        {
            if (Drone != null) return;
            Time.fixedDeltaTime = 0.005f;
            Time.maximumDeltaTime = 0.1f;
            Physics.gravity = new Vector3(0f, -9.80665f, 0f);
            Configuration = Presets.Drones()[0];
            // The last saved configuration is restored only with full access. A failure is logged
            // and the first preset is kept.
            if (HasFullAccess)
            {
                try
                {
                    string lastConfig = Path.Combine(AppPaths.Folder("Configurations"), "last.json");
                    if (File.Exists(lastConfig)) Configuration = AppPaths.LoadConfig(lastConfig);
                }
                catch (Exception error) { Debug.LogWarning(error.Message); }
            }

            World = new GameObject("CalroNia world").AddComponent<WorldBuilder>();
            World.Build(Environment);
            Drone = new GameObject("Multirotor aircraft").AddComponent<Multirotor>();
            Drone.Configure(Configuration, Environment);
            World.Aircraft = Drone;
            Radio = gameObject.AddComponent<RadioInput>();

            GameObject cameraObject = new GameObject("Flight camera");
            cameraObject.tag = "MainCamera";
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            View = cameraObject.AddComponent<FlightCamera>();
            View.Drone = Drone;
            View.Radio = Radio;
            World.CameraTarget = View.transform;
            Firmware = gameObject.AddComponent<FirmwareSession>();
            Firmware.Initialize(this);
            SetGraphics(FlightGraphics.Load(), false);
            Missions = new MissionDirector();
            Missions.Initialize(this);
            Video = gameObject.AddComponent<VideoCapture>();
            Video.Initialize(this);
            UI = gameObject.AddComponent<LabUI>();
            UI.Initialize(this);
            Glasses = gameObject.AddComponent<GlassesDisplay>();
            Glasses.Initialize(this);
            // Radio buttons map onto the public flight actions, so keyboard, controller and UI all
            // take the same checks.
            Radio.ArmRequested += ToggleFlight; Radio.PauseRequested += TogglePause; Radio.ResetRequested += Reset;
            Radio.CameraRequested += () => View.Cycle();
            Radio.EmergencyRequested += EmergencyCut;
            Radio.IsMenuOpen = () => MenuOpen;
            // Radio input is also blocked on the frame the license screen closed.
            Radio.IsInputBlocked = () => ActivationOpen || activationClosedFrame == Time.frameCount;
            Radio.AllowProfileWrites = () => HasFullAccess;
            Radio.MenuRequested += () => SetMenuOpen(!MenuOpen);
            Radio.GimbalRequested += View.ToggleGimbal;
            Radio.VtolRequested += ToggleVtol;
            Radio.VtolStateRequested += SetVtolCruise;
            Radio.VideoRequested += ToggleVideo;
            Radio.StereoRequested += () =>
            {
                try { Glasses.SetManualStereo(!View.StereoEnabled, View.StereoLayout); }
                catch (Exception error) { UI.Notify(error.Message); }
            };
            Radio.LostSignal += PauseForRadioLoss;
            // Under SITL the armed state is the firmware's arm request; otherwise it is the
            // aircraft's own state.
            Radio.IsArmed = () => Firmware.Active ? Firmware.ArmRequested : Drone.Armed;
            Radio.ArmStateRequested += SetRadioArm;
            // Under SITL this cycles the firmware mode index modulo FirmwareWire.ModePwm.Length,
            // so the last index wraps to 0. Missions keep Angle. Otherwise the built-in controller
            // switches between Angle and Acro in both the stored and live config, without
            // saving.
            Radio.FlightModeRequested += () =>
            {
                if (Firmware.Active)
                {
                    Firmware.SetMode((Firmware.ModeIndex + 1) % FirmwareWire.ModePwm.Length);
                    return;
                }
                if (Missions.ControlsFlight)
                {
                    UI.Notify(Loc.T("В миссии используется режим Angle."));
                    return;
                }
                ControlMode mode = Drone.Config.mode == ControlMode.Angle ? ControlMode.Acro : ControlMode.Angle;
                Configuration.mode = mode;
                Drone.Config.mode = mode;
                UI.Notify(Loc.T("Режим: ") + mode);
                UI.RefreshPanel();
            };
            Radio.LearningFinished += UI.RefreshRadioIfOpen;
            Radio.DevicesChanged += UI.RefreshInputIfOpen;
            // Physics-step hooks. The automated command is computed before each step, impacts end
            // the flight with their reason, and AfterStep runs missions and test events.
            Drone.BeforeStep += UpdateAutoCommand;
            Drone.SampleReady += () => Recorder.Sample(Drone, Firmware);
            Drone.Impact += Finish;
            Drone.SimulationStep += AfterStep;
            World.GatePassed += count =>
            {
                if (!Missions.ControlsFlight)
                    UI.Notify(Loc.T("Кольцо ") + count + " / " + World.GateCount);
            };
        }

        /// <summary>
        /// Ignored for automated tests, which do not use the radio. An armed SITL session is
        /// disarmed and flagged for manual re-arm even if the flight was already paused.
        /// </summary>
        private void PauseForRadioLoss()
        {
            if (!Drone.Running || AutomatedScenario.Length > 0) return;
            if (Firmware.Active && Firmware.ArmRequested)
            {
                sitlRearmRequired = true;
                Firmware.SetArm(false);
            }
            if (Drone.Paused) return;
            Drone.Pause(true);
            UI.Notify(Loc.T("Пауза: потеря фокуса или сигнала пульта"));
        }

        void Update()
        {
            // Nothing runs until StartSimulation has created the aircraft.
            if (Drone == null) return;
            MaintainLease();
            Missions.Update();
            // While the firmware is active, radio commands are not copied into the aircraft here.
            if (Firmware.Active) return;
            if (AutomatedScenario.Length == 0)
            {
                Drone.Command = Radio.Command;
                // An invalid command pauses a running flight instead of being flown.
                if (Drone.Running && !Drone.Paused && !Drone.Command.valid)
                {
                    Drone.Pause(true);
                    UI.Notify(Loc.T("Пауза: некорректный сигнал пульта"));
                }
            }
        }

        internal void ToggleVtol()
        {
            // VTOL switching works only on VTOL configs and never while the menu is open.
            if (!Drone.Config.IsVtol || MenuOpen) return;
            if (!Drone.ToggleVtol(out string error)) UI.Notify(error);
        }
        private void SetVtolCruise(bool cruise)
        {
            if (!Drone.Config.IsVtol || MenuOpen) return;
            if (!Drone.SetVtolCruise(cruise, out string error)) UI.Notify(error);
        }

        /// <summary>
        /// Video missions handle recording themselves. A free-flight recording needs a running,
        /// unpaused flight and switches to the gimbal view first. The file name is a UTC timestamp
        /// down to milliseconds in the Videos folder.
        /// </summary>
        internal void ToggleVideo()
        {
            if (!CanUsePaidFeature()) return;
            if (Missions.IsVideoMission) { Missions.ToggleVideo(); return; }
            if (MenuOpen || !Drone.Running || Drone.Paused) return;
            if (Video.Recording) { FinishVideo(); return; }
            if (View.View != FlightView.Gimbal) View.ToggleGimbal();
            try
            {
                string file = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".avi";
                Video.StartRecording(Path.Combine(AppPaths.Folder("Videos"), file));
            }
            catch (Exception error) { UI.Notify(Loc.T("Ошибка записи видео: ") + error.Message); }
        }

        private void FinishVideo()
        {
            if (Video == null || !Video.Recording) return;
            try
            {
                // A null path means nothing was saved, and no notice appears.
                string path = Video.Stop(true);
                if (path != null) UI.Notify(Loc.T("Видео сохранено: ") + Path.GetFileName(path));
            }
            catch (Exception error) { UI.Notify(Loc.T("Ошибка записи видео: ") + error.Message); }
        }

        /// <summary>
        /// With full access the preset goes through Configure, which validates and saves it. In
        /// demo mode the preset is only applied, without validation or saving, and only when no
        /// flight is running.
        /// </summary>
        internal void SelectPreset(int index)
        {
            if (ActivationOpen) return;
            DroneConfig[] presets = Presets.Drones();
            if (index < 0 || index >= presets.Length) return;
            if (!IsPresetAvailable(index)) { OpenActivation(); return; }
            if (HasFullAccess)
            {
                Configure(presets[index]);
                return;
            }
            if (!CanEdit) { UI.Notify(Loc.T("Завершите полёт перед изменением конфигурации.")); return; }
            demoPreset = index; Configuration = presets[index];
            ApplyMissionSetup(Configuration, Environment);
            UI.RefreshPanel();
        }

        /// <summary>
        /// With full access a clone is changed so that Configure validates and saves it. In demo
        /// mode both the stored and live configs are changed directly.
        /// </summary>
        internal void SetControlMode(ControlMode mode)
        {
            if (ActivationOpen || !CanEdit) return;
            if (HasFullAccess)
            {
                DroneConfig next = Configuration.Clone();
                next.mode = mode;
                Configure(next);
                return;
            }
            Configuration.mode = mode;
            Drone.Config.mode = mode;
            UI.RefreshPanel();
        }

        /// <summary>
        /// Rejects the change while flying, VTOL configs under SITL, and rotor counts the firmware
        /// airframe does not match. A clone is stored so the caller's object cannot change the live
        /// config later. Exceptions from validation, configuration or saving are shown as notices.
        /// </summary>
        public void Configure(DroneConfig config)
        {
            if (!CanUsePaidFeature()) return;
            if (!CanEdit)
            { UI.Notify(Loc.T("Завершите полёт перед изменением конфигурации.")); return; }
            if (Firmware.Active && config.IsVtol)
            { UI.Notify(Loc.T("Для QuadPlane выберите встроенный контроллер VTOL.")); return; }
            if (!Firmware.MatchAirframe(config.rotorCount))
            { UI.Notify(Loc.T("Отключите SITL перед сменой числа роторов.")); return; }
            try
            {
                config.Validate();
                Configuration = config.Clone();
                Drone.Configure(Configuration, Environment);
                Firmware.ResetOrigin();
                Radio.KeyboardThrottle = 0f;
                World.ResetGates();
                AppPaths.SaveConfig(Configuration, Path.Combine(AppPaths.Folder("Configurations"), "last.json"));
                UI.RefreshPanel();
            }
            catch (Exception error) { UI.Notify(error.Message); }
        }

        /// <summary>
        /// Rebuilding the world needs the camera target assigned again, and the aircraft
        /// reconfigured for the new environment.
        /// </summary>
        public void ConfigureEnvironment(EnvironmentConfig environment)
        {
            if (!CanUsePaidFeature()) return;
            if (!CanEdit) { UI.Notify(Loc.T("Завершите полёт перед изменением условий.")); return; }
            try
            {
                environment.Validate();
                Environment = environment.Clone();
                World.Build(Environment);
                World.CameraTarget = View.transform;
                Drone.Configure(Configuration, Environment);
                Firmware.ResetOrigin();
                Radio.KeyboardThrottle = 0f;
                UI.RefreshPanel();
            }
            catch (Exception error) { UI.Notify(error.Message); }
        }

        /// <summary>
        /// One arm action serves several cases. It cancels an active mission, shows the result of a
        /// mission that holds the flight, or ends a running flight. Otherwise it starts a new
        /// flight, which needs firmware outputs when SITL is active, throttle at or below 5% (0.06
        /// is refused) and a valid signal.
        /// </summary>
        public void ToggleFlight()
        {
            if (ActivationOpen) return;
            if (Missions.IsActive) { Missions.Cancel(); return; }
            if (Missions.ControlsFlight) { Missions.ShowResult(); return; }
            if (Drone.Running) { Finish(Loc.T("Завершён пилотом")); return; }
            if (Firmware.Active && !Firmware.Ready)
            { UI.Notify(Loc.T("Дождитесь выходов прошивки SITL.")); return; }
            PilotCommand signal = Radio.Command;
            if (signal.throttle > .05f)
            { UI.Notify(Loc.T("Опустите газ ниже 5%.")); return; }
            if (!signal.valid)
            { UI.Notify(Loc.T("Проверьте подключение и назначение осей пульта.")); return; }
            SetMenuOpen(false); Reset(); Drone.Command = signal;
            if (!Drone.Begin(out string error))
            { UI.Notify(error); return; }
            // Reports are written only for licensed manual flights.
            saveFlightReport = HasFullAccess;
            Recorder.Begin(Drone, "Manual", Radio, Firmware, "");
            Recorder.Current.firmwareTraceFile = Firmware.OpenTrace();
            UI.RefreshPanel();
        }

        /// <summary>
        /// Disarming skips every check. Arming needs a usable firmware stick at or below 5%
        /// throttle, a ready session, a running flight and no battery cutoff. A paused flight is
        /// accepted only if the menu or a SITL pause caused it; such a flight is resumed and the
        /// aircraft re-armed before the firmware arms.
        /// </summary>
        public void ArmFirmware(bool arm)
        {
            if (!CanUsePaidFeature()) return;
            if (arm && (!Radio.FirmwareStick.IsUsable || Radio.FirmwareStick.throttle > .05f))
            { UI.Notify(Loc.T("Для ARM SITL опустите газ ниже 5%.")); return; }
            if (arm)
            {
                if (!Firmware.Ready || !Drone.Running || Drone.BatteryCutoff)
                { UI.Notify(Loc.T("Запустите сессию SITL и дождитесь связи.")); return; }
                if (Drone.Paused && !menuPausedFlight && !sitlRearmRequired)
                { UI.Notify(Loc.T("Снимите паузу перед ARM.")); return; }
                bool resume = Drone.Paused;
                sitlRearmRequired = false;
                SetMenuOpen(false);
                if (resume) Drone.Pause(false);
                if (!Drone.Armed && !Drone.TryRearm(Radio.FirmwareStick, out string error))
                { UI.Notify(error); return; }
            }
            if (!Firmware.SetArm(arm))
            { UI.Notify(Loc.T("Запустите сессию SITL и дождитесь связи.")); }
        }
        /// <summary>
        /// Without SITL, ARM OFF cuts the motors, and during a mission it counts as an emergency
        /// that ends the flight. ARM ON starts a flight when none runs, or re-arms a running one.
        /// </summary>
        private void SetRadioArm(bool arm)
        {
            if (Firmware.Active) { ArmFirmware(arm); return; }
            if (!arm)
            {
                if (Drone.Running && Drone.Armed)
                {
                    if (Missions.IsActive) { EmergencyCut(); return; }
                    Firmware.SetArm(false);
                    Drone.EmergencyCut();
                    UI.Notify(Loc.T("ARM выключен: моторы остановлены"));
                }
                return;
            }
            if (Drone.Paused)
            { UI.Notify(Loc.T("Сначала снимите паузу, затем переключите ARM OFF → ON.")); return; }
            if (!Drone.Running)
            { ToggleFlight(); return; }
            if (!Drone.TryRearm(Radio.Command, out string error))
            { UI.Notify(error); }
        }

        public void TogglePause()
        {
            if (MenuOpen || !Drone.Running) return;
            // While a SITL re-arm is pending, only ARM can resume the flight.
            if (sitlRearmRequired)
            { UI.Notify(Loc.T("Опустите газ и повторите ARM для продолжения SITL.")); return; }
            // Pausing is always allowed; unpausing needs CanResumeFlight.
            if (!Drone.Paused || CanResumeFlight()) Drone.Pause(!Drone.Paused);
        }

        /// <summary>
        /// Mission handling matches ToggleFlight. A free flight is ended and then the speed, test,
        /// aircraft, origin, keyboard throttle and gates are reset. UI may be null here.
        /// </summary>
        public void Reset()
        {
            if (ActivationOpen) return;
            if (Missions.IsActive) { Missions.Cancel(); return; }
            if (Missions.ControlsFlight) { Missions.ShowResult(); return; }
            if (Drone.Running) Finish(Loc.T("Сброс пилотом"));
            SetFlightSpeed(1f);
            AutomatedScenario = "";
            Drone.ResetFlight(); Firmware.ResetOrigin(); Radio.KeyboardThrottle = 0f; World.ResetGates();
            UI?.RefreshPanel();
        }

        /// <summary>
        /// Every flight ends here. The mission is told first, then video and firmware trace are
        /// closed, the firmware disarmed, speed and pause flags reset and the aircraft ended.
        /// Mission flights count rings and free flights count gates. An empty path means no report
        /// was saved.
        /// </summary>
        public void Finish(string reason)
        {
            if (Drone == null) return;
            Missions.FlightEnded(reason);
            FinishVideo();
            Firmware.CloseTrace();
            Firmware.SetArm(false);
            SetFlightSpeed(1f);
            menuPausedFlight = sitlRearmRequired = false;
            AutomatedScenario = "";
            Drone.End(reason);
            try
            {
                string path = Recorder.Complete(Drone, reason,
                    Missions.ControlsFlight ? Missions.RingsPassed : World.GatesPassed,
                    saveFlightReport && HasFullAccess);
                UI.Notify(string.IsNullOrEmpty(path) ? Loc.T(reason) : Loc.T(reason) + Loc.T(". CSV и JSON сохранены."));
            }
            catch (Exception error) { UI.Notify(Loc.T("Полёт завершён. Ошибка сохранения: ") + error.Message); }
            UI.RefreshPanel();
            Missions.ShowResult();
        }

        /// <summary>
        /// The same rebuild as ConfigureEnvironment, without the paid check, validation or saving.
        /// Missions and demo preset changes use it.
        /// </summary>
        internal void ApplyMissionSetup(DroneConfig config, EnvironmentConfig environment)
        {
            World.Build(environment);
            World.CameraTarget = View.transform;
            Drone.Configure(config, environment);
            Firmware.ResetOrigin();
            Radio.KeyboardThrottle = 0f;
        }

        /// <summary>
        /// Throws instead of notifying, so the caller handles the failure. Unlike manual flights,
        /// no firmware is passed to the recorder.
        /// </summary>
        internal void BeginMissionFlight(PilotCommand signal, MissionDefinition mission)
        {
            if (ActivationOpen || !IsMissionAvailable(mission.Id))
                throw new InvalidOperationException(Loc.T(Locked));
            SetFlightSpeed(1f);
            AutomatedScenario = "";
            SetMenuOpen(false);
            Drone.Command = signal;
            if (!Drone.Begin(out string error))
                throw new InvalidOperationException(error);
            saveFlightReport = HasFullAccess;
            Recorder.Begin(Drone, mission.SourceTitle, Radio, null, mission.Id);
        }

        /// <summary>
        /// Needs the built-in controller and no running flight. Reset comes before
        /// AutomatedScenario is set because Reset clears it. Automated tests always save reports
        /// and run at 4× speed.
        /// </summary>
        public void BeginAuto(string scenario)
        {
            if (!CanUsePaidFeature()) return;
            if (Firmware.Active)
            { UI.Notify(Loc.T("Автотест CalroNia доступен в режиме встроенного контроллера.")); return; }
            if (!CanEdit)
            { UI.Notify(Loc.T("Сначала завершите текущий полёт.")); return; }
            SetMenuOpen(false); Reset(); AutomatedScenario = scenario;
            heightIntegral = 0f; failureInjected = false; Drone.Command = PilotCommand.Neutral;
            if (!Drone.Begin(out string error))
            { AutomatedScenario = ""; UI.Notify(error); return; }
            saveFlightReport = true;
            Recorder.Begin(Drone, scenario, Radio, null, "");
            SetFlightSpeed(4f);
            UI.Notify(Loc.T("Автотест ×4: ") + scenario);
            UI.RefreshPanel();
        }

        /// <summary>
        /// Holds a 3 m hover. The altitude error, vertical speed and integral give a target
        /// acceleration clamped to ±5 m/s². That sets per-rotor thrust as mass × (g + a) / rotors.
        /// For example, 1.5 kg on 4 rotors at 2 m and at rest gives a = 2 and about 4.43 N.
        /// </summary>
        private void UpdateAutoCommand()
        {
            if (AutomatedScenario.Length == 0 || Drone.Paused || !Drone.Running) return;
            float error = 3f - Drone.AltitudeAGL;
            // Integrates over the fixed step; one metre of error adds 0.005 per step.
            heightIntegral = Mathf.Clamp(heightIntegral + error * Time.fixedDeltaTime, -2f, 2f);
            float acceleration = Mathf.Clamp(error * 2f - Drone.Body.linearVelocity.y * 2.8f + heightIntegral * .3f, -5f, 5f);
            double requiredThrust = Drone.Config.MassKg * (9.80665f + acceleration) / Drone.Config.rotorCount;
            double density = Powertrain.AirDensity(Environment.elevationM, Environment.temperatureC, Drone.Body.worldCenterOfMass.y);
            // Bisection over [0, 1]: 20 halvings narrow the throttle to about one millionth, which
            // assumes thrust grows with the value.
            double low = 0, high = 1;
            for (int iteration = 0; iteration < 20; iteration++)
            {
                double duty = (low + high) * .5;
                double thrust = Powertrain.Evaluate(duty, Drone.VoltageV, density, Configuration.motor, Configuration.prop, Configuration.escCurrentA, 25d, Configuration.thrustCurve).thrustN;
                if (thrust < requiredThrust) low = duty; else high = duty;
            }
            float throttle = (float)((low + high) * .5);
            // The throttle step test adds 0.15 from 8 to 10 seconds, clamped to 1.
            if (AutomatedScenario == "Throttle step" && Drone.Elapsed >= 8 && Drone.Elapsed < 10)
                throttle = Mathf.Clamp01(throttle + .15f);
            Drone.Command = new PilotCommand { valid = true, throttle = throttle };
        }

        private void AfterStep()
        {
            Missions.Step();
            if (AutomatedScenario.Length == 0) return;
            // The motor failure test fails rotor 0 once at 12 seconds, and every test ends at 30
            // seconds of flight time.
            if (AutomatedScenario == "Motor failure" && !failureInjected && Drone.Elapsed >= 12)
            { Drone.FailRotor(0); failureInjected = true; UI.Notify(Loc.T("Автотест: отказ мотора №1")); }
            if (Drone.Elapsed >= 30) Finish(Loc.T("Автотест завершён"));
        }

        void OnDestroy()
        {
            // Restores the time scale because an open menu may have left it at 0.
            if (Instance == this)
            {
                statusCheck?.Cancel(); Instance = null;
                Time.timeScale = 1f;
            }
        }

        internal void Quit()
        {
            Application.Quit();
        }

        void OnApplicationQuit()
        {
            // A running flight is finished on quit so its video and report are closed.
            if (Drone != null && Drone.Running) Finish(Loc.T("Закрытие приложения"));
        }
    }
}

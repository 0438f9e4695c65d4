/*
 * Runs one timed mission at a time on top of the simulated drone flight. Start checks the pilot's
 * controls and saves the free-flight camera settings. It then swaps in the mission aircraft and
 * environment, builds the course and resets the per-run counters. On each physics tick, Step
 * advances the race or landing checks, and every 0.1 s of flight time it also runs the
 * observation, search or video checks; Update and CapturePhoto handle photos. Progress lives in
 * the shared stage index, hold timer, penalty total and splits list, and every ending goes through
 * SetResult, which builds the result, stamps the flight report and posts completed runs to the
 * saved or demo leaderboard.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace CalroNia
{
    public sealed class MissionDirector
    {
        /// <summary>
        /// Step runs the sampled checks at most once per 0.1 s of flight time and passes them the
        /// actual gap since the previous sample as delta.
        /// </summary>
        const float SampleInterval = 0.1f;
        /// <summary>
        /// Radius of the search zone marker drawn around the first point of a search mission; the
        /// HUD label in RefreshHud repeats the 38 m figure as fixed text.
        /// </summary>
        const float SearchRadius = 38f;
        /// <summary>
        /// PlayerPrefs key for the pilot name; the PilotName setter writes it only when the app has
        /// full access.
        /// </summary>
        const string PilotPreference = "CalroNia.MissionPilot";
        /// <summary>
        /// Reused hit buffer for Visible, so line-of-sight checks allocate nothing per sample.
        /// </summary>
        readonly RaycastHit[] rayHits = new RaycastHit[16];
        /// <summary>
        /// Cumulative mission time (elapsed plus penalties so far) at each checkpoint, kept
        /// index-aligned with splitLabels.
        /// </summary>
        readonly List<float> splits = new List<float>();
        readonly List<string> splitLabels = new List<string>();
        /// <summary>
        /// Paths of files saved during this run; SetResult copies them into the result and the
        /// flight report.
        /// </summary>
        readonly List<string> photos = new List<string>();
        readonly List<string> videos = new List<string>();
        /// <summary>
        /// Read from and written to the leaderboard file only for full-access runs; demoLeaderboard
        /// lives in memory only, and Records picks between the two by current access.
        /// </summary>
        readonly MissionLeaderboard leaderboard = new MissionLeaderboard();
        readonly MissionLeaderboard demoLeaderboard = new MissionLeaderboard();

        CalroNiaBootstrap app;
        MissionDefinition current;
        GameObject course;
        Transform movingTarget;
        /// <summary>
        /// One entry per mission point; entries can stay null (races outside Downtown, index 0 of a
        /// search, every entry of an observation mission).
        /// </summary>
        Transform[] items;
        /// <summary>
        /// Used only by search missions and indexed like items, so slot 0 (the zone centre) is
        /// never set.
        /// </summary>
        bool[] found;
        float[] searchHold;
        /// <summary>
        /// Captured at Start, so a run begun without full access never reaches the saved
        /// leaderboard even if access changes before it ends.
        /// </summary>
        bool paidAttempt;
        /// <summary>
        /// Best record for the mission at Start, used for the split and total deltas.
        /// </summary>
        MissionRecord reference;
        string runPilot;
        /// <summary>
        /// Per-run folder name for photos and clips: UTC time to the millisecond plus six hex
        /// digits of a new GUID, so two quick runs do not share a folder.
        /// </summary>
        string runStamp;
        float sampleAt;
        float lastSample;
        /// <summary>
        /// Earliest elapsed time for the next photo attempt; every attempt pushes it 0.5 s ahead,
        /// failed ones included.
        /// </summary>
        float photoAt;
        float penalty;
        /// <summary>
        /// Shared timer whose meaning depends on the mission kind: landing settle time, continuous
        /// observation time, video pre-roll, then recorded clip length.
        /// </summary>
        float hold;
        float previousHeight;
        /// <summary>
        /// Index of the current target (ring, pad, landmark or clip); in a search it counts items
        /// found instead.
        /// </summary>
        int stage;
        int misses;
        int roughLandings;
        int interruptions;
        bool airborne;
        bool harborTurnPassed;
        bool legCruised;
        bool videoArmed;
        Vector3 previousPosition;
        Vector3 targetVelocity;
        /// <summary>
        /// Free-flight camera settings saved by the first Start and restored by ReturnToFreeFlight.
        /// </summary>
        FlightView previousView;
        float previousTilt;
        float previousFov;
        Vector3 previousGimbal;
        string pilotName;

        public IReadOnlyList<MissionDefinition> Definitions => MissionDefinition.Catalog;
        public MissionDefinition Selected { get; private set; }
        public MissionStatus Status { get; private set; }
        public bool IsActive => Status == MissionStatus.Active;
        /// <summary>
        /// Stays true after the mission ends while the result is shown, until ReturnToFreeFlight
        /// clears current.
        /// </summary>
        internal bool ControlsFlight => current != null;
        public bool IsVideoMission => IsActive && current.Kind == MissionKind.Video;
        internal bool IsVideoRecording => IsVideoMission && videoArmed;
        public MissionResult Result { get; private set; }
        public MissionHud Hud { get; private set; }
        /// <summary>
        /// Board chosen by current access, filtered to the selected mission; Start takes element 0
        /// as the reference best.
        /// </summary>
        public IReadOnlyList<MissionRecord> Records => (app.HasFullAccess ? leaderboard : demoLeaderboard).Get(Selected.Id);

        public string PilotName
        {
            get => pilotName;
            set
            {
                // The name is normalized before it is stored; only full-access users have it
                // persisted.
                pilotName = MissionLeaderboard.NormalizePilot(value);
                if (app.HasFullAccess)
                {
                    PlayerPrefs.SetString(PilotPreference, pilotName);
                    PlayerPrefs.Save();
                }
            }
        }
        string LeaderboardPath => Path.Combine(AppPaths.Folder("Missions"), "leaderboard-v1.json");
        Multirotor Drone => app.Drone;
        /// <summary>
        /// Mission clock taken from the drone's elapsed time; all timers, splits and medals are
        /// measured against it.
        /// </summary>
        float Elapsed => (float)Drone.Elapsed;
        Vector3 Position => Drone.Body.position;
        /// <summary>
        /// Every progress check requires an active mission with a running, unpaused drone and no
        /// open menu.
        /// </summary>
        bool CanFly => IsActive && Drone.Running && !Drone.Paused && !app.MenuOpen;

        /// <summary>
        /// Landing pads use 0.9 m. Cargo pads use 1.65 m, widened to 2.7 m for VTOL aircraft or
        /// missions with more than one delivery mass.
        /// </summary>
        float PadRadius
        {
            get
            {
                if (current.Kind != MissionKind.Cargo) return 0.9f;
                return Drone.Config.IsVtol || current.DeliveryMasses?.Length > 1 ? 2.7f : 1.65f;
            }
        }

        /// <summary>
        /// Downtown balloons must be kept in view for 20 s; other sites need 15 s.
        /// </summary>
        float ObservationTime => current.Site == SiteKind.Downtown ? 20f : 15f;

        internal void Initialize(CalroNiaBootstrap bootstrap)
        {
            app = bootstrap;
            // Demo users get a fixed selection and a blank pilot; full access loads the saved name
            // and leaderboard.
            if (app.HasFullAccess) LoadProfile(); else EnterDemo();
        }

        internal void EnterDemo()
        {
            // Fixes the selection to the demo race; an unknown id would leave Selected unchanged.
            Select("airfield-race-v1");
            pilotName = MissionLeaderboard.NormalizePilot("");
        }

        internal void LoadProfile()
        {
            // Keeps any existing selection and falls back to the first catalog entry only when
            // none is set.
            Selected ??= Definitions[0];
            pilotName = MissionLeaderboard.NormalizePilot(PlayerPrefs.GetString(PilotPreference, ""));
            // A failed read is only logged, so the missions stay playable with whatever the board
            // already holds.
            try
            {
                leaderboard.Read(LeaderboardPath);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(Loc.T("Таблица миссий: ") + ex.Message);
            }
        }

        public void Select(string id)
        {
            // The selection is frozen while a mission runs, and an unknown id leaves it unchanged.
            if (IsActive) return;
            foreach (MissionDefinition mission in Definitions)
            {
                if (mission.Id != id) continue;
                Selected = mission;
                return;
            }
        }

        public void Retry()
        {
            if (IsActive || app.ActivationOpen) return;
            // Retries the mission last run, even if the picker has since moved to another one.
            if (current != null) Selected = current;
            Start();
        }

        public void Start()
        {
            // Checks run in order: activation dialog, mission availability, no flight in progress,
            // built-in controller, then a usable command with throttle at or below 5%.
            if (app.ActivationOpen) return;
            if (!app.IsMissionAvailable(Selected.Id)) { app.OpenActivation(); return; }
            if (Drone.Running) { app.UI.Notify(Loc.T("Сначала завершите текущий полёт.")); return; }
            if (app.Firmware.Active) { app.UI.Notify(Loc.T("Для миссий выберите встроенный контроллер.")); return; }
            PilotCommand command = app.Radio.Command;
            // With keyboard control, the held keyboard throttle replaces the command's throttle,
            // so a keyboard pilot must also start at 5% or less.
            if (app.Radio.Source == InputKind.Keyboard)
                command.throttle = app.Radio.KeyboardThrottle;
            if (!command.IsUsable || command.throttle > 0.05f)
            {
                app.UI.Notify(Loc.T("Для старта нужен сигнал управления и газ ниже 5%."));
                return;
            }
            // The view is saved only when entering from free flight; a restart from a finished
            // mission keeps the original free-flight settings instead of saving the mission's own
            // view.
            if (current == null)
            {
                previousView = app.View.View;
                previousTilt = app.View.FpvTilt;
                previousFov = app.View.FpvFov;
                previousGimbal = new Vector3(app.View.GimbalTilt, app.View.GimbalPan, app.View.GimbalFov);
            }
            // Tears down any earlier course before the new one is built.
            RemoveCourse();
            current = Selected;
            Result = null;
            // Status stays Idle during setup, so Step and the input handlers do nothing until the
            // flight has begun.
            Status = MissionStatus.Idle;
            try
            {
                paidAttempt = app.HasFullAccess;
                // The environment is cloned, so the mission flight works on its own copy of the
                // definition's environment.
                app.ApplyMissionSetup(app.CreateMissionAircraft(current), current.Environment.Clone());
                app.View.View = current.Kind switch { MissionKind.Photo => FlightView.FPV,
                    MissionKind.Video => FlightView.Gimbal, _ => FlightView.Follow };
                if (current.Kind == MissionKind.Video) app.View.SetGimbal(0f, 0f, 64f);
                app.View.FpvTilt = -8f;
                app.View.FpvFov = 78f;
                // BuildCourse needs current already set, because it reads the points, labels and
                // site.
                BuildCourse();
                runPilot = PilotName;
                runStamp = System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")
                         + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
                var records = Records;
                reference = records.Count == 0 ? null : records[0];
                // All per-run counters, timers and flags are reset here, because a retry reuses
                // this instance.
                stage = misses = roughLandings = interruptions = 0;
                hold = penalty = photoAt = lastSample = 0f;
                // The first sampled check runs 0.1 s into the flight.
                sampleAt = SampleInterval;
                airborne = harborTurnPassed = legCruised = videoArmed = false;
                splits.Clear(); splitLabels.Clear(); photos.Clear(); videos.Clear();
                // Seeds the race crossing test and the rough-touchdown test with the start pose.
                previousPosition = Position;
                previousHeight = Drone.AltitudeAGL;
                targetVelocity = Vector3.zero;
                // The flight starts before Status becomes Active, so a throw here is handled by
                // the catch below with the mission still Idle.
                app.BeginMissionFlight(command, current);
                Status = MissionStatus.Active;
                Hud = new MissionHud { Title = current.Title, Objective = current.Objective };
                RefreshHud();
                app.UI.RefreshPanel();
            }
            catch (System.Exception ex)
            {
                // Ends a flight that did start, then uses ReturnToFreeFlight to undo the course
                // and restore the saved view and setup.
                if (Drone.Running)
                    app.Finish(Loc.T("Не удалось запустить миссию"));
                ReturnToFreeFlight();
                app.UI.Notify(ex.Message);
            }
        }

        public void Cancel()
        {
            if (IsActive) Conclude(MissionStatus.Cancelled, "Миссия отменена пилотом");
        }

        public void ReturnToFreeFlight()
        {
            // Cancels first, so an active run still gets its result and its flight finished before
            // the course is removed.
            if (IsActive) Cancel();
            if (current == null) return;
            RemoveCourse();
            current = null;
            Hud = null;
            Result = null;
            Status = MissionStatus.Idle;
            app.View.View = previousView;
            app.View.FpvTilt = previousTilt;
            app.View.FpvFov = previousFov;
            app.View.SetGimbal(previousGimbal.x, previousGimbal.y, previousGimbal.z);
            // Reapplies the app's free-flight aircraft configuration and environment.
            app.ApplyMissionSetup(app.Configuration, app.Environment);
            app.UI.RefreshPanel();
        }

        /// <summary>
        /// Exposes the stage counter only during races; every other kind reports zero.
        /// </summary>
        internal int RingsPassed => current?.Kind == MissionKind.Race ? stage : 0;

        internal void FlightEnded(string reason)
        {
            // Records the failure but, unlike Conclude, does not call app.Finish itself.
            if (IsActive) SetResult(MissionStatus.Failed, reason);
        }

        // Brings the saved result panel up without restarting the mission, which Start() would do.
        internal void ShowResult()
        {
            if (Result == null) return;
            app.UI.ShowTab(7);
            app.SetMenuOpen(true);
        }

        /// <summary>
        /// Ends the mission from inside the director: records the result, then finishes the flight
        /// with the same message.
        /// </summary>
        void Conclude(MissionStatus status, string message)
        {
            SetResult(status, message);
            app.Finish(message);
        }

        void SetResult(MissionStatus status, string message)
        {
            // Any clip still being written is discarded, so an unfinished shot never becomes a
            // file.
            if (IsVideoMission) DiscardVideo();
            videoArmed = false;
            Status = status;
            // Zeroes the keyboard throttle, so the low-throttle check in the next Start can pass.
            app.Radio.KeyboardThrottle = 0f;
            Hud = null;
            float total = Elapsed + penalty;
            // Medals are awarded only for completed runs, judged on elapsed time plus penalties.
            string medal = status == MissionStatus.Completed ? current.MedalFor(total) : "Без медали";
            Result = new MissionResult
            {
                Status = status,
                Message = message,
                Medal = medal,
                ElapsedSeconds = Elapsed,
                PenaltySeconds = penalty,
                DeltaSeconds = status == MissionStatus.Completed && reference != null ? total - reference.TotalSeconds : (float?)null,
                SplitSummary = SplitText(true),
                PenaltySummary = PenaltyText(),
                Photos = System.Array.AsReadOnly(photos.ToArray()),
                Videos = System.Array.AsReadOnly(videos.ToArray())
            };
            FlightReport report = app.Recorder.Current;
            // Mission fields are written only when the recorder's current report belongs to this
            // mission.
            if (report != null && report.missionId == current.Id)
            {
                report.missionStatus = status.ToString();
                report.missionPenaltyS = penalty;
                report.missionTotalS = total;
                report.missionPenaltySummary = Result.PenaltySummary;
                report.missionMedal = Result.Medal;
                report.missionSplitsS = splits.ToArray();
                report.missionPhotos = photos.ToArray();
                report.missionVideos = videos.ToArray();
            }
            // Only completed runs reach a leaderboard.
            if (status != MissionStatus.Completed) return;
            // Demo runs, and any run not started and finished with full access, go to the
            // in-memory board only.
            if (!paidAttempt || !app.HasFullAccess) { demoLeaderboard.Add(current.Id, runPilot, total, Result.Medal, splits.ToArray()); return; }
            // The file is rewritten only when Add reports that the board changed.
            if (!leaderboard.Add(current.Id, runPilot, total, Result.Medal, splits.ToArray())) return;
            // If the write fails, the record stays in memory and the result message says so.
            try { leaderboard.Write(LeaderboardPath); }
            catch (System.Exception ex)
            {
                Debug.LogWarning(Loc.T("Таблица миссий: ") + ex.Message);
                Result.Message += Loc.T(". Рекорд сохранён только до выхода из программы");
            }
        }

        internal void Update()
        {
            if (CanFly && Keyboard.current?.iKey.wasPressedThisFrame == true) CapturePhoto();
            if (IsActive && current.Kind == MissionKind.Photo)
                Hud.CanCapture = CanFly && (app.View.View == FlightView.FPV || app.View.View == FlightView.Gimbal);
        }

        internal void Step()
        {
            if (!CanFly) return;
            // A battery cutoff or disarm fails the mission, using the drone's last event as the
            // message.
            if (Drone.BatteryCutoff || !Drone.Armed) { Conclude(MissionStatus.Failed, Drone.LastEvent); return; }
            // Latches once the drone has been 2 m above ground.
            airborne |= Drone.AltitudeAGL >= 2f;
            // Race and landing checks run every tick so a ring crossing or a short settle is not
            // missed; IsActive is checked again because either can end the mission.
            if (current.Kind == MissionKind.Race) AdvanceRace();
            if (!IsActive) return;
            if (current.Kind == MissionKind.Cargo || current.Kind == MissionKind.Landing) AdvanceLanding();
            if (!IsActive) return;
            if (Elapsed < sampleAt) return;
            // Delta is the real gap since the last sample, slightly above 0.1 s when ticks do not
            // land exactly on the interval.
            float delta = Elapsed - lastSample;
            lastSample = Elapsed;
            sampleAt = Elapsed + SampleInterval;
            if (current.Kind == MissionKind.Observe) AdvanceObservation(delta);
            if (current.Kind == MissionKind.Search) AdvanceSearch(delta);
            if (current.Kind == MissionKind.Video) AdvanceVideo(delta);
            if (IsActive) RefreshHud();
        }

        void BuildCourse()
        {
            // Tells the world whether the mission, rather than the world, handles gate passing.
            app.World.MissionHandlesGates = current.Kind == MissionKind.Race;
            // Every course object is parented under this group, so RemoveCourse destroys them all
            // at once.
            course = MissionGeometry.Group(current.SourceTitle, Vector3.zero, app.World.transform);
            items = new Transform[current.Points.Length];
            found = new bool[items.Length];
            searchHold = new float[items.Length];
            movingTarget = null;
            switch (current.Kind)
            {
                case MissionKind.Photo:
                case MissionKind.Video:
                    for (int i = 0; i < items.Length; ++i)
                        items[i] = MissionGeometry.Landmark(Label(i), GroundPoint(i), course.transform, current.Site == SiteKind.Harbor, i > 0);
                    break;
                case MissionKind.Cargo:
                case MissionKind.Landing:
                    for (int i = 0; i < items.Length; ++i) CreatePad(i);
                    break;
                case MissionKind.Observe:
                    // The balloon starts at point 0; point 1 is only the far end of its sweep.
                    movingTarget = MissionGeometry.Balloon(Label(0), GroundPoint(0), course.transform);
                    break;
                case MissionKind.Search:
                    // Point 0 is the zone centre, and beacon i shows label i-1, so items[0] stays
                    // null and only indexes 1 and up are searched.
                    MissionGeometry.Marker("Зона поиска", GroundPoint(0), SearchRadius, course.transform, true);
                    for (int i = 1; i < items.Length; ++i)
                        items[i] = MissionGeometry.Beacon(Label(i - 1), GroundPoint(i), course.transform, i - 1);
                    break;
                case MissionKind.Race:
                    // Only Downtown builds its own rings; elsewhere items stay null and
                    // AdvanceRace reports passes to the world through RegisterGate.
                    if (current.Site == SiteKind.Downtown)
                        for (int i = 0; i < items.Length; ++i) items[i] = CreateRaceRing(i);
                    break;
            }
        }

        /// <summary>
        /// Draws a 40-segment circle of radius 2.8 m in the group's local XY plane, rotated so that
        /// local z points along the flight direction. The first ring starts cyan and the others
        /// orange; AdvanceRace turns the next ring cyan.
        /// </summary>
        Transform CreateRaceRing(int index)
        {
            Vector3 point = current.Points[index];
            var group = MissionGeometry.Group("Кольцо " + (index + 1), point, course.transform);
            group.transform.rotation = Quaternion.LookRotation(RingNormal(index));
            var line = group.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 40;
            line.startWidth = line.endWidth = 0.2f;
            line.sharedMaterial = WorldBuilder.Material(index == 0 ? Color.cyan : new Color(1f, 0.52f, 0.035f));
            line.shadowCastingMode = ShadowCastingMode.Off;
            for (int i = 0; i < line.positionCount; ++i)
            {
                // Evenly spaced angles: with 40 points, each step is 9 degrees.
                float angle = 2f * Mathf.PI * i / line.positionCount;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 2.8f);
            }
            return group.transform;
        }

        /// <summary>
        /// Only the first pad starts visible; AdvanceLanding hides each finished pad and shows the
        /// next one.
        /// </summary>
        void CreatePad(int index)
        {
            Vector3 point = GroundPoint(index);
            var pad = MissionGeometry.Group(Label(index), point, course.transform);
            MissionGeometry.Marker(Label(index), point, PadRadius, pad.transform, false);
            items[index] = pad.transform;
            pad.SetActive(index == 0);
        }

        /// <summary>
        /// Point heights are treated as heights above the ground at that spot; a point 5 m up over
        /// ground at 12 m ends up at y = 17.
        /// </summary>
        Vector3 GroundPoint(int index)
        {
            Vector3 point = current.Points[index];
            point.y += app.World.GroundHeight(point);
            return point;
        }

        string Label(int index) => current.Labels[index];
        void RemoveCourse()
        {
            app.World.MissionHandlesGates = false;
            if (course == null) return;
            // The course is deactivated at once because Object.Destroy only removes it at the end
            // of the frame.
            course.SetActive(false);
            Object.Destroy(course);
            course = null;
        }

        /// <summary>
        /// Outside Downtown every ring faces world forward. In Downtown a ring faces the horizontal
        /// direction from the previous point (the origin for the first ring); from (0, y, 0) to
        /// (30, y, 40) it is (0.6, 0, 0.8).
        /// </summary>
        Vector3 RingNormal(int index)
        {
            if (current.Site != SiteKind.Downtown) return Vector3.forward;
            Vector3 from = index == 0 ? Vector3.zero : current.Points[index - 1];
            Vector3 to = current.Points[index] - from;
            to.y = 0f;
            return to.normalized;
        }

        /// <summary>
        /// Moves last tick's and this tick's positions into the current ring's frame and asks
        /// RingOffset whether that segment crossed the ring plane. A null offset means no crossing
        /// this tick, and a value is compared against the ring radius.
        /// </summary>
        void AdvanceRace()
        {
            Vector3 opening = current.Points[stage];
            Quaternion spin = Quaternion.Inverse(Quaternion.LookRotation(RingNormal(stage)));
            float? offset = MissionRules.RingOffset(spin * (previousPosition - opening),
                                        spin * (Position - opening), Vector3.zero);
            // Updated on every tick, including ticks with no crossing, so each test covers only
            // the latest motion.
            previousPosition = Position;
            if (offset == null) return;
            float radius = current.Site == SiteKind.Downtown ? 2.8f : 2.5f;
            // Aircraft reach is half the frame diameter plus the prop radius (0.0127 m per inch of
            // diameter). A 0.25 m frame with 5-inch props gives 0.1885 m, so in Downtown the
            // crossing offset must be at most 2.6115 m.
            float size = Drone.Config.frameDiameterM * 0.5f + (float)Drone.Config.prop.diameterInch * 0.0127f;
            if (offset.Value + size > radius)
            {
                // A crossing up to 18 m from the centre is a miss costing 3 s, and the stage stays
                // so the ring must be flown again; farther crossings are ignored.
                if (offset.Value <= 18f)
                {
                    misses++;
                    penalty += 3f;
                    app.UI.Notify(Loc.T("Промах у кольца: +3 с. Вернитесь на сторону входа."));
                }
                return;
            }
            if (items[stage] != null) items[stage].gameObject.SetActive(false);
            // Non-Downtown rings are world gates and are reported by index.
            if (current.Site != SiteKind.Downtown) app.World.RegisterGate(stage);
            // Stage is increased before the label is built, so the first ring is reported as ring
            // 1.
            Split("Кольцо " + ++stage);
            if (stage == items.Length) { Conclude(MissionStatus.Completed, "Трасса пройдена"); return; }
            // Highlights the next Downtown ring in the same cyan used for the first.
            if (items[stage] != null)
                items[stage].GetComponent<LineRenderer>().sharedMaterial = WorldBuilder.Material(Color.cyan);
            RefreshHud();
        }

        /// <summary>
        /// Runs every physics tick. A leg counts only after the drone has been 2 m up since the
        /// last leg; VTOL aircraft must also have flown in cruise and be back in hover.
        /// </summary>
        void AdvanceLanding()
        {
            float agl = Drone.AltitudeAGL;
            airborne |= agl >= 2f;
            legCruised |= Drone.VtolMode == VtolMode.Cruise;
            if (!airborne || Drone.Config.IsVtol && (!legCruised || Drone.VtolMode != VtolMode.Hover)) return;
            Vector3 offset = Position - items[stage].position;
            float horizontal = new Vector2(offset.x, offset.z).magnitude;
            float tilt = Vector3.Angle(Drone.Body.rotation * Vector3.up, Vector3.up);
            Vector3 velocity = Drone.Body.linearVelocity;
            // A touchdown is counted once, when height drops from above 0.2 m to 0.2 m or lower
            // within PadRadius plus 1 m, and it is rough if speed exceeds 0.9 m/s or tilt exceeds
            // 20 degrees.
            if (previousHeight > 0.2f && agl <= 0.2f && horizontal <= PadRadius + 1f
                && (velocity.magnitude > 0.9f || tilt > 20f)) { roughLandings++; penalty += 4f; app.UI.Notify(Loc.T("Резкое касание у площадки: +4 с")); }
            previousHeight = agl;
            // The hold grows by fixedDeltaTime only while SafeLanding accepts the pose and resets
            // on any failure, so the drone must stay settled 0.85 s in a row.
            if (!MissionRules.SafeLanding(horizontal, PadRadius, agl, velocity, tilt, Drone.Command.throttle))
                hold = 0f;
            else if ((hold += Time.fixedDeltaTime) >= 0.85f)
            {
                Split(current.Labels[stage]);
                if (++stage == items.Length) { Conclude(MissionStatus.Completed, current.Kind == MissionKind.Cargo ? "Груз доставлен, дрон вернулся" : "Посадка выполнена"); return; }
                // The unloaded mass is the next entry of DeliveryMasses, or the whole configured
                // payload when there is no list. With a 3 kg config and a first delivery of 1.2
                // kg, the mission payload becomes 1.8 kg, never below zero.
                float delivered = current.DeliveryMasses == null ? Drone.Config.payloadKg : current.DeliveryMasses[stage - 1];
                Drone.SetMissionPayload(Mathf.Max(0f, Drone.Config.payloadKg - delivered));
                items[stage - 1].gameObject.SetActive(false);
                items[stage].gameObject.SetActive(true);
                // Per-leg flags are cleared, so the next pad again needs a climb above 2 m, a VTOL
                // cruise and the harbor turn.
                hold = 0f; airborne = harborTurnPassed = legCruised = false;
                app.UI.Notify(Loc.F($"Выгружено {delivered:0.##} кг. Следующая площадка отмечена."));
                RefreshHud();
            }
        }

        /// <summary>
        /// Balloon position comes from elapsed time, eased by a cosine between the two points and
        /// slowing at each end. A 52 m gap gives 20 s legs, so at 10 s the wave is π/2 and the
        /// balloon is halfway.
        /// </summary>
        void AdvanceObservation(float delta)
        {
            Vector3 a = GroundPoint(0), b = GroundPoint(1);
            // Sweep between the two points at a constant 2.6 m/s.
            float legSeconds = Vector3.Distance(a, b) / 2.6f;
            float wave = Elapsed * Mathf.PI / legSeconds;
            Vector3 balloon = Vector3.LerpUnclamped(a, b, 0.5f - 0.5f * Mathf.Cos(wave));
            // Adds a vertical bob of up to 0.75 m.
            balloon.y += Mathf.Sin(Elapsed * 0.55f) * 0.75f;
            // Velocity from the last sampled move, shown on the HUD.
            targetVelocity = (balloon - movingTarget.position) / delta;
            movingTarget.position = balloon;
            Vector3 toward = balloon - Position;
            float range = toward.magnitude;
            Vector3 noseDirection = Drone.Body.rotation * Vector3.forward;
            // The camera is the body rotation tilted by the FPV tilt, so the target is tested in
            // camera space.
            Quaternion camera = Drone.Body.rotation * Quaternion.Euler(-app.View.FpvTilt, 0f, 0f);
            // Tracking counts only when airborne at least 1 m up, 12 to 65 m from the balloon,
            // within 88% of the 16:9 frame, and with a clear line from a point 0.6 frame diameters
            // ahead of the nose.
            bool watched = airborne && Drone.AltitudeAGL >= 1f && range >= 12f && range <= 65f
                && InFrame(Quaternion.Inverse(camera) * toward, app.View.FpvFov, 16f / 9f, 0.88f)
                && Visible(Position + noseDirection * Drone.Config.frameDiameterM * 0.6f, balloon);
            if (watched)
            {
                hold += delta;
                if (hold >= ObservationTime)
                {
                    Split("Непрерывное сопровождение");
                    Conclude(MissionStatus.Completed, "Наблюдение завершено");
                }
                return;
            }
            // Losing the balloon after at least 2 s of tracking costs 3 s; shorter lapses just
            // restart the timer.
            if (hold >= 2f)
            {
                interruptions++;
                penalty += 3f;
                app.UI.Notify(Loc.T("Сопровождение прервано: +3 с"));
            }
            hold = 0f;
        }

        void AdvanceSearch(float delta)
        {
            // Landing or dropping below 0.8 m clears every partial sighting.
            if (!airborne || Drone.AltitudeAGL < 0.8f)
            {
                System.Array.Clear(searchHold, 0, searchHold.Length);
                return;
            }
            for (int i = 1; i < items.Length; ++i)
            {
                if (found[i]) continue;
                // An item is found after 0.6 s of consecutive sampled sightings within 7 m with
                // line of sight; several items can be found in the same sample.
                bool seen = Vector3.Distance(Position, items[i].position) <= 7f && Visible(Position, items[i].position);
                searchHold[i] = seen ? searchHold[i] + delta : 0f;
                if (searchHold[i] < 0.6f) continue;
                found[i] = true;
                MissionGeometry.MarkFound(items[i]);
                Split("Предмет " + ++stage);
                // Beacons start at index 1, so the last one found gives stage = items.Length - 1.
                if (stage == items.Length - 1) { Conclude(MissionStatus.Completed, "Все предметы найдены"); return; }
                app.UI.Notify(Loc.T(Label(i - 1)) + Loc.T(" найден"));
            }
        }

        /// <summary>
        /// Casts from `from` to `to` against all layers, ignoring triggers. Hits on the drone's own
        /// hierarchy are skipped, and so are hits on the target's hierarchy when a target is given;
        /// any other hit blocks. Points less than 1 mm apart count as visible.
        /// </summary>
        bool Visible(Vector3 from, Vector3 to, Transform target = null)
        {
            Vector3 span = to - from;
            float distance = span.magnitude;
            if (distance <= 0.001f) return true;
            int hits = Physics.RaycastNonAlloc(from, span / distance, rayHits, distance, ~0,
                                               QueryTriggerInteraction.Ignore);
            if (hits == rayHits.Length) return false;       // occluders filled the buffer: fail closed
            for (int i = 0; i < hits; ++i)
            {
                Transform hit = rayHits[i].collider.transform;
                if (hit.IsChildOf(Drone.transform)) continue;
                if (target == null || !hit.IsChildOf(target)) return false;
            }
            return true;
        }

        public void CapturePhoto()
        {
            // The 0.5 s throttle is set before any checks, so a rejected shot also delays the next
            // try.
            if (!CanFly || current.Kind != MissionKind.Photo || Elapsed < photoAt) return;
            photoAt = Elapsed + 0.5f;
            if (app.View.View != FlightView.FPV && app.View.View != FlightView.Gimbal)
            { app.UI.Notify(Loc.T("Для снимка включите FPV или подвес.")); return; }
            Camera lens = app.View.GetComponent<Camera>();
            Vector3 target = items[stage].position;
            // Stereo views use the per-eye aspect for both the framing test and the saved image.
            float aspect = app.View.StereoEnabled ? app.View.EyeAspect : lens.aspect;
            float distance = Vector3.Distance(lens.transform.position, target);
            Vector3 local = lens.transform.InverseTransformPoint(target);
            // A photo needs the drone at least 1 m up, 8 to 42 m from the landmark, inside the
            // central 54% of the frame, and with a clear line of sight.
            bool pictured = airborne && Drone.AltitudeAGL >= 1f
                         && distance >= 8f && distance <= 42f
                         && InFrame(local, lens.fieldOfView, aspect, 0.54f);
            if (!pictured || !Visible(lens.transform.position, target, items[stage]))
            { app.UI.Notify(Loc.T("Подлетите на 8–42 м и поместите ориентир в центр видимого кадра.")); return; }
            try
            {
                // Photos go to Missions/Photos/<mission>/<run stamp>/<n>.png, numbered from 1; if
                // saving fails the stage does not advance.
                string directory = Path.Combine(AppPaths.Folder("Missions"), "Photos", current.Id, runStamp);
                Directory.CreateDirectory(directory);
                string picture = Path.Combine(directory, (stage + 1) + ".png");
                RenderPhoto(lens, picture, aspect);
                photos.Add(picture);
            }
            catch (System.Exception ex) { app.UI.Notify(Loc.T("Не удалось сохранить снимок: ") + ex.Message); return; }
            Split(Label(stage));
            if (++stage == items.Length) { Conclude(MissionStatus.Completed, "Все снимки сохранены"); return; }
            app.UI.Notify(Loc.T("Снимок сохранён"));
            RefreshHud();
        }

        /// <summary>
        /// Stopping discards the partial clip and resets the timer; arming switches to the gimbal
        /// view if needed.
        /// </summary>
        internal void ToggleVideo()
        {
            if (!IsVideoMission || !CanFly) return;
            if (videoArmed) { DiscardVideo(); videoArmed = false; hold = 0f; RefreshHud(); return; }
            if (app.View.View != FlightView.Gimbal) app.View.ToggleGimbal();
            videoArmed = true;
            RefreshHud();
        }

        internal void VideoFailed()
        {
            if (!IsVideoMission) return;
            videoArmed = false;
            hold = 0f;
            RefreshHud();
        }

        /// <summary>
        /// A clip needs the gimbal view, 10 to 65 m range, the landmark inside 72% of a frame
        /// capped at 16:9, and line of sight. Framing must hold 0.25 s before recording starts;
        /// then hold counts clip seconds and also waits for ClipSeconds × FrameRate frames, so an 8
        /// s clip at 30 fps needs 240 frames.
        /// </summary>
        void AdvanceVideo(float delta)
        {
            if (!videoArmed) return;
            Camera lens = app.View.GetComponent<Camera>();
            Vector3 target = items[stage].position;
            float distance = Vector3.Distance(lens.transform.position, target);
            float aspect = Mathf.Min(16f / 9f, app.View.StereoEnabled ? app.View.EyeAspect : lens.aspect);
            bool framed = airborne && Drone.AltitudeAGL >= 1f && app.View.View == FlightView.Gimbal
                && distance >= 10f && distance <= 65f
                && InFrame(lens.transform.InverseTransformPoint(target), lens.fieldOfView, aspect, 0.72f)
                && Visible(lens.transform.position, target, items[stage]);
            if (!framed)
            {
                // Losing the shot after 2 s of recording costs 3 s, and the partial clip is always
                // discarded.
                if (hold >= 2f) { interruptions++; penalty += 3f; }
                DiscardVideo(); hold = 0f; return;
            }
            try
            {
                if (!app.Video.Recording)
                {
                    hold += delta;
                    if (hold < 0.25f) return;   // skip transient blur during the move to this shot
                    // The hold is reset, so from here on it measures only recorded time.
                    hold = 0f;
                    string path = Path.Combine(AppPaths.Folder("Missions"), "Videos", current.Id, runStamp, (stage + 1) + ".avi");
                    app.Video.StartRecording(path);
                    return;
                }
                hold = Mathf.Min(current.ClipSeconds, hold + delta);
                if (hold < current.ClipSeconds || app.Video.Frames < current.ClipSeconds * app.Video.FrameRate) return;
                string clip = app.Video.Stop(true);
                // A null clip is turned into an exception, so the catch below discards it and
                // disarms recording.
                if (clip == null)
                    throw new IOException(Loc.T("Видеофайл пуст."));
                videos.Add(clip);
                Split(Label(stage));
                hold = 0f;
                if (++stage == items.Length) Conclude(MissionStatus.Completed, "Видеосъёмка завершена");
                else app.UI.Notify(Loc.T("Ролик сохранён. Наведите подвес на следующий ориентир."));
            }
            catch (System.Exception ex)
            {
                DiscardVideo();
                VideoFailed();
                app.UI.Notify(Loc.T("Ошибка записи видео: ") + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when nothing is recording, and a failed stop is reported instead of thrown.
        /// </summary>
        void DiscardVideo()
        {
            if (app.Video == null || !app.Video.Recording)
                return;
            try { app.Video.Stop(save: false); } catch (System.Exception ex) { app.UI.Notify(Loc.T("Ошибка записи видео: ") + ex.Message); }
        }

        /// <summary>
        /// The point is in camera space with z forward. The allowed half-height at depth z is
        /// z·tan(fov/2)·centerFraction, and the half-width is that times aspect. At fov 60, z 20
        /// and fraction 0.54, that gives about 6.24 m vertically and 11.08 m horizontally at 16:9.
        /// </summary>
        static bool InFrame(Vector3 point, float fov, float aspect, float centerFraction)
        {
            if (point.z <= 0f) return false;
            float size = point.z * Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f) * centerFraction;
            return Mathf.Abs(point.x) <= size * aspect && Mathf.Abs(point.y) <= size;
        }

        /// <summary>
        /// Renders through a hidden copy of the source camera into a temporary texture 540 px high,
        /// with width 540 × aspect clamped to 350–1250 (960 px at 16:9). It throws when there is no
        /// graphics device.
        /// </summary>
        static void RenderPhoto(Camera source, string path, float aspect)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                throw new System.InvalidOperationException(Loc.T("Для снимка нужен видеовыход."));
            int width = Mathf.Clamp(Mathf.RoundToInt(540f * aspect), 350, 1250);
            RenderTexture target = RenderTexture.GetTemporary(width, 540, 24, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            GameObject shutter = null;
            Texture2D image = null;
            try
            {
                shutter = new GameObject("Mission photo camera");
                Camera snapshot = shutter.AddComponent<Camera>();
                snapshot.CopyFrom(source);
                snapshot.enabled = false;                  // render only when requested
                snapshot.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                snapshot.targetTexture = target;
                snapshot.rect = new Rect(0f, 0f, 1f, 1f);
                snapshot.aspect = aspect;
                snapshot.ResetProjectionMatrix();
                snapshot.Render();
                RenderTexture.active = target;
                image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
                // PNG is losslessly compressed.
                File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally
            {
                // Cleanup runs even when rendering or writing throws, restoring the active render
                // texture and releasing the temporary one.
                RenderTexture.active = previous;
                if (shutter != null) Object.Destroy(shutter);
                if (image != null) Object.Destroy(image);
                RenderTexture.ReleaseTemporary(target);
            }
        }

        void Split(string label)
        {
            // Splits include penalties collected so far, so they compare directly with the totals
            // on the leaderboard.
            splits.Add(Elapsed + penalty);
            splitLabels.Add(label);
        }

        /// <summary>
        /// Builds one line per split, either all of them or only the last two. Each line shows the
        /// segment since the previous split, the cumulative time and, when the reference has a
        /// split at that index, the signed difference such as +1.3.
        /// </summary>
        string SplitText(bool all)
        {
            if (splits.Count == 0) return "";
            int first = all ? 0 : Mathf.Max(0, splits.Count - 2);
            List<string> lines = new List<string>();
            for (int i = first; i < splits.Count; ++i)
            {
                float segment = splits[i] - (i == 0 ? 0f : splits[i - 1]);
                float[] best = reference?.Splits;
                string delta = best != null && i < best.Length ? Loc.F($" · Δ {splits[i] - best[i]:+0.0;-0.0;0.0} с") : "";
                // Search and race splits are renumbered from 1; other kinds use their stored
                // labels, translated now, so a language change also updates old splits.
                string label = current.Kind == MissionKind.Search ? Loc.T("Предмет ") + (i + 1)
                    : current.Kind == MissionKind.Race ? Loc.T("Кольцо ") + (i + 1) : Loc.T(splitLabels[i]);
                lines.Add(Loc.F($"{label} · {segment:0.0} с / {splits[i]:0.0} с{delta}"));
            }
            return string.Join("\n", lines);
        }

        string PenaltyText()
        {
            // Returns an empty string when the run has no penalties.
            List<string> parts = new List<string>();
            if (misses > 0) parts.Add(Loc.F($"Промахи {misses} × 3 с"));
            if (roughLandings > 0) parts.Add(Loc.F($"Резкие касания {roughLandings} × 4 с"));
            if (interruptions > 0) parts.Add(Loc.F($"Потеря сопровождения {interruptions} × 3 с"));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Rebuilds the localized texts of the result and the live HUD after a language change.
        /// </summary>
        internal void RefreshLanguage()
        {
            if (Result != null)
            {
                Result.SplitSummary = SplitText(true);
                Result.PenaltySummary = PenaltyText();
            }
            if (Hud == null) return;
            Hud.Title = current.Title;
            Hud.Objective = current.Objective;
            RefreshHud();
        }

        void RefreshHud()
        {
            Vector3 target;
            switch (current.Kind)
            {
                case MissionKind.Search:
                    // Search points the HUD at the zone centre rather than at any single item.
                    target = GroundPoint(0);
                    Hud.TargetLabel = Loc.T("Центр зоны поиска · радиус 38 м");
                    Hud.Progress = Loc.F($"Найдено {stage} / {items.Length - 1}");
                    break;
                case MissionKind.Video:
                    target = items[stage].position;
                    Hud.TargetLabel = Loc.T(Label(stage));
                    Hud.Progress = !videoArmed ? Loc.T("Начните запись [V]")
                        : !app.Video.Recording ? Loc.T("Наведите подвес на ориентир")
                        : Loc.F($"REC · ролик {stage + 1}/{items.Length} · {hold:0.0}/{current.ClipSeconds:0} с");
                    break;
                case MissionKind.Observe:
                    target = movingTarget.position;
                    Hud.TargetLabel = Loc.T(Label(0));
                    Hud.Progress = Loc.F($"Непрерывная видимость: {hold:0.0} / {ObservationTime:0} с");
                    break;
                case MissionKind.Race:
                    // Race targets use the raw point, the same one AdvanceRace tests crossings
                    // against.
                    target = current.Points[stage];
                    Hud.TargetLabel = Loc.T("Кольцо ") + (stage + 1);
                    Hud.Progress = Loc.F($"Пройдено {stage} / {items.Length}");
                    break;
                default:
                    target = items[stage].position;
                    Hud.TargetLabel = Loc.T(Label(stage));
                    Hud.Progress = current.Kind == MissionKind.Photo ? Loc.F($"Снимки {stage} / {items.Length}")
                        : Drone.Config.IsVtol && !legCruised
                        ? Loc.T("Выполните переход в крейсерский режим [T]")
                        : Drone.Config.IsVtol && Drone.VtolMode != VtolMode.Hover ? Loc.T("Перед посадкой вернитесь в режим висения [T]")
                        : Loc.F($"Посадка: {hold:0.0} / 0.9 с");
                    break;
            }
            // On harbor cargo legs, the HUD points at a crossroad 5 m above ground at z = 60 until
            // the turn is passed: near z = 60 (±6 m) on the first leg, near x = 0 (±6 m) on later
            // ones.
            if (current.Kind == MissionKind.Cargo && current.Site == SiteKind.Harbor && !harborTurnPassed)
            {
                Vector3 turn = new Vector3(0f, 0f, 60f);
                turn.y = app.World.GroundHeight(turn) + 5f;
                bool turned = stage == 0 ? Mathf.Abs(Position.z - 60f) <= 6f : Mathf.Abs(Position.x) <= 6f;
                harborTurnPassed |= turned;
                if (!harborTurnPassed)
                {
                    target = turn;
                    Hud.TargetLabel = stage == 0 ? Loc.T("Перекрёсток 60 м · затем налево к складу")
                        : Loc.T("Перекрёсток · затем направо к старту");
                }
            }
            Vector3 vector = target - Position;
            Hud.Target = target;
            Hud.DistanceMeters = vector.magnitude;
            // Target height is given above its own ground, and relative height above the drone.
            Hud.AltitudeMeters = Mathf.Max(0f, target.y - app.World.GroundHeight(target));
            Hud.RelativeAltitudeMeters = vector.y;
            // Signed bearing from the current heading, in the range −180 to 180; a target due east
            // (+x) while facing north (+z) gives 90.
            Hud.DirectionDegrees = Mathf.DeltaAngle(Drone.Body.rotation.eulerAngles.y,
                Mathf.Atan2(vector.x, vector.z) * Mathf.Rad2Deg);
            Hud.ElapsedSeconds = Elapsed;
            Hud.PenaltySeconds = penalty;
            Hud.PenaltySummary = PenaltyText();
            Hud.TargetVelocityMetersPerSecond = targetVelocity;
            Hud.SplitSummary = SplitText(false);

            float[] best = reference?.Splits;
            int last = splits.Count - 1;
            // Compares the latest split with the reference split at the same index, and stays null
            // when either one is missing.
            Hud.DeltaSeconds = best != null && last >= 0 && last < best.Length
                ? splits[last] - best[last] : (float?)null;
        }

    }
}

/*
 * Turns a USB radio controller or the keyboard into a per-frame PilotCommand and into
 * edge-triggered switch commands. Device add and remove notifications only set checkDevices, and
 * the next Update reconciles and attaches a device. Attaching resets all signal state and loads a
 * profile file named by a hash of the device key. Received timestamps each state report from the
 * attached device, so Update can treat a silent device as stale. Calibration and learning sample
 * raw axes during Update and save the profile; InvalidateActions makes every bound switch return
 * to OFF before it can fire again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.HID;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace CalroNia
{
    /// Читает USB-пульт или клавиатуру и формирует команды пилота.
    [DefaultExecutionOrder(-1000)]
    public sealed class RadioInput : MonoBehaviour
    {
        /// <summary>
        /// Snapshot serialized by ExportDiagnostics through JsonUtility; the profile field holds
        /// the live Profile object.
        /// </summary>
        [Serializable]
        sealed class RadioDiagnostics
        {
            public string utc;
            public string unity;
            public string device;
            public string layout;
            public string description;
            public string[] axes;
            public string[] actionControls;
            public float[] raw;
            public float[] channels;
            public RadioProfile profile;
            public long reports;
            public double reportHz;
        }

        /// <summary>
        /// PlayerPrefs key holding the InputKind as an int; Start reads the stored value 1 as
        /// UsbRadio and any other value as Keyboard.
        /// </summary>
        const string InputPreference = "CalroNia.InputSource";
        InputKind source;
        /// <summary>
        /// keyboardSelected records an explicit keyboard choice, which stops ReconcileDevices from
        /// switching to the radio. checkDevices defers device work to the next Update. awaitReport
        /// keeps Command invalid until the first state report arrives. hadValidSignal is the
        /// previous frame's ready flag and is used to detect a drop.
        /// </summary>
        bool keyboardSelected, checkDevices, wasConnected, awaitReport, hadValidSignal;
        public List<AxisControl> Axes { get; private set; } = new List<AxisControl>();
        public RadioProfile Profile { get; private set; } = new RadioProfile();
        public string Status { get; private set; } = "";
        public string LearningStatus { get; private set; } = "";
        public bool RequireArmOff { get; private set; } = true;
        public bool PersistProfiles = true;
        /// <summary>
        /// All hooks are optional and are invoked with ?.Invoke, so an unset hook is skipped.
        /// </summary>
        public Action LostSignal, ArmRequested, PauseRequested, ResetRequested, CameraRequested,
                      EmergencyRequested, FlightModeRequested, MenuRequested, StereoRequested,
                      GimbalRequested, VideoRequested, VtolRequested;
        /// <summary>
        /// A null delegate counts as permission; see CanSaveProfiles.
        /// </summary>
        internal Func<bool> AllowProfileWrites;
        public Action<bool> VtolStateRequested;
        /// Сообщает, открыто ли меню: тогда полётные действия не выполняются.
        public Func<bool> IsMenuOpen;
        /// <summary>
        /// When this returns true, Update returns early after clearing VTOL readiness.
        /// </summary>
        internal Func<bool> IsInputBlocked;
        public Action<bool> ArmStateRequested;
        public Action LearningFinished, DevicesChanged;
        /// <summary>
        /// Consulted only in toggle arm mode to choose the next state; a null hook counts as
        /// disarmed.
        /// </summary>
        public Func<bool> IsArmed;

        /// Команда пилота без зоны нечувствительности и экспоненты.
        public PilotCommand FirmwareStick
        {
            // Recomputes the four axes from RawValues with the profile calibration but without the
            // deadzone and expo arguments. The last flag marks index 3, throttle. Keyboard input
            // and unusable commands are returned unchanged.
            get
            {
                float Axis(int index)
                {
                    var c = Profile.Channels[index];
                    return (float)Powertrain.NormalizeAxis(
                        RawValues[index], c.minimum, c.center, c.maximum, c.invert, index == 3, 0, 0);
                }
                var values = Command;
                if (Source != InputKind.UsbRadio || !values.IsUsable) return values;
                return new PilotCommand
                {
                    valid = true, roll = Axis(0), pitch = Axis(1),
                    yaw = Axis(2), throttle = Axis(3)
                };
            }
        }
        public PilotCommand Command { get; private set; }
        public float KeyboardThrottle { get; set; }
        public InputDevice Device { get; private set; }
        public bool Calibrating { get; private set; }
        /// <summary>
        /// Both indices are reset to -1 by CancelLearning, and at most one of them is set at a
        /// time.
        /// </summary>
        public bool Learning => learningChannel >= 0 || learningAction >= 0;
        public float[] ChannelValues { get; private set; } = new float[4];
        public float[] RawValues { get; private set; } = new float[4];
        /// <summary>
        /// Filled only while Calibrating; BeginCalibration seeds them with opposite infinities.
        /// </summary>
        readonly float[] observedMin = new float[4], observedMax = new float[4];
        /// <summary>
        /// Indexed by RadioAction value. actionState holds each binding's hysteresis state.
        /// actionReady is set once the binding has been seen inactive since the last
        /// InvalidateActions.
        /// </summary>
        readonly bool[] actionState = new bool[RadioProfile.BindingCount], actionReady = new bool[RadioProfile.BindingCount];
        /// <summary>
        /// Maps a relative control path to its value when learning began; PollLearning scores
        /// movement against it.
        /// </summary>
        readonly Dictionary<string, float> learnBaseline = new Dictionary<string, float>();
        int learningChannel = -1, learningAction = -1;
        /// <summary>
        /// lastReportAt is on the realtime clock and lastEventTime on the input-event clock; -1
        /// means no report yet.
        /// </summary>
        double lastReportAt = -1, lastEventTime = -1;
        /// <summary>
        /// Infinity before the first report, so any positive signal timeout counts the device as
        /// stale.
        /// </summary>
        public double ReportAgeS => lastReportAt < 0
            ? double.PositiveInfinity
            : Math.Max(0, Time.realtimeSinceStartupAsDouble - lastReportAt);
        public double ReportHz { get; private set; }
        public long ReportsReceived { get; private set; }
        bool CanSaveProfiles => PersistProfiles
            && (AllowProfileWrites?.Invoke() ?? true);

        public IReadOnlyList<InputDevice> Devices
        {
            get
            {
                // Filtered again on every read, so each call returns a new array.
                return InputSystem.devices
                    .Where(d => d.enabled && IsRadioDevice(d)).ToArray();
            }
        }
        public bool Connected => Device != null && Device.added && Device.enabled;
        /// <summary>
        /// The setter always persists the choice and requests reconciliation; SetSource acts only
        /// when the value actually changes.
        /// </summary>
        public InputKind Source
        {
            get { return source; }
            set
            {
                keyboardSelected = value == InputKind.Keyboard;
                if (CanSaveProfiles) PlayerPrefs.SetInt(InputPreference, (int)value);
                SetSource(value);
                checkDevices = true;
            }
        }

        /// <summary>
        /// Leaves keyboardSelected and PlayerPrefs alone. Start and ReconcileDevices use it to
        /// change source without recording a user choice.
        /// </summary>
        void SetSource(InputKind value)
        {
            if (source == value) return;
            source = value;
            InvalidateActions();
            Command = default;
            LostSignal?.Invoke();
        }

        /// <summary>
        /// Needs at least four stick axes. A standard gamepad qualifies through its two sticks' x
        /// and y, because triggers and stick directions are ButtonControl and are not counted.
        /// </summary>
        static bool IsRadioDevice(InputDevice d)
        {
            if (!(d is Gamepad || d is Joystick || d is HID)) return false;
            // Несколько HID-интерфейсов одного пульта не добавляют независимых осей.
            return d.allControls.OfType<AxisControl>().Count(IsStickAxis) >= 4;
        }

        static bool IsStickAxis(AxisControl a) => !(a is ButtonControl)
            && !a.path.Contains("/dpad/") && !a.path.Contains("/pointer/");

        /// <summary>
        /// Matches by manufacturer or product text or, for HID devices, by a fixed vendor and
        /// product ID pair parsed from the capabilities JSON.
        /// </summary>
        static bool IsOxbot(InputDevice device)
        {
            var d = device.description;
            if (string.Equals(d.manufacturer, "Oxbot", StringComparison.OrdinalIgnoreCase) ||
                d.product?.IndexOf("Oxbot", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (d.interfaceName != "HID" || string.IsNullOrEmpty(d.capabilities)) return false;
            try
            {
                var hid = JsonUtility.FromJson<HID.HIDDeviceDescriptor>(d.capabilities);
                return hid.vendorId == 0x303A && hid.productId == 0x4005;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Any difference in serial or capabilities gives a different key, and therefore a
        /// different profile file.
        /// </summary>
        static string DeviceKey(InputDevice device)
        {
            var d = device.description;
            return d.interfaceName + "|" + device.layout + "|" + d.manufacturer + "|" + d.product + "|"
                 + d.serial + "|" + d.capabilities;
        }

        /// <summary>
        /// A key mismatch still counts as the same radio when a non-empty serial, manufacturer and
        /// product all agree.
        /// </summary>
        static bool SameRadio(InputDevice first, InputDevice second)
        {
            if (DeviceKey(first) == DeviceKey(second)) return true;
            var a = first.description;
            var b = second.description;
            // Контроллер может пересоздавать интерфейс при повторной записи профиля;
            // серийный номер сохраняется, поэтому UI не уносит выбор на другой пульт.
            return !string.IsNullOrEmpty(a.serial) && a.serial == b.serial
                && a.manufacturer == b.manufacturer && a.product == b.product;
        }

        void Awake() { Status = Loc.T("Клавиатура"); }

        /// <summary>
        /// Raising checkDevices makes the first Update attach a device that was already plugged in.
        /// </summary>
        void OnEnable()
        {
            InputSystem.onDeviceChange += Changed;
            InputSystem.onEvent += Received;
            checkDevices = true;
        }

        /// <summary>
        /// Assigns the field directly, bypassing SetSource, so no LostSignal fires and nothing is
        /// written back to PlayerPrefs.
        /// </summary>
        void Start()
        {
            if (!PersistProfiles || !PlayerPrefs.HasKey(InputPreference)) return;
            source = PlayerPrefs.GetInt(InputPreference) == 1
                ? InputKind.UsbRadio : InputKind.Keyboard;
            keyboardSelected = source == InputKind.Keyboard;
        }
        void OnDisable()
        {
            InputSystem.onDeviceChange -= Changed;
            InputSystem.onEvent -= Received;
        }

        /// <summary>
        /// Only state and delta-state events from the attached device count as reports. ReportHz is
        /// a 0.85/0.15 moving average; for example, 90 Hz with a 10 ms gap gives 90*0.85 + 100*0.15
        /// = 91.5 Hz.
        /// </summary>
        void Received(InputEventPtr input, InputDevice device)
        {
            if (device != Device || !Connected
                || !(input.IsA<StateEvent>() || input.IsA<DeltaStateEvent>())) return;
            awaitReport = false;
            lastReportAt = Time.realtimeSinceStartupAsDouble;
            ReportsReceived++;
            var dt = input.time - lastEventTime;
            // Skips the first event, near-duplicate timestamps under 0.1 ms, and gaps of 2 s or
            // more, so a pause does not drag the rate toward zero.
            if (lastEventTime >= 0 && dt > .0001 && dt < 2)
            {
                var instantaneous = 1 / dt;
                ReportHz = ReportHz == 0 ? instantaneous : ReportHz * .85 + instantaneous * .15;
            }
            lastEventTime = input.time;
        }

        /// <summary>
        /// The device list is never rebuilt here; a relevant change only requests reconciliation on
        /// the next Update.
        /// </summary>
        void Changed(InputDevice device, InputDeviceChange change)
        {
            switch (change)
            {
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                case InputDeviceChange.Disabled:
                    // Only losing the attached device that was connected resets the signal; other
                    // non-radio devices are ignored completely.
                    if (device == Device && wasConnected)
                    {
                        wasConnected = false;
                        ResetSignal(true);
                        // При потере USB-пульта полёт получает сигнал о потере управления.
                        if (Source == InputKind.UsbRadio) LostSignal?.Invoke();
                    }
                    else if (!IsRadioDevice(device)) return;
                    break;
                case InputDeviceChange.Added:
                case InputDeviceChange.Reconnected:
                case InputDeviceChange.Enabled:
                    if (!IsRadioDevice(device)) return;
                    break;
                default:
                    return;
            }
            checkDevices = true;
        }

        /// <summary>
        /// Once a device is known, only that same radio is re-attached, and its current Profile and
        /// accepted switch states are kept. With no device, an IsOxbot match is preferred; any
        /// other radio is taken only when the source is already UsbRadio.
        /// </summary>
        void ReconcileDevices()
        {
            checkDevices = false;
            if (Connected)
            {
                // The first connected frame invalidates actions, so switches already ON at plug-in
                // must be seen OFF before they fire.
                if (!wasConnected)
                {
                    wasConnected = true;
                    InvalidateActions();
                }
            }
            else
            {
                var devices = Devices;
                if (Device != null)
                {
                    var same = devices.FirstOrDefault(d => SameRadio(Device, d));
                    // Текущий пульт появился снова - УЖЕ принятые действия не повторяются.
                    if (same != null) Attach(same, Profile, true);
                }
                else
                {
                    // Oxbot определяется по VID/PID HID, а их имена в Unity не гарантированы.
                    // Другой контроллер мышь/клавиатура не захватываются.
                    var oxbot = devices.FirstOrDefault(IsOxbot)
                        ?? (source == InputKind.UsbRadio ? devices.FirstOrDefault() : null);
                    if (oxbot != null) Attach(oxbot, null, true);
                }
            }
            // An IsOxbot device pulls the source to UsbRadio unless the user explicitly chose the
            // keyboard.
            if (Connected && IsOxbot(Device) && !keyboardSelected) SetSource(InputKind.UsbRadio);
            DevicesChanged?.Invoke();
        }

        /// <summary>
        /// Manual selection: no wait for a first report, and the profile is built fresh and loaded
        /// from disk.
        /// </summary>
        public void Select(InputDevice device) => Attach(device, null, false);

        /// <summary>
        /// The early return keeps an already attached, connected device from being reset. Otherwise
        /// LostSignal fires before the swap, so the host drops the previous controller's command.
        /// </summary>
        void Attach(InputDevice device, RadioProfile existing, bool waitForReport)
        {
            if (Device == device && Connected) return;
            // Состояние предыдущего контроллера не может управлять новым в том же кадре.
            if (Source == InputKind.UsbRadio) LostSignal?.Invoke();
            Device = device;
            // Read after Device is assigned, so it reflects the new device's state.
            wasConnected = Connected;
            ResetSignal(waitForReport);
            // Sorting by path keeps AxisNames in a stable order between sessions.
            Axes = device == null ? new List<AxisControl>() : device.allControls.OfType<AxisControl>()
                .Where(IsStickAxis).OrderBy(a => a.path).ToList();
            Profile = existing ?? new RadioProfile();
            if (device == null) return;
            // A re-attached profile is kept as is. A new profile gets its key and device defaults
            // before LoadProfile, because ProfilePath hashes the key.
            if (existing == null)
            {
                Profile.deviceKey = DeviceKey(device);
                // Для Oxbot таймаут сигнала сокращён до 0,5 с.
                if (IsOxbot(device)) Profile.signalTimeoutS = 0.5f;
                if (PersistProfiles) LoadProfile(device);
            }
            // Default mapping when channel 0 is unassigned on a gamepad: the right stick goes to
            // channels 0 and 1, and the left stick goes to channels 2 and 3.
            if (string.IsNullOrEmpty(Profile.roll.controlPath) && device is Gamepad)
            {
                string[] pads = { "rightStick/x", "rightStick/y",
                                  "leftStick/x", "leftStick/y" };
                for (int i = 0; i < 4; i++) Profile.Channels[i].controlPath = pads[i];
            }
        }

        /// <summary>
        /// Clears every per-device runtime value, including learning, calibration and switch
        /// readiness; waitForReport decides whether Command stays invalid until a report arrives.
        /// </summary>
        void ResetSignal(bool waitForReport)
        {
            Command = default;
            hadValidSignal = false;
            awaitReport = waitForReport;
            lastReportAt = lastEventTime = -1;
            ReportsReceived = 0;
            ReportHz = 0;
            Calibrating = false;
            CancelLearning();
            InvalidateActions();
            System.Array.Clear(RawValues, 0, RawValues.Length);
            System.Array.Clear(ChannelValues, 0, ChannelValues.Length);
        }

        /// <summary>
        /// Any failure is logged, and the freshly built Profile is kept.
        /// </summary>
        void LoadProfile(InputDevice device)
        {
            try
            {
                var path = ProfilePath();
                var legacyKey = Profile.deviceKey;
                // Старые профили Oxbot хранились под именем из производителя,
                // модели и серийного номера.
                var useLegacyFile = !File.Exists(path) && IsOxbot(device);
                // Used only for IsOxbot devices without a hashed file. The fallback name is
                // manufacturer, product and serial with invalid file-name characters replaced by
                // underscores, and it needs a serial.
                if (useLegacyFile)
                {
                    var legacy = device.description;
                    if (string.IsNullOrEmpty(legacy.serial)) return;
                    legacyKey = legacy.manufacturer + "|" + legacy.product + "|" + legacy.serial;
                    var legacyName = legacy.manufacturer + "_" + legacy.product + "_" + legacy.serial;
                    foreach (var c in Path.GetInvalidFileNameChars())
                        legacyName = legacyName.Replace(c, '_');
                    path = Path.Combine(AppPaths.Folder("Controllers"), legacyName + ".json");
                }
                if (!File.Exists(path)) return;
                // Files over 64 KiB are rejected through the catch below.
                if (new FileInfo(path).Length > 65536)
                    throw new ArgumentException(Loc.T("Слишком большой профиль."));
                // Preset so that a file without signalTimeoutS keeps the device default;
                // FromJsonOverwrite changes only the fields present in the JSON.
                var loaded = new RadioProfile { signalTimeoutS = Profile.signalTimeoutS };
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), loaded);
                // A stored key that differs from the expected one means the file belongs to
                // another device, so it is ignored.
                if (loaded.deviceKey != legacyKey) return;
                loaded.Validate();
                // Старый профиль с осями, которых нет у устройства, считается несовместимым.
                if (useLegacyFile && loaded.Channels.Any(
                    c => Control(c) == null)) return;
                // Локальный дескриптор может немного отличаться от того, чей профиль найден.
                loaded.deviceKey = Profile.deviceKey;
                Profile = loaded;
            }
            catch (Exception e) { Debug.LogWarning(Loc.T("Профиль не загружен: ") + e.Message); }
        }

        /// <summary>
        /// Strips the device path and the following slash; the control must belong to Device, which
        /// must be non-null.
        /// </summary>
        string RelativePath(InputControl control) =>
            control.path.Substring(Device.path.Length + 1);

        public string[] AxisNames() => Axes.Select(RelativePath).ToArray();
        /// <summary>
        /// Covers every non-synthetic axis control, buttons included, because ButtonControl derives
        /// from AxisControl; this lets switches reported as buttons be bound.
        /// </summary>
        public string[] ActionNames() => Device == null
            ? Array.Empty<string>()
            : Device.allControls.OfType<AxisControl>().Where(a => !a.synthetic)
                    .Select(RelativePath).Distinct().OrderBy(p => p).ToArray();
        /// У пульта есть только четыре оси стиков: ось навигации берётся с другой физической.
        internal string[] GimbalAxisNames()
        {
            // Any stick axis not used by the four flight channels is offered for the gimbal.
            var flightAxes = Profile.Channels.Select(c => c.controlPath).ToArray();
            return AxisNames().Where(path => !flightAxes.Contains(path)).ToArray();
        }

        internal void SetGimbalAxis(int axis, string path)
        {
            // An empty path clears the slot; a non-empty path must be a free stick axis, otherwise
            // nothing changes.
            if (path.Length > 0 && !GimbalAxisNames().Contains(path)) return;
            var axes = Profile.gimbalAxes;
            // Одна физическая ось не может управлять сразу двумя осями подвеса.
            for (int i = 0; i < axes.Length; i++) if (axes[i] == path) axes[i] = "";
            axes[axis] = path;
            SaveProfile();
        }

        internal Vector3 GimbalInput
        {
            get
            {
                // Zero unless a USB radio is giving a usable command.
                if (Source != InputKind.UsbRadio || !Connected || !Command.IsUsable)
                    return Vector3.zero;
                var result = Vector3.zero;
                var flight = Profile.Channels;
                for (int axis = 0; axis < 3; axis++)
                {
                    var path = Profile.gimbalAxes[axis];
                    // Назначение старого профиля, занятое теперь полётной осью,
                    // не может одновременно управлять полётом и камерой.
                    if (string.IsNullOrEmpty(path)
                        || Array.Exists(flight, c => c.controlPath == path)) continue;
                    var control = Axes.FirstOrDefault(a => RelativePath(a) == path);
                    if (control == null) continue;
                    var value = control.ReadUnprocessedValue();
                    if (!float.IsFinite(value)) continue;
                    // Зона нечувствительности около нуля: лёгкое касание не дёргает камеру.
                    result[axis] = Mathf.Sign(value) * Mathf.InverseLerp(0.12f, 1f, Mathf.Abs(value));
                }
                return result;
            }
        }

        /// <summary>
        /// Returns false for a channel outside 0..3 or a path that is not a stick axis. On success,
        /// LostSignal fires before the mapping changes.
        /// </summary>
        public bool SetChannel(int channel, string path)
        {
            if (channel < 0 || channel > 3 ||
                !Axes.Any(a => RelativePath(a) == path)) return false;
            LostSignal?.Invoke();
            InvalidateActions();
            Profile.Channels[channel].controlPath = path;
            SaveProfile();
            return true;
        }
        /// <summary>
        /// The path is not checked; an empty or unknown path simply makes ActionControl return
        /// null, so the binding never fires.
        /// </summary>
        public void SetBinding(RadioAction action, string path)
        {
            LostSignal?.Invoke();
            Profile.Bindings[(int)action].controlPath = path;
            InvalidateActions();
            SaveProfile();
        }

        /// <summary>
        /// Validate runs even when nothing is written. The result is true when the write is skipped
        /// for lack of a device or permission, and errors surface through Status.
        /// </summary>
        public bool SaveProfile()
        {
            try
            {
                Profile.Validate();
                if (Device != null && CanSaveProfiles)
                    File.WriteAllText(ProfilePath(), JsonUtility.ToJson(Profile, true));
                return true;
            }
            catch (Exception e)
            {
                Status = Loc.T("Профиль не сохранён: ") + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Always 64 lowercase hex characters, safe as a file name whatever the key contains;
        /// Profile.deviceKey must be set first.
        /// </summary>
        string ProfilePath()
        {
            // Имя файла - хэш ключа устройства; сам ключ хранится в JSON
            // и сверяется при загрузке.
            using (var sha = SHA256.Create())
            {
                var name = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(Profile.deviceKey)))
                        .Replace("-", "").ToLowerInvariant();
                return Path.Combine(AppPaths.Folder("Controllers"), name + ".json");
            }
        }

        /// <summary>
        /// Searches only the stick axes in Axes, so flight channels can never resolve to a button
        /// control.
        /// </summary>
        AxisControl Control(ChannelCalibration c) =>
            c == null ? null : Axes.FirstOrDefault(a => RelativePath(a) == c.controlPath);

        /// <summary>
        /// Searches every axis control of the device, so bindings can use buttons as well as axes.
        /// </summary>
        AxisControl ActionControl(RadioBinding b) => Device == null
            || string.IsNullOrEmpty(b.controlPath)
            ? null
            : Device.allControls.OfType<AxisControl>().FirstOrDefault(a => RelativePath(a) == b.controlPath);

        /// <summary>
        /// Requires four resolvable, distinct stick axes. Setting Source also persists the UsbRadio
        /// choice. Update then widens observedMin and observedMax each frame.
        /// </summary>
        public bool BeginCalibration(out string error)
        {
            error = "";
            if (!Connected) { error = Loc.T("Подключите USB-пульт."); return false; }
            if (Profile.Channels.Any(c => Control(c) == null) ||
                Profile.Channels.Select(c => c.controlPath).Distinct().Count() != 4)
            {
                error = Loc.T("Назначьте четыре разные оси."); return false;
            }
            LostSignal?.Invoke();
            CancelLearning();
            InvalidateActions();
            for (int c = 0; c < 4; c++)
            { observedMin[c] = float.PositiveInfinity; observedMax[c] = float.NegativeInfinity; }
            Source = InputKind.UsbRadio;
            Calibrating = true;
            return true;
        }

        /// <summary>
        /// A minimum still at infinity means the axis never produced a finite sample. Each axis
        /// must span at least 0.4. The center becomes the midpoint, so -0.8..1.0 gives 0.1 until
        /// CaptureCenter refines it.
        /// </summary>
        public bool FinishCalibration(out string error)
        {
            error = "";
            if (!Calibrating)
            {
                error = Loc.T("Сначала начните измерение диапазонов."); return false;
            }
            for (int c = 0; c < 4; c++)
                if (!float.IsFinite(observedMin[c]) || observedMax[c] - observedMin[c] < .4f)
                {
                    error = Loc.T("Пройдите полный диапазон всех четырёх осей.");
                    return false;
                }
            for (int i = 0; i < 4; i++)
            {
                var c = Profile.Channels[i];
                c.minimum = observedMin[i]; c.maximum = observedMax[i];
                c.center = (c.minimum + c.maximum) / 2;
            }
            Calibrating = false;
            InvalidateActions();
            return SaveProfile();
        }

        /// <summary>
        /// Covers roll, pitch and yaw only, leaving throttle alone. The first pass checks every
        /// axis, so no center changes unless all three are valid.
        /// </summary>
        public bool CaptureCenter(out string error)
        {
            error = "";
            if (!Connected) { error = Loc.T("Нет устройства."); return false; }
            foreach (var c in new[] { Profile.roll, Profile.pitch, Profile.yaw })
            {
                var axis = Control(c);
                if (axis == null) { error = Loc.T("Назначьте оси."); return false; }
                var value = axis.ReadUnprocessedValue();
                // Rejects readings within 0.03 of either end; with a -1..1 range, the stick must
                // read strictly between -0.97 and 0.97.
                if (!float.IsFinite(value) || value <= c.minimum + .03f || value >= c.maximum - .03f)
                {
                    error = Loc.T("Верните стики в центр."); return false;
                }
            }
            foreach (var c in new[] { Profile.roll, Profile.pitch, Profile.yaw })
                c.center = Control(c).ReadUnprocessedValue();
            return SaveProfile();
        }

        /// <summary>
        /// The baseline covers only stick axes, so an axis channel cannot be learned onto a button.
        /// </summary>
        public bool LearnAxis(int channel)
        {
            if (!Connected || channel < 0 || channel > 3) return false;
            StartLearning();
            learningChannel = channel;
            LearningStatus = AxisInstruction(channel);
            foreach (var axis in Axes)
                learnBaseline[RelativePath(axis)] = axis.ReadUnprocessedValue();
            return true;
        }

        /// <summary>
        /// Valid only for channels 0..3; any other index throws.
        /// </summary>
        public static string AxisInstruction(int channel) => new[]
        {
            Loc.T("Крен: стик из центра вправо"), Loc.T("Тангаж: стик из центра вперёд (нос вниз)"),
            Loc.T("Рыскание: стик из центра вправо"), Loc.T("Газ: от минимума до максимума")
        }[channel];

        public bool LearnAction(RadioAction action)
        {
            if (!Connected) return false;
            StartLearning();
            learningAction = (int)action;
            LearningStatus = Loc.T("Переведите выбранный переключатель из OFF в ON");
            // The baseline covers every action-capable control, and each path is known to resolve
            // because ActionNames built it from the same device.
            foreach (var path in ActionNames())
            {
                var axis = Device.allControls.OfType<AxisControl>()
                    .First(a => RelativePath(a) == path);
                learnBaseline[path] = axis.ReadUnprocessedValue();
            }
            return true;
        }

        /// <summary>
        /// Clears any previous learning before the caller sets the new index, so baselines from two
        /// sessions never mix.
        /// </summary>
        void StartLearning()
        {
            LostSignal?.Invoke();
            Source = InputKind.UsbRadio;
            Calibrating = false;
            CancelLearning();
            InvalidateActions();
        }

        public void CancelLearning()
        {
            learningChannel = learningAction = -1;
            learnBaseline.Clear();
            LearningStatus = "";
        }

        /// <summary>
        /// The winning control must move at least 0.45 from its baseline, and the runner-up may
        /// move at most 60% as much. For example, a move of 0.9 passes only if every other control
        /// moves no more than 0.54.
        /// </summary>
        void PollLearning()
        {
            if (!Learning || !Connected) return;
            string best = ""; float bestScore = 0, secondScore = 0, bestValue = 0;
            foreach (var entry in learnBaseline)
            {
                var axis = Device.allControls.OfType<AxisControl>()
                    .FirstOrDefault(a => RelativePath(a) == entry.Key);
                if (axis == null) continue;
                var value = axis.ReadUnprocessedValue();
                var score = Mathf.Abs(value - entry.Value);
                if (!float.IsFinite(value)) continue;
                if (score > bestScore) { secondScore = bestScore; bestScore = score; best = entry.Key; bestValue = value; }
                else secondScore = Mathf.Max(secondScore, score);
            }
            // Манипуляция должна быть единственным заметным изменением и выдерживать дребезг.
            if (bestScore < .45f || secondScore > bestScore * .6f) return;
            if (learningChannel >= 0)
            {
                var c = Profile.Channels[learningChannel];
                c.controlPath = best;
                // Ось, уходящая в минус при движении в указанную сторону, инвертируется.
                c.invert = bestValue < learnBaseline[best];
            }
            else
            {
                var b = Profile.Bindings[learningAction];
                b.controlPath = best;
                // The threshold sits 65% of the way from rest to the new position. From baseline 0
                // to -0.9, the threshold is -0.585, below is true, and hysteresis is min(0.1,
                // 0.135) = 0.1.
                b.threshold = learnBaseline[best] + (bestValue - learnBaseline[best]) * .65f;
                b.below = bestValue < learnBaseline[best];
                b.hysteresis = Mathf.Min(.1f, bestScore * .15f);
            }
            CancelLearning();
            LearningStatus = Loc.T("Определён канал: ") + best;
            InvalidateActions();
            SaveProfile();
            LearningFinished?.Invoke();
        }

        /// <summary>
        /// Also makes arming require the arm switch to be seen OFF again.
        /// </summary>
        public void InvalidateActions()
        {
            // Текущие положения выключателей не превращаются в входящие фронты.
            RequireArmOff = true;
            Array.Clear(actionState, 0, actionState.Length);
            Array.Clear(actionReady, 0, actionReady.Length);
        }

        /// <summary>
        /// A binding fires only after it has been seen inactive since the last invalidation. Seeing
        /// the Arm binding inactive also clears RequireArmOff.
        /// </summary>
        void ProcessActions(bool menuOpen)
        {
            var bindings = Profile.Bindings;
            for (int i = 0; i < bindings.Length; i++)
            {
                var b = bindings[i];
                var axis = ActionControl(b);
                if (axis == null) continue;
                var raw = axis.ReadUnprocessedValue();
                if (!float.IsFinite(raw)) continue;
                // Distance is signed so that positive always means toward ON; with below set, the
                // raw value is mirrored.
                float distance = (raw - b.threshold) * (b.below ? -1 : 1);
                // Hysteresis: using the threshold -0.585 with band 0.1, a below-switch turns on
                // under -0.685 and turns off only at or above -0.485.
                bool active = actionState[i] ? distance > -b.hysteresis : distance > b.hysteresis;
                bool rising = active && !actionState[i], falling = !active && actionState[i];
                actionState[i] = active;
                if (!actionReady[i])
                {
                    if (!active)
                    {
                        actionReady[i] = true;
                        if (i == (int)RadioAction.Arm) RequireArmOff = false;
                    }
                    continue;
                }
                // В меню действует только аварийный переключатель:
                // остальные переключатели не дают полётных фронтов.
                if (menuOpen && i != (int)RadioAction.Emergency)
                {
                    // In hold mode, moving Arm to OFF still disarms while the menu is open; arming
                    // from the menu is impossible.
                    if (i == (int)RadioAction.Arm && !Profile.armToggle && falling)
                        // Перевод ARM в OFF при открытом меню всё равно снимает взвод.
                        ArmStateRequested?.Invoke(false);
                    continue;
                }
                switch ((RadioAction)i)
                {
                    case RadioAction.Arm:
                        // Toggle mode flips the state reported by IsArmed on each rising edge;
                        // hold mode mirrors the switch position on both edges.
                        if (Profile.armToggle)
                        {
                            if (rising)
                                ArmStateRequested?.Invoke(!(IsArmed?.Invoke() ?? false));
                        }
                        else if (rising || falling) ArmStateRequested?.Invoke(active);
                        break;
                    case RadioAction.Pause: if (rising) PauseRequested?.Invoke(); break;
                    case RadioAction.Reset: if (rising) ResetRequested?.Invoke(); break;
                    case RadioAction.Camera: if (rising) CameraRequested?.Invoke(); break;
                    case RadioAction.Emergency: if (rising) EmergencyRequested?.Invoke(); break;
                    case RadioAction.FlightMode: if (rising) FlightModeRequested?.Invoke(); break;
                    case RadioAction.VtolTransition:
                        // Фиксатор: передаётся и включение, и выключение по фронту,
                        // а не на постоянном удержании.
                        if (rising || falling) VtolStateRequested?.Invoke(active);
                        break;
                }
            }
        }

        /// <summary>
        /// Order matters: device reconciliation runs first, then the input block check, then stick
        /// and switch processing, then keyboard hotkeys, which apply to both sources.
        /// </summary>
        void Update()
        {
            if (checkDevices) ReconcileDevices();
            if (IsInputBlocked?.Invoke() == true)
            {
                // Модальное окно или фокус из другого приложения делает старую верификацию
                // VTOL недействительной: после возврата переключатель надо увидеть OFF.
                actionReady[(int)RadioAction.VtolTransition] = false;
                return;
            }
            var keyboard = Keyboard.current;
            bool menuOpen = IsMenuOpen?.Invoke() == true;
            var eventSystem = EventSystem.current;
            var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            var editing = selected != null ? selected.GetComponent<InputField>() : null;
            bool typing = editing != null && editing.isFocused;
            // Глобальная клавиша VTOL не имеет права нажимать уже удержанный кнопкой UI фиксатор.
            if (typing) actionReady[(int)RadioAction.VtolTransition] = false;

            if (Source == InputKind.Keyboard)
            {
                PilotCommand keyboardStick = PilotCommand.Neutral;
                if (!typing && !menuOpen && keyboard != null)
                {
                    // Uses unscaled time so W and S still work while the game's time scale is
                    // changed; at 0.4 per second, a full 0 to 1 sweep takes 2.5 s.
                    KeyboardThrottle = Mathf.Clamp01(KeyboardThrottle + ((keyboard.wKey.isPressed ? 1 : 0)
                        - (keyboard.sKey.isPressed ? 1 : 0)) * Time.unscaledDeltaTime * 0.4f);
                    keyboardStick.pitch = (keyboard.upArrowKey.isPressed ? 1 : 0)
                        - (keyboard.downArrowKey.isPressed ? 1 : 0);
                    keyboardStick.roll = (keyboard.rightArrowKey.isPressed ? 1 : 0)
                        - (keyboard.leftArrowKey.isPressed ? 1 : 0);
                    keyboardStick.yaw = (keyboard.dKey.isPressed ? 1 : 0)
                        - (keyboard.aKey.isPressed ? 1 : 0);
                }
                keyboardStick.throttle = KeyboardThrottle;
                // Throttle is kept even when typing or in the menu, while the other axes fall back
                // to neutral.
                Command = keyboardStick;
                ChannelValues[0] = keyboardStick.roll;
                ChannelValues[1] = keyboardStick.pitch;
                ChannelValues[2] = keyboardStick.yaw;
                ChannelValues[3] = keyboardStick.throttle;
                Status = Loc.T("Клавиатура");
            }
            else
            {
                PollLearning();
                // Requires four distinct channel paths, and each must resolve and normalize to a
                // finite value.
                bool ready = Connected && Profile.Channels.Select(c => c.controlPath).Distinct().Count() == 4;
                if (ready)
                    for (int i = 0; i < 4; i++)
                    {
                        var c = Profile.Channels[i];
                        var axis = Control(c);
                        if (axis == null) { ready = false; break; }
                        var raw = axis.ReadUnprocessedValue();
                        RawValues[i] = raw;
                        // Only finite raw samples widen the calibration range.
                        if (Calibrating && float.IsFinite(raw))
                        {
                            observedMin[i] = Mathf.Min(observedMin[i], raw);
                            observedMax[i] = Mathf.Max(observedMax[i], raw);
                        }
                        ChannelValues[i] = (float)Powertrain.NormalizeAxis(
                            raw, c.minimum, c.center, c.maximum, c.invert, i == 3,
                            Profile.deadzone, Profile.expo);
                        if (!float.IsFinite(ChannelValues[i])) { ready = false; break; }
                    }
                // A timeout of zero or less disables the stale check.
                bool stale = Profile.signalTimeoutS > 0 && ReportAgeS > Profile.signalTimeoutS;
                // Calibration and learning always withhold the command, so moving sticks during
                // setup cannot fly.
                ready &= !awaitReport && !stale && !Calibrating && !Learning;
                Command = ready ? new PilotCommand
                {
                    roll = ChannelValues[0], pitch = ChannelValues[1],
                    yaw = ChannelValues[2], throttle = ChannelValues[3], valid = true
                } : default;
                Status = !Connected ? Loc.T("Пульт отключён")
                    : Calibrating ? Loc.T("Калибровка: пройдите полный ход стиков")
                    : Learning ? LearningStatus
                    : awaitReport || stale ? Loc.T("Нет новых USB-пакетов")
                    : ready ? Device.displayName : Loc.T("Нет корректного сигнала / проверьте оси");
                // Only the transition from ready to not ready invalidates switches and fires
                // LostSignal, so the hook fires once per drop.
                if (!ready && hadValidSignal) { InvalidateActions(); LostSignal?.Invoke(); }
                hadValidSignal = ready;
                // Switches are processed only with a valid signal, so a stale or silent radio
                // produces no edges.
                if (ready && !typing) ProcessActions(menuOpen);
            }
            if (keyboard == null) return;
            // Escape ends hotkey handling for the frame, even while typing.
            if (keyboard.escapeKey.wasPressedThisFrame) { MenuRequested?.Invoke(); return; }
            if (typing) return;
            // Аварийный сброс отрабатывает даже в меню: паузная посадка остаётся доступной.
            if (keyboard.backspaceKey.wasPressedThisFrame) EmergencyRequested?.Invoke();
            // F8 also ends hotkey handling for the frame and works with the menu open.
            if (keyboard.f8Key.wasPressedThisFrame) { StereoRequested?.Invoke(); return; }
            if (menuOpen) return;
            // Пробел взводит только без выделенного элемента UI: иначе он нажал бы выбранную кнопку.
            if (keyboard.spaceKey.wasPressedThisFrame && selected == null)
                ArmRequested?.Invoke();
            if (keyboard.pKey.wasPressedThisFrame) PauseRequested?.Invoke();
            if (keyboard.rKey.wasPressedThisFrame) ResetRequested?.Invoke();
            if (keyboard.cKey.wasPressedThisFrame) CameraRequested?.Invoke();
            if (keyboard.gKey.wasPressedThisFrame) GimbalRequested?.Invoke();
            if (keyboard.vKey.wasPressedThisFrame) VideoRequested?.Invoke();
            if (keyboard.tKey.wasPressedThisFrame || keyboard.f7Key.wasPressedThisFrame) VtolRequested?.Invoke();
        }

        /// <summary>
        /// Throws when no device is attached, and file errors propagate to the caller. Two exports
        /// in the same second write to the same file name.
        /// </summary>
        public string ExportDiagnostics()
        {
            if (Device == null) throw new InvalidOperationException(Loc.T("Подключите пульт."));
            var report = new RadioDiagnostics
            {
                utc = DateTime.UtcNow.ToString("o"),
                unity = Application.unityVersion,
                device = Device.displayName,
                layout = Device.layout,
                description = Device.description.ToJson(),
                axes = AxisNames(),
                actionControls = ActionNames(),
                raw = (float[])RawValues.Clone(),
                channels = (float[])ChannelValues.Clone(),
                profile = Profile,
                reports = ReportsReceived,
                reportHz = ReportHz
            };
            var path = Path.Combine(AppPaths.Folder("Controllers"),
                "diagnostics-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json");
            File.WriteAllText(path, JsonUtility.ToJson(report, true));
            return path;
        }

        /// <summary>
        /// Losing focus invalidates switches and fires LostSignal, so a switch moved while
        /// unfocused cannot fire on return.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused) { InvalidateActions(); LostSignal?.Invoke(); }
        }
    }
}

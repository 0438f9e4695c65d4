/*
 * Stand-in for the Unity Input System (not its code): the keyboard with per-frame presses, a device
 * list with added and removed notifications and state events, HID descriptors and axis controls.
 * The host presses keys and plugs, moves and unplugs a stand-in USB radio (HidRadio); changes are
 * applied at the start of the next frame, as the input update does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        public string capabilities { get; set; }
        public bool empty => string.IsNullOrEmpty(interfaceName) && string.IsNullOrEmpty(product);

        [Serializable]
        struct Data { public string @interface, type, product, serial, version, manufacturer, capabilities; }
        public string ToJson() => JsonUtility.ToJson(new Data
        {
            @interface = interfaceName ?? "", type = deviceClass ?? "", product = product ?? "", serial = serial ?? "",
            version = version ?? "", manufacturer = manufacturer ?? "", capabilities = capabilities ?? ""
        });
    }

    public class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public string layout { get; internal set; } = "";
        public bool synthetic { get; internal set; }
        public InputDevice device { get; internal set; }
        /// <summary>"/device/control".</summary>
        public virtual string path => device == null || ReferenceEquals(device, this) ? "/" + name : device.path + "/" + name;
        public override string ToString() => layout + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadUnprocessedValue();
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public int deviceId { get; internal set; }
        public InputDeviceDescription description { get; internal set; }
        public IReadOnlyList<InputControl> allControls => controls;
        public double lastUpdateTime { get; internal set; }
        internal T Add<T>(T control, string controlName, string controlLayout, bool isSynthetic = false) where T : InputControl
        {
            control.name = controlName; control.displayName = controlName; control.layout = controlLayout;
            control.synthetic = isSynthetic; control.device = this;
            controls.Add(control);
            return control;
        }
    }

    public class Gamepad : InputDevice { public static Gamepad current => InputSystem.devices.OfType<Gamepad>().LastOrDefault(); }
    public class Joystick : InputDevice { public static Joystick current => InputSystem.devices.OfType<Joystick>().LastOrDefault(); }

    public class Keyboard : InputDevice
    {
        static readonly string[] Names =
        {
            "a","b","c","d","e","f","g","h","i","j","k","l","m","n","o","p","q","r","s","t","u","v","w","x","y","z",
            "space","escape","backspace","enter","tab","upArrow","downArrow","leftArrow","rightArrow","leftBracket","rightBracket",
            "f1","f2","f3","f4","f5","f6","f7","f8","f9","f10","f11","f12","leftShift","leftCtrl",
            "digit0","digit1","digit2","digit3","digit4","digit5","digit6","digit7","digit8","digit9"
        };
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["esc"] = "escape", ["up"] = "upArrow", ["down"] = "downArrow", ["left"] = "leftArrow", ["right"] = "rightArrow",
            ["["] = "leftBracket", ["]"] = "rightBracket", ["return"] = "enter", ["shift"] = "leftShift", ["ctrl"] = "leftCtrl"
        };
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);
        public static Keyboard current { get; internal set; }

        public Keyboard()
        {
            name = "Keyboard"; displayName = "Keyboard"; layout = "Keyboard";
            description = new InputDeviceDescription { deviceClass = "Keyboard", product = "Keyboard" };
            foreach (string key in Names) keys[key] = Add(new KeyControl(), key, "Key");
        }

        /// <summary>The key of that control name ("w", "space", "f8", "leftArrow"), or null.</summary>
        public KeyControl FindKey(string keyName)
        {
            if (Aliases.TryGetValue(keyName, out string real)) keyName = real;
            if (keyName.Length == 1 && char.IsDigit(keyName[0])) keyName = "digit" + keyName;
            return keys.TryGetValue(keyName, out KeyControl key) ? key : null;
        }

        public KeyControl this[string keyName] => FindKey(keyName);
        public KeyControl aKey => keys["a"]; public KeyControl cKey => keys["c"]; public KeyControl dKey => keys["d"];
        public KeyControl gKey => keys["g"]; public KeyControl hKey => keys["h"]; public KeyControl iKey => keys["i"];
        public KeyControl jKey => keys["j"]; public KeyControl lKey => keys["l"]; public KeyControl oKey => keys["o"];
        public KeyControl pKey => keys["p"]; public KeyControl rKey => keys["r"]; public KeyControl sKey => keys["s"];
        public KeyControl tKey => keys["t"]; public KeyControl uKey => keys["u"]; public KeyControl vKey => keys["v"];
        public KeyControl wKey => keys["w"]; public KeyControl spaceKey => keys["space"]; public KeyControl escapeKey => keys["escape"];
        public KeyControl backspaceKey => keys["backspace"];
        public KeyControl upArrowKey => keys["upArrow"]; public KeyControl downArrowKey => keys["downArrow"];
        public KeyControl leftArrowKey => keys["leftArrow"]; public KeyControl rightArrowKey => keys["rightArrow"];
        public KeyControl leftBracketKey => keys["leftBracket"]; public KeyControl rightBracketKey => keys["rightBracket"];
        public KeyControl f7Key => keys["f7"]; public KeyControl f8Key => keys["f8"];
    }

    /// <summary>Listener list behind InputSystem.onEvent (the engine's += and -= on it).</summary>
    public struct InputEventListener
    {
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        { InputSystem.eventListeners.Add(callback); return default; }
        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        { InputSystem.eventListeners.Remove(callback); return default; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> deviceList = new List<InputDevice>();
        static readonly List<Action> pending = new List<Action>();
        internal static readonly List<Action<InputEventPtr, InputDevice>> eventListeners = new List<Action<InputEventPtr, InputDevice>>();
        static int nextId;
        static bool hooked;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static InputEventListener onEvent { get => default; set { } }
        public static IReadOnlyList<InputDevice> devices => deviceList.ToList();
        public static Version version => new Version(1, 11, 0);

        internal static void ResetState()
        {
            foreach (InputDevice d in deviceList) d.added = false;
            deviceList.Clear(); pending.Clear(); eventListeners.Clear();
            onDeviceChange = null;
            nextId = 0;
            if (!hooked) { EngineLoop.FrameStarting += Update; hooked = true; }
            var keyboard = new Keyboard();
            Keyboard.current = keyboard;
            Attach(keyboard);
        }

        static void Attach(InputDevice device)
        {
            // A second device of the same name gets a number, so control paths stay unique.
            string baseName = device.name;
            for (int n = 1; deviceList.Any(d => d.name == device.name); n++) device.name = baseName + n;
            device.deviceId = ++nextId;
            device.added = true;
            deviceList.Add(device);
        }

        /// <summary>Applies what the host did since the last frame: keys, plugged devices, state events.</summary>
        static void Update()
        {
            var work = pending.ToList();
            pending.Clear();
            foreach (Action action in work) action();
            foreach (HidRadio radio in deviceList.OfType<HidRadio>().ToList()) radio.Poll(Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>Presses or releases a key at the start of the next frame.</summary>
        public static void QueueKey(KeyControl key, bool down) => pending.Add(() => key.Set(down));

        public static void AddDevice(InputDevice device) => pending.Add(() =>
        {
            Attach(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        });

        public static void RemoveDevice(InputDevice device) => pending.Add(() =>
        {
            if (!deviceList.Remove(device)) return;
            device.added = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        });

        /// <summary>Sets control values from a report of the device and sends its state event.</summary>
        public static void QueueStateEvent(InputDevice device, Action applyState) => pending.Add(() =>
        {
            if (!device.added) return;
            applyState();
            SendStateEvent(device, Time.realtimeSinceStartupAsDouble);
        });

        /// <summary>Tells the listeners of onEvent that a state report of the device arrived at that time.</summary>
        internal static void SendStateEvent(InputDevice device, double time)
        {
            device.lastUpdateTime = time;
            var eventPtr = new InputEventPtr(typeof(StateEvent), time);
            foreach (var listener in eventListeners.ToList()) listener(eventPtr, device);
        }
    }

    /// <summary>
    /// A stand-in USB radio: the HID device of an Oxbot radio (vendor 0x303A, product 0x4005) with
    /// stick axes and switch buttons, which the host plugs in, moves and unplugs. While plugged in it
    /// sends a state report ReportRate times a second, as a radio does whether or not a stick moves.
    /// </summary>
    public sealed class HidRadio : HID.HID
    {
        public readonly List<AxisControl> Sticks = new List<AxisControl>();
        public readonly List<ButtonControl> Switches = new List<ButtonControl>();
        /// <summary>Reports a second; zero makes the radio fall silent while it stays plugged in.</summary>
        public float ReportRate { get; set; } = 100f;
        double nextReport = -1;

        public HidRadio(string serial = "CN-0001", int axes = 8, int switches = 8)
        {
            name = "OxbotRadio"; displayName = "Oxbot Radio"; layout = "HID::Oxbot Radio";
            description = new InputDeviceDescription
            {
                interfaceName = "HID", manufacturer = "Oxbot", product = "Oxbot Radio", serial = serial,
                capabilities = JsonUtility.ToJson(new HIDDeviceDescriptor { vendorId = 0x303A, productId = 0x4005, usagePage = 1, usage = 4 })
            };
            string[] axisNames = { "x", "y", "z", "rx", "ry", "rz", "slider", "dial" };
            for (int i = 0; i < axes; i++)
                Sticks.Add(Add(new AxisControl(), i < axisNames.Length ? "stick/" + axisNames[i] : "axis" + i, "Axis"));
            for (int i = 0; i < switches; i++) Switches.Add(Add(new ButtonControl(), "button" + (i + 1), "Button"));
        }

        /// <summary>Moves axis n (0-based) to a value in [-1, 1], or switch n - axes to off/on.</summary>
        public void Set(int index, float value) => InputSystem.QueueStateEvent(this, () =>
        {
            if (index < Sticks.Count) Sticks[index].value = Mathf.Clamp(value, -1f, 1f);
            else if (index - Sticks.Count < Switches.Count) Switches[index - Sticks.Count].Set(value >= 0.5f);
        });

        /// <summary>Sends a report without changing anything (a radio reports all the time).</summary>
        public void Report() => InputSystem.QueueStateEvent(this, () => { });

        /// <summary>Sends the reports due since the last input update, each with its own time.</summary>
        internal void Poll(double now)
        {
            if (ReportRate <= 0) { nextReport = -1; return; }
            double interval = 1.0 / ReportRate;
            // After a stall (or on the first update) the radio reports from now on; missed reports are not queued.
            if (nextReport < 0 || now - nextReport > 0.25) nextReport = now;
            for (; nextReport <= now && added; nextReport += interval) InputSystem.SendStateEvent(this, nextReport);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadUnprocessedValue() => value;
    }

    public class ButtonControl : AxisControl
    {
        int pressedFrame = -1;
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        internal void Set(bool down)
        {
            if (down == isPressed) return;
            value = down ? 1f : 0f;
            if (down) pressedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
        [Serializable]
        public struct HIDDeviceDescriptor
        {
            public int vendorId;
            public int productId;
            public int usage;
            public int usagePage;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo { }
    public struct StateEvent : IInputEventTypeInfo { }
    public struct DeltaStateEvent : IInputEventTypeInfo { }

    public struct InputEventPtr
    {
        readonly Type type;
        public double time { get; }
        internal InputEventPtr(Type type, double time) { this.type = type; this.time = time; }
        public bool valid => type != null;
        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo => type == typeof(TOtherEvent);
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        public void AssignDefaultActions() { }
    }
}

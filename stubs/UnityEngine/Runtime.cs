/*
 * Stand-in for the Unity engine (not the engine's code): time, application, log, settings kept in a
 * file, system information, clipboard, and the screen with its monitors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeDouble, fixedTimeDouble, unscaledTimeDouble, summedRealtime;
        internal static bool inFixedStep;
        static float delta, unscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float time => (float)(inFixedStep ? fixedTimeDouble : timeDouble);
        public static double unscaledTimeAsDouble => unscaledTimeDouble;
        public static float realtimeSinceStartup => (float)EngineLoop.RealTime;
        public static double realtimeSinceStartupAsDouble => EngineLoop.RealTime;

        internal static void Reset()
        {
            timeDouble = fixedTimeDouble = unscaledTimeDouble = summedRealtime = 0;
            delta = unscaledDelta = 0; frameCount = 0; inFixedStep = false;
            fixedDeltaTime = 0.02f; maximumDeltaTime = 0.3333333f; timeScale = 1f;
        }

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDelta = unscaled;
            summedRealtime += unscaled;
            unscaledTimeDouble += unscaled;
            delta = Math.Min(unscaled, maximumDeltaTime) * timeScale;
            timeDouble += delta;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        internal static readonly List<string> OpenedUrls = new List<string>();
        public static string dataPath { get; internal set; } = "";
        public static string persistentDataPath { get; internal set; } = "";
        public static string streamingAssetsPath { get; internal set; } = "";
        public static bool isBatchMode { get; internal set; }
        /// <summary>
        /// Always false here, and the platform below is always LinuxPlayer; Unity reports where the
        /// code actually runs and gives true inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed strings in this stub; Unity returns the version set in the project's player
        /// settings and the engine's own version.
        /// </summary>
        public static string version => "1.0";
        public static string unityVersion => "6000.0 (stand-in)";
        /// <summary>Hands the address to the desktop; the stand-in logs it and keeps it for the host.</summary>
        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            EngineLoop.Write("OpenURL: " + url);
        }
        public static void Quit() => EngineLoop.QuitRequested = true;
        /// <summary>
        /// The exit code is ignored in this stub; Unity passes it to the operating system as the
        /// process exit code.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
    }


    public static class Debug
    {
        public static void Log(object message) => EngineLoop.Write(Convert.ToString(message, CultureInfo.InvariantCulture));
        public static void LogWarning(object message) => EngineLoop.Write("Warning: " + Convert.ToString(message, CultureInfo.InvariantCulture));
        public static void LogException(Exception error) => EngineLoop.Write("Exception: " + error);
        /// <summary>
        /// Does nothing in this stub; Unity logs an assertion error when the condition is false.
        /// </summary>
        public static void Assert(bool condition) { }
    }

    /// <summary>Settings kept in one file under persistentDataPath, written by Save.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        internal static void Load()
        {
            values.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string key = Unescape(parts[1]), value = Unescape(parts[2]);
                switch (parts[0])
                {
                    case "i": values[key] = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "f": values[key] = float.Parse(value, CultureInfo.InvariantCulture); break;
                    default: values[key] = value; break;
                }
            }
        }

        public static void Save()
        {
            if (string.IsNullOrEmpty(Application.persistentDataPath)) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            var lines = values.Select(p => (p.Value is int ? "i" : p.Value is float ? "f" : "s") + "\t" + Escape(p.Key) + "\t" +
                Escape(Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return b.ToString();
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value ?? "";
    }

    public static class SystemInfo
    {
        static string deviceId;
        /// <summary>The machine's identifier from /etc/machine-id.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (deviceId != null) return deviceId;
                try { deviceId = File.ReadAllText("/etc/machine-id").Trim(); }
                catch (IOException) { deviceId = ""; }
                catch (UnauthorizedAccessException) { deviceId = ""; }
                if (deviceId.Length == 0) deviceId = "n/a";
                return deviceId;
            }
        }
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.isBatchMode ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
        /// <summary>
        /// Fixed values in this stub; Unity reports the limits of the graphics device in use.
        /// </summary>
        public static int maxTextureSize => 16384;
        public static bool supports32bitsIndexBuffer => true;
    }

    /// <summary>
    /// The copy buffer is only a string in memory in this stub; Unity reads and writes the
    /// operating system's clipboard.
    /// </summary>
    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct DisplayInfo
    {
        public ulong handle;
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public struct Resolution { public int width, height; }

    /// <summary>The window and the monitors: a layout the host can change, with the window on one monitor.</summary>
    public static class Screen
    {
        static readonly List<DisplayInfo> displays = new List<DisplayInfo>();
        static int windowDisplay;
        static int windowWidth = 1280, windowHeight = 720;
        static ulong nextHandle;
        public static Vector2Int mainWindowPosition { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>Every mode but Windowed fills the monitor the window is on.</summary>
        static bool Filled => fullScreenMode != FullScreenMode.Windowed && displays.Count > 0;
        public static int width => Filled ? displays[windowDisplay].width : windowWidth;
        public static int height => Filled ? displays[windowDisplay].height : windowHeight;
        public static DisplayInfo mainWindowDisplayInfo => displays.Count > 0 ? displays[windowDisplay] : default;

        internal static void ResetState()
        {
            displays.Clear(); nextHandle = 0; windowDisplay = 0;
            windowWidth = 1280; windowHeight = 720;
            fullScreenMode = FullScreenMode.Windowed;
            mainWindowPosition = Vector2Int.zero;
            PlugMonitor("Desktop monitor", 1920, 1080);
        }

        public static void GetDisplayLayout(List<DisplayInfo> layout)
        {
            layout.Clear();
            layout.AddRange(displays);
        }

        /// <summary>
        /// The move takes effect at once, and the operation is already done when it is returned; in
        /// Unity the window moves later and the operation completes after that.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            var operation = new AsyncOperation();
            string target = display.name;
            Vector2Int origin = display.workArea.position;
            int index = displays.FindIndex(d => d.name == target && d.workArea.position == origin);
            if (index >= 0) { windowDisplay = index; mainWindowPosition = position; }
            operation.isDone = true;
            return operation;
        }

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            windowWidth = w; windowHeight = h; fullScreenMode = mode;
        }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        /// <summary>The host plugs a monitor in; it is placed right of the others.</summary>
        public static void PlugMonitor(string name, int w, int h)
        {
            int x = displays.Count == 0 ? 0 : displays.Max(d => d.workArea.x + d.width);
            // Every monitor gets a fixed 60 Hz refresh rate in this stub; Unity reports each
            // monitor's own rate.
            displays.Add(new DisplayInfo { handle = ++nextHandle, name = name, width = w, height = h, workArea = new RectInt(x, 0, w, h), refreshRate = new RefreshRate { numerator = 60, denominator = 1 } });
        }

        /// <summary>The host unplugs a monitor; a window on it goes back to the first one.</summary>
        public static bool UnplugMonitor(string name)
        {
            int index = displays.FindIndex(d => d.name == name);
            if (index < 0) return false;
            displays.RemoveAt(index);
            if (index < windowDisplay) windowDisplay--;
            else if (index == windowDisplay) { windowDisplay = 0; mainWindowPosition = Vector2Int.zero; }
            return true;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Always null in this stub; Unity loads the asset at that path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        /// <summary>
        /// Creates a new Font on each call and gives null for any other type, where Unity returns
        /// its built-in asset of that name.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

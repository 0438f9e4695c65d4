/*
 * Watches the monitor layout every 0.75 s and picks a headset: the remembered monitor if its name
 * is unique, otherwise the first uniquely named monitor that passes KnownGlasses. In automatic
 * mode it moves the window there fullscreen and turns side-by-side stereo on. Each move runs as a
 * coroutine that holds the moving flag, and Update and the public actions skip their work until it
 * clears. activeId marks glasses mode, and previousWindow, captured on the first entry, lets
 * ReturnToMonitor switch stereo off and put the window back on its old monitor with its old size
 * and mode. dismissedId stops automatic re-entry into a headset the user left or that failed,
 * until that monitor is unplugged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalroNia
{
    internal sealed partial class GlassesDisplay : MonoBehaviour
    {
        /// <summary>
        /// One display from the layout; Scan gives Id the same text as Name, so two monitors with
        /// the same name share an Id and FindHeadset skips both.
        /// </summary>
        internal readonly struct Monitor
        {
            public readonly DisplayInfo Display;
            public readonly string Name;
            public readonly string Id;

            public Monitor(DisplayInfo display, string name, string id)
            {
                Display = display;
                Name = name;
                Id = id;
            }
        }

        /// <summary>
        /// Holds the window's position, size and fullscreen mode as they were when constructed,
        /// which EnterGlasses does just before the first move to the glasses.
        /// </summary>
        readonly struct WindowState
        {
            public readonly DisplayInfo Display;
            public readonly Vector2Int Position;
            public readonly Vector2Int Size;
            public readonly FullScreenMode Mode;

            public WindowState(DisplayInfo display)
            {
                Display = display;
                Position = Screen.mainWindowPosition;
                Size = new Vector2Int(Screen.width, Screen.height);
                Mode = Screen.fullScreenMode;
            }
        }

        const string AutomaticPreference = "CalroNia.Glasses.Auto";
        const string MonitorPreference = "CalroNia.Glasses.Monitor";
        /// <summary>
        /// Seconds of unscaled time between layout scans in Update.
        /// </summary>
        const double ScanInterval = 0.75;

        readonly List<DisplayInfo> layout = new List<DisplayInfo>();
        readonly List<Monitor> monitors = new List<Monitor>();
        readonly MacGlassesWindow macWindow = new MacGlassesWindow();
        CalroNiaBootstrap app;
        double nextScan;
        bool moving;
        string preferredId;
        /// <summary>
        /// Headset Id that automatic mode must not re-enter; cleared when that monitor leaves the
        /// layout or when automatic mode is set again.
        /// </summary>
        string dismissedId;
        /// <summary>
        /// Non-null while the window is meant to be on the headset with stereo on.
        /// </summary>
        string activeId;
        /// <summary>
        /// Last layout text built by Scan; the UI is refreshed only when it changes.
        /// </summary>
        string layoutSignature;
        StereoFormat activeFormat;
        /// <summary>
        /// Headset width and height at the last successful entry; a different size makes Update
        /// enter again so the format is recomputed.
        /// </summary>
        Vector2Int activeSignal;
        WindowState previousWindow;

        void OnDestroy()
        {
            // Puts the native macOS window back to its saved frame, style and level if it is still
            // held.
            macWindow.Restore();
        }

        internal bool Automatic { get; private set; }

        internal IReadOnlyList<Monitor> Monitors => monitors;
        internal string PreferredId => preferredId;
        internal bool IsMoving => moving;
        internal bool IsFullscreen => macWindow.Active || Screen.fullScreenMode == FullScreenMode.FullScreenWindow;
        /// <summary>
        /// While the macOS path holds the window, only the screen name is compared; otherwise both
        /// name and work-area origin must match Unity's current display.
        /// </summary>
        bool IsOn(DisplayInfo display) => macWindow.Active
            ? macWindow.IsOn(display.name)
            : SameScreen(Screen.mainWindowDisplayInfo, display);

        internal void Initialize(CalroNiaBootstrap bootstrap)
        {
            app = bootstrap;
            // Automatic mode defaults to on when no preference is saved.
            Automatic = PlayerPrefs.GetInt(AutomaticPreference, 1) != 0;
            preferredId = PlayerPrefs.GetString(MonitorPreference, "");
            // The component stays disabled in batch mode or without a graphics device, so Update
            // never scans.
            enabled = !Application.isBatchMode && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        internal void SetAutomatic(bool value)
        {
            Automatic = value;
            dismissedId = null;
            PlayerPrefs.SetInt(AutomaticPreference, value ? 1 : 0);
            PlayerPrefs.Save();
            // Zero forces a scan on the next Update instead of waiting out the interval.
            nextScan = 0;
            // Turning automatic off while on the glasses leaves them at once, unless a move is
            // already running.
            if (!value && activeId != null && !moving) StartCoroutine(ReturnToMonitor());
        }

        internal void Remember(string id)
        {
            preferredId = id;
            PlayerPrefs.SetString(MonitorPreference, id);
            // Choosing a monitor also turns automatic mode on and clears any dismissal through
            // SetAutomatic.
            SetAutomatic(true);
        }

        // Detect the SBS layout directly from the selected headset signal.
        internal static StereoFormat FormatFor(int width, int height) =>
            height >= 1200 && width == height * 2 ? StereoFormat.SquareTdo : StereoFormat.Wide1080p;

        /// <summary>
        /// Two DisplayInfo values count as one screen when name and work-area origin match;
        /// resolution is not compared.
        /// </summary>
        static bool SameScreen(DisplayInfo first, DisplayInfo second) =>
            first.name == second.name && first.workArea.position == second.workArea.position;

        void Scan()
        {
            Screen.GetDisplayLayout(layout);
            monitors.Clear();
            foreach (DisplayInfo display in layout)
            {
                string name = display.name ?? "";
                monitors.Add(new Monitor(display, name, name));
            }

            // The signature joins Id, size and work-area origin, so a resolution change on the
            // glasses refreshes the UI even when the set of monitors is unchanged.
            string signature = string.Join("|", monitors.Select(m =>
                $"{m.Id}:{m.Display.width}:{m.Display.height}:{m.Display.workArea.position}"));
            if (signature == layoutSignature) return;
            layoutSignature = signature;
            app.UI.RefreshDisplayIfOpen();
        }

        Monitor? FindHeadset()
        {
            if (!string.IsNullOrEmpty(preferredId))
            {
                // The remembered monitor wins only when exactly one monitor has that Id; with
                // duplicates the search falls through to the name check below.
                int exact = monitors.FindIndex(m => m.Id == preferredId);
                if (exact >= 0 && monitors.Count(m => m.Id == preferredId) == 1) return monitors[exact];
            }
            foreach (Monitor monitor in monitors)
                if (KnownGlasses(monitor.Name) && monitors.Count(m => m.Id == monitor.Id) == 1) return monitor;
            // Null when nothing matches, which keeps Update out of glasses mode.
            return null;
        }

        void Update()
        {
            // No scanning while a move coroutine runs, so a second move is never started on top of
            // the first.
            if (moving || Time.unscaledTimeAsDouble < nextScan) return;
            nextScan = Time.unscaledTimeAsDouble + ScanInterval;
            Scan();
            Monitor? headset = FindHeadset();
            string headsetId = headset?.Id;
            // Forgetting a dismissal once its monitor disappears lets a replugged headset be
            // entered automatically again.
            if (dismissedId != null && !monitors.Any(m => m.Id == dismissedId)) dismissedId = null;

            if (activeId != null)
            {
                // Leave glasses mode when automatic is off or when the detected headset is now a
                // different one or gone.
                if (!Automatic || headsetId != activeId)
                {
                    StartCoroutine(ReturnToMonitor());
                    return;
                }
                DisplayInfo currentDisplay = headset.Value.Display;
                // Enter again on the same headset when the window is off it or its resolution
                // changed; for example 3840x1080 becoming 3840x1920 makes FormatFor pick SquareTdo
                // instead of Wide1080p.
                if (!IsOn(currentDisplay) || activeSignal.x != currentDisplay.width ||
                    activeSignal.y != currentDisplay.height)
                    StartCoroutine(EnterGlasses(headset.Value));
                return;
            }
            // Outside glasses mode, entry happens only automatically, only for a detected headset,
            // and never for the dismissed one.
            if (Automatic && headset.HasValue && headsetId != dismissedId)
                StartCoroutine(EnterGlasses(headset.Value));
        }

        IEnumerator EnterGlasses(Monitor headset)
        {
            moving = true;
            // Captured only on the first entry, so later entries for a changed signal keep the
            // original monitor to return to.
            if (activeId == null) previousWindow = new WindowState(Screen.mainWindowDisplayInfo);
            activeId = headset.Id;
            if (app.Drone.Running && !app.MenuOpen) app.SetMenuOpen(true);

            DisplayInfo display = headset.Display;
            try
            {
                // Yielding the nested iterator makes Unity run FullscreenOn to its end before the
                // checks below.
                yield return FullscreenOn(display);
                if (IsOn(display))
                {
                    if (ApplyStereo(FormatFor(display.width, display.height)))
                    {
                        activeSignal = new Vector2Int(display.width, display.height);
                        bool isTdo = display.width == 3840 && display.height == 1080 ||
                                     activeFormat == StereoFormat.SquareTdo;
                        app.UI.Notify(isTdo
                            ? Loc.T("Стерео выведено на очки")
                            : Loc.T("Очки выбраны. Включите на них 3D / SBS."));
                        yield break;
                    }
                }
                else app.UI.Notify(Loc.T("Не удалось перенести окно на очки."));

                // Reaching this point means the move or the stereo switch failed; dismissing the
                // headset stops Update from retrying it on every scan.
                dismissedId = activeId;
                yield return ReturnToMonitor();
            }
            finally
            {
                // Runs on success, failure or an exception in the body, so the moving flag is
                // released for later scans and actions.
                moving = false;
                app.UI.RefreshDisplayIfOpen();
            }
        }

        /// Switch stereo output on; on failure show the error and return false.
        bool ApplyStereo(StereoFormat format)
        {
            try
            {
                app.SetStereo(true, format);
                activeFormat = format;
                return true;
            }
            catch (System.Exception error)
            {
                app.UI.Notify(error.Message);
                return false;
            }
        }

        IEnumerator ReturnToMonitor()
        {
            moving = true;
            try
            {
                // Cleared before the first yield, so the state reads as off the glasses for the
                // whole return.
                activeId = null;
                // SBS must not leak onto the returned monitor; disable it first.
                app.SetStereo(false, app.View.StereoLayout);
                macWindow.Restore();
                yield return null; // restore the old frame before reading layout

                Screen.GetDisplayLayout(layout);
                // The target is chosen in order: the exact saved screen, then any screen with the
                // saved name, then the first screen; with no screens the window is not moved.
                int target = layout.FindIndex(d => SameScreen(d, previousWindow.Display));
                if (target < 0 && !string.IsNullOrEmpty(previousWindow.Display.name))
                    target = layout.FindIndex(d => d.name == previousWindow.Display.name);
                if (target < 0 && layout.Count > 0) target = 0;

                WindowState saved = previousWindow;
                if (target >= 0)
                {
                    DisplayInfo monitor = layout[target];
                    if (!SameScreen(Screen.mainWindowDisplayInfo, monitor))
                    {
                        // The saved position only applies to a monitor with the same name; any
                        // other monitor gets its origin.
                        Vector2Int position = monitor.name == saved.Display.name
                            ? saved.Position : Vector2Int.zero;
                        yield return MoveWindow(monitor, position);
                    }
                }
                // Size and mode are restored even when no move was needed, undoing the fullscreen
                // switch made on entry.
                Screen.SetResolution(saved.Size.x, saved.Size.y, saved.Mode);
                yield return null;
                app.UI.RefreshPanel();
            }
            finally
            {
                moving = false;
                app.UI.RefreshDisplayIfOpen();
            }
        }

        internal void SetManualStereo(bool enabled, StereoFormat format)
        {
            // Ignore settings clicks while display ownership is changing.
            if (moving) return;
            // Turning stereo off while on the glasses means leaving them, and counts as a
            // dismissal so automatic mode does not pull the window back.
            if (activeId != null && !enabled)
            {
                dismissedId = activeId;
                StartCoroutine(ReturnToMonitor());
                return;
            }
            // Outside glasses mode, turning stereo off also releases a window still held by the
            // macOS path.
            if (!enabled) macWindow.Restore();
            app.SetStereo(enabled, format);
        }

        internal void ToggleFullscreen()
        {
            if (moving) return;
            if (IsFullscreen)
            {
                if (activeId != null)
                {
                    dismissedId = activeId;
                    StartCoroutine(ReturnToMonitor());
                    return;
                }
                macWindow.Restore();
                // Leaving fullscreen outside glasses mode always drops to a fixed 1280x800 window,
                // not to a saved size.
                Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
                app.UI.RefreshPanel();
                return;
            }
            // Entering fullscreen keeps the window on the display it is on now.
            StartCoroutine(MoveTo(Screen.mainWindowDisplayInfo));
        }

        internal void MoveManually(DisplayInfo display)
        {
            if (moving) return;
            // Dismissing whichever headset is detected now stops automatic mode from taking the
            // window back after a manual move; it becomes null when none is found.
            dismissedId = FindHeadset()?.Id;
            // With activeId cleared, Update no longer treats the window as in glasses mode; the
            // stereo setting is left unchanged.
            activeId = null;
            StartCoroutine(MoveTo(display));
        }

        IEnumerator MoveTo(DisplayInfo display)
        {
            moving = true;
            try
            {
                yield return FullscreenOn(display);
                if (!IsOn(display)) app.UI.Notify(Loc.T("Не удалось перенести окно на очки."));
            }
            finally
            {
                moving = false;
                app.UI.RefreshDisplayIfOpen();
            }
        }

        IEnumerator FullscreenOn(DisplayInfo display)
        {
            // A window that is not windowed is first made windowed and given 0.35 s of real time
            // before either move path runs.
            if (Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                Screen.fullScreenMode = FullScreenMode.Windowed;
                yield return new WaitForSecondsRealtime(0.35f);
            }
            // On macOS the native window is framed over the named screen; success ends here one
            // frame later, without touching Unity's fullscreen mode.
            if (Application.platform == RuntimePlatform.OSXPlayer && macWindow.Show(display.name))
            {
                yield return null;
                yield break;
            }
            // Show failed, so any earlier native capture is undone before the Unity path takes
            // over.
            macWindow.Restore();

            // Fall back to a direct move for other window managers.
            if (Screen.fullScreenMode != FullScreenMode.FullScreenWindow)
            {
                Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                yield return new WaitForSecondsRealtime(0.35f);
            }
            // The move is skipped when Unity already reports the window on the target screen.
            if (!SameScreen(Screen.mainWindowDisplayInfo, display)) yield return MoveWindow(display, Vector2Int.zero);
        }

        // Wait for the native window move, but at most two seconds.
        static IEnumerator MoveWindow(DisplayInfo display, Vector2Int position)
        {
            // A null operation skips the wait; in every case 0.15 s more of real time passes
            // before the caller continues.
            AsyncOperation move = Screen.MoveMainWindowTo(ref display, position);
            double deadline = Time.unscaledTimeAsDouble + 2;
            while (move != null && !move.isDone && Time.unscaledTimeAsDouble < deadline) yield return null;
            yield return new WaitForSecondsRealtime(0.15f);
        }
    }
}

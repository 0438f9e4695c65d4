/*
 * Stand-in for the engine's player (the host's part, not the engine's code). It boots the engine
 * stand-in with the player's folders, creates the app object with CalroNiaBootstrap as the scene
 * would, runs the player loop in real time at about 60 frames a second and prints the log as it
 * comes. What the user does with the keyboard, the pointer, the monitors and a USB radio is read
 * from standard input on a background thread, one command a line, and applied on the loop thread
 * in order:
 *   wait S | key K | hold K S | click TEXT | type TEXT | screen | monitor NAME W H | unplug NAME |
 *   radio plug | radio axis N V | radio unplug | quit
 * The end of the input quits as closing the window does (OnApplicationQuit runs); Application.Quit
 * from the app ends the run the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CalroNia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Player
{
    /// <summary>
    /// The host around the app: its window, keyboard, pointer, monitors and a stand-in USB radio.
    /// </summary>
    internal static class Program
    {
        const double FrameTime = 1.0 / 60.0;
        static readonly BlockingCollection<string> commands = new BlockingCollection<string>();
        static readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// The command in progress holds back the next one until this time of the clock and for
        /// this many frames.
        /// </summary>
        static double busyUntil;
        static int busyFrames;
        /// <summary>
        /// The key pressed by key or hold; it is released when that command ends.
        /// </summary>
        static KeyControl heldKey;
        static HidRadio radio;
        static string window = "";
        static bool quit;

        static double Now => clock.Elapsed.TotalSeconds;

        static int Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string repo = FindRepo();
            string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            EngineLoop.Logged += Console.WriteLine;
            EngineLoop.Boot(Path.Combine(home, ".config", "unity3d", "CalroNia", "CalroNia"),
                Path.Combine(repo, "StreamingAssets"), Path.Combine(repo, "stubs", "Player", "CalroNia_Data"),
                false, true);
            new Thread(ReadInput) { IsBackground = true, Name = "Player input" }.Start();
            clock.Start();
            // The scene's one object: the app with its bootstrap component.
            new GameObject("CalroNia").AddComponent<CalroNiaBootstrap>();
            double last = Now, next = Now;
            while (true)
            {
                ApplyCommands();
                if (quit || EngineLoop.QuitRequested) break;
                double now = Now;
                EngineLoop.Frame((float)(now - last));
                last = now;
                if (busyFrames > 0) busyFrames--;
                ShowWindow();
                if (EngineLoop.QuitRequested) break;
                // About 60 frames a second; a late frame moves the schedule instead of catching up.
                next = Math.Max(next + FrameTime, Now);
                double sleep = next - Now;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            EngineLoop.Quit();
            return 0;
        }

        /// <summary>
        /// The repository holding src/CalroNia.csproj, above the program or the working folder.
        /// </summary>
        static string FindRepo()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
                for (string dir = Path.GetFullPath(start); dir != null; dir = Path.GetDirectoryName(dir))
                    if (File.Exists(Path.Combine(dir, "src", "CalroNia.csproj"))) return dir;
            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Reads the commands on a background thread; the end of the input is the window closing.
        /// </summary>
        static void ReadInput()
        {
            using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            for (string line; (line = input.ReadLine()) != null;) commands.Add(line);
            commands.CompleteAdding();
        }

        /// <summary>
        /// Runs the commands in order until one needs frames or time to pass.
        /// </summary>
        static void ApplyCommands()
        {
            while (!quit && busyFrames == 0 && Now >= busyUntil)
            {
                if (heldKey != null) { InputSystem.QueueKey(heldKey, false); heldKey = null; }
                if (!commands.TryTake(out string line))
                {
                    // Once every command has run, the end of the input closes the window.
                    if (commands.IsCompleted) quit = true;
                    return;
                }
                Apply(line);
                if (EngineLoop.QuitRequested) return;
            }
        }

        static void Apply(string line)
        {
            string command = line.Trim();
            if (command.Length == 0) return;
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "wait" when words.Length == 1 && Number(words[0], out float seconds):
                    busyUntil = Now + seconds;
                    return;
                case "key" when words.Length == 1:
                    Press(words[0], 0);
                    return;
                case "hold" when words.Length == 2 && Number(words[1], out float held):
                    Press(words[0], held);
                    return;
                case "click" when rest.Length > 0:
                    if (UiHost.Click(rest)) busyFrames = 1;
                    else Say("no active, interactable button or field: " + rest);
                    return;
                case "type" when rest.Length > 0:
                    // The text is typed as written after "type ", spaces included.
                    if (UiHost.Type(line.TrimStart().Substring(5))) busyFrames = 1;
                    else Say("no focused field");
                    return;
                case "screen" when rest.Length == 0:
                    Console.WriteLine("[screen]");
                    foreach (string text in UiHost.ScreenTexts()) Console.WriteLine("  " + text.Replace("\n", "\n  "));
                    return;
                case "monitor" when words.Length >= 3 && int.TryParse(words[^2], out int w) && int.TryParse(words[^1], out int h) && w > 0 && h > 0:
                    Screen.PlugMonitor(string.Join(" ", words.Take(words.Length - 2)), w, h);
                    return;
                case "unplug" when rest.Length > 0:
                    if (!Screen.UnplugMonitor(rest)) Say("no monitor: " + rest);
                    return;
                case "radio":
                    if (Radio(words)) return;
                    break;
                case "quit" when rest.Length == 0:
                    quit = true;
                    return;
            }
            Say("unknown command: " + command);
        }

        /// <summary>
        /// Presses the key for one frame, or holds it for the given seconds.
        /// </summary>
        static void Press(string name, float seconds)
        {
            KeyControl key = Keyboard.current.FindKey(name);
            if (key == null) { Say("unknown key: " + name); return; }
            InputSystem.QueueKey(key, true);
            heldKey = key;
            busyFrames = 1;
            busyUntil = Now + seconds;
        }

        /// <summary>
        /// Plugs in, moves or unplugs the stand-in USB radio; a replugged radio is the same one.
        /// </summary>
        static bool Radio(string[] words)
        {
            switch (words.Length > 0 ? words[0] : "")
            {
                case "plug" when words.Length == 1:
                    if (radio != null && radio.added) Say("the radio is already plugged in");
                    else { InputSystem.AddDevice(radio ??= new HidRadio()); busyFrames = 1; }
                    return true;
                case "axis" when words.Length == 3 && int.TryParse(words[1], out int index) && Number(words[2], out float value):
                    if (radio == null || !radio.added) Say("no radio plugged in");
                    else if (index < 0 || index >= radio.Sticks.Count + radio.Switches.Count) Say("no such axis or switch: " + index);
                    else radio.Set(index, value);
                    return true;
                case "unplug" when words.Length == 1:
                    if (radio == null || !radio.added) Say("no radio plugged in");
                    else { InputSystem.RemoveDevice(radio); busyFrames = 1; }
                    return true;
            }
            return false;
        }

        static bool Number(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value) && value >= -1e6f && value <= 1e6f;

        /// <summary>
        /// Prints where the window is when that changes, as the user would see it move.
        /// </summary>
        static void ShowWindow()
        {
            string now = "on " + Screen.mainWindowDisplayInfo.name + ", " + Screen.fullScreenMode + " " + Screen.width + "x" + Screen.height;
            if (now == window) return;
            window = now;
            Say("window " + now);
        }

        static void Say(string text) => Console.WriteLine("[player] " + text);
    }
}

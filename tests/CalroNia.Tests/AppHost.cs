// Test helper: starts the app as stubs/Player does (batch mode, a temporary data folder) and steps
// the player loop with fixed deltas.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CalroNia;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroNia.Tests
{
    public sealed class AppHost : IDisposable
    {
        public const float Delta = 1f / 60f;
        public static readonly string Repo = FindRepo();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "calronia-test-" + Guid.NewGuid().ToString("N"));
        public CalroNiaBootstrap App { get; private set; }

        /// <summary>A fresh player; with start, the app object as the scene would create it, and its first frame.</summary>
        public AppHost(bool start = true, bool batchMode = true)
        {
            this.batchMode = batchMode;
            Boot();
            if (start) Start();
        }
        readonly bool batchMode;

        void Boot()
        {
            ResetStatics();
            EngineLoop.Boot(Data, Path.Combine(Repo, "StreamingAssets"), Path.Combine(Data, "CalroNia_Data"), batchMode, false);
        }

        /// <summary>Closes the app as closing the window does, then starts it again on the same data folder.</summary>
        public void Restart()
        {
            EngineLoop.Quit();
            Boot();
            Start();
        }

        public void Start()
        {
            App = new GameObject("CalroNia").AddComponent<CalroNiaBootstrap>();
            Frame();
        }

        public static string FindRepo()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "src", "CalroNia.csproj"))) return dir;
            throw new DirectoryNotFoundException("repository root");
        }

        /// <summary>Static caches of the project that a new process would start without.</summary>
        static void ResetStatics()
        {
            typeof(Loc).GetField("language", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(Loc).GetField("phrases", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        public void Frame(float delta = Delta) => EngineLoop.Frame(delta);
        public void Run(float seconds) => EngineLoop.Run(seconds, Delta);

        /// <summary>Presses a key for one frame, then releases it.</summary>
        public void Key(string name)
        {
            var key = Keyboard.current.FindKey(name);
            InputSystem.QueueKey(key, true); Frame();
            InputSystem.QueueKey(key, false); Frame();
        }

        public void Hold(string name, float seconds)
        {
            var key = Keyboard.current.FindKey(name);
            InputSystem.QueueKey(key, true); Run(seconds);
            InputSystem.QueueKey(key, false); Frame();
        }

        /// <summary>Clicks the button whose label contains the text, then runs a frame.</summary>
        public void Click(string label)
        {
            Assert.True(UiHost.Click(label), "no active button or field: " + label);
            Frame();
        }

        public string Screen => string.Join("\n", UiHost.ScreenTexts());

        /// <summary>Learns the radio's first four axes as roll, pitch, yaw and throttle by moving each.</summary>
        public void LearnSticks(HidRadio device)
        {
            for (int channel = 0; channel < 4; channel++)
            {
                Assert.True(App.Radio.LearnAxis(channel));
                device.Set(channel, 0.9f); Frame();
                device.Set(channel, 0f); Frame();
                Assert.False(App.Radio.Learning);
            }
        }

        public void Dispose()
        {
            EngineLoop.Clear();
            try { Directory.Delete(Data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

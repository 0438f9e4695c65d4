/*
 * Starts the bundled SITL helper script under Python and relays its progress messages. The
 * constructor finds the script and an interpreter, starts the process and sends one JSON request
 * line on standard input that describes the firmware, settings and configurator ports. Output
 * lines are queued by background reader threads, and the caller polls Next to turn them into Event
 * objects. Dispose closes the input pipe and releases the process. SitlRunInfo and Event mirror
 * the JSON the helper prints, matched by field name.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CalroNia
{
    [Serializable]
    public sealed class SitlRunInfo
    {
        public string engine;
        public string runId;
        public string requestedFile;
        public string binarySha256;
        public string settingsSha256;
        public int rate;
        public string configuratorKind;
        public string configuratorAddress;
        public int configuratorBaud;
    }

    internal sealed class FirmwareLaunch : IDisposable
    {
        [Serializable]
        sealed class Request { public string firmware, settingsPath, configuratorTransport, bridgePort, configuratorPort; public int rate; public bool externalFirmware; }
        /// <summary>
        /// directory defaults to empty, and JsonUtility keeps that value when a message leaves the
        /// field out.
        /// </summary>
        [Serializable]
        internal sealed class Event { public string state, message, directory = ""; public SitlRunInfo run; }
        /// <summary>
        /// The queue is concurrent because the output and error handlers run on reader threads
        /// while Next runs on the caller's thread.
        /// </summary>
        readonly ConcurrentQueue<string> messages = new();
        Process process;
        public bool Exited => process != null && process.HasExited;
        public int ExitCode => process.ExitCode;

        public FirmwareLaunch(FirmwareProfile profile, string settingsPath,
                              bool serial, string bridgePort, string configuratorPort,
                              bool externalFirmware = false)
        {
            string overridePath = Environment.GetEnvironmentVariable("CALRONIA_INSTALL_DIR");
            // CALRONIA_INSTALL_DIR, when set, is searched before AppPaths.SupportRoot, and the
            // first root that holds Scripts/Sitl/run.py wins.
            string[] roots = new[] { overridePath, AppPaths.SupportRoot }.Where(
                path => !string.IsNullOrWhiteSpace(path)).ToArray();
            string script = roots.Select(
                path => Path.Combine(path, "Scripts", "Sitl", "run.py"))
                .FirstOrDefault(File.Exists);
            if (script == null) throw new FileNotFoundException(Loc.T("Не найден помощник запуска SITL (Scripts/Sitl/run.py)."));
            // Goes two levels up from the script's folder to the directory that contains Scripts,
            // which is also where Tools is looked for.
            string application = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(script), "../.."));
            // A marker file in Tools/Sitl flags a build whose SITL runs only on arm64 macOS, so
            // Mac processes on any other architecture stop here.
            if (Application.platform == RuntimePlatform.OSXPlayer &&
                File.Exists(Path.Combine(application, "Tools", "Sitl", "macos-arm64-only")) &&
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                    System.Runtime.InteropServices.Architecture.Arm64)
                throw new NotSupportedException(Loc.T("Встроенный SITL в этой сборке доступен на Apple Silicon."));
            var info = new ProcessStartInfo(FindPython(application))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, StandardInputEncoding = new UTF8Encoding(false),
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
                RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8
            };
            info.ArgumentList.Add(script);
            info.ArgumentList.Add("--managed");
            info.EnvironmentVariables["CALRONIA_DATA_DIR"] = AppPaths.Root;
            info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            process = new Process { StartInfo = info };
            // Standard output lines are queued as they are, while standard error lines are wrapped
            // as error events, so Next sees both in one form. Blank lines are dropped.
            process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) messages.Enqueue(e.Data); };
            process.ErrorDataReceived += (_, e) =>
            { if (!string.IsNullOrWhiteSpace(e.Data))
                messages.Enqueue(JsonUtility.ToJson(new Event { state = "error", message = e.Data }));
            };
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.StandardInput.WriteLine(JsonUtility.ToJson(new Request {
                        firmware = profile.firmware == FirmwareKind.ArduCopter ? "arducopter" : "betaflight",
                        settingsPath = settingsPath, rate = profile.arduStepHz,
                        configuratorTransport = serial ? "serial" : "network",
                        bridgePort = bridgePort, configuratorPort = configuratorPort,
                        externalFirmware = externalFirmware }));
                process.StandardInput.Flush();
            }
            catch { Dispose(); throw; }
        }

        public Event Next()
        {
            while (messages.TryDequeue(out string line))
            {
                // Lines JsonUtility cannot parse are skipped in favour of the next one, and null
                // means the queue is empty.
                try { return JsonUtility.FromJson<Event>(line); } catch (ArgumentException) { }
            }
            return null;
        }
        /// <summary>
        /// Receives the application directory. The candidates are checked in order: CALRONIA_PYTHON,
        /// the bundled Tools/Python interpreter, two common macOS locations, and then each PATH
        /// entry joined with python.exe or python3. The first file that exists is used.
        /// </summary>
        static string FindPython(string supportRoot)
        {
            string overridePath = Environment.GetEnvironmentVariable("CALRONIA_PYTHON");
            bool windows = Application.platform == RuntimePlatform.WindowsPlayer ||
                           Application.platform == RuntimePlatform.WindowsEditor;
            string executable = windows ? "python.exe" : "python3";
            string[] paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator);
            string bundled = Path.Combine(supportRoot, "Tools", "Python",
                windows ? "python.exe" : "bin/python3");
            string result = new[] { overridePath, bundled,
                        "/opt/homebrew/bin/python3", "/usr/local/bin/python3" }
                .Concat(paths.Where(path => !string.IsNullOrWhiteSpace(path))
                             .Select(path => Path.Combine(path, executable)))
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
            if (result == null)
                throw new FileNotFoundException(Loc.T("Для запуска SITL нужен установленный Python 3."));
            return result;
        }
        public void Dispose()
        {
            if (process == null) return;
            // Closing standard input can throw if the process never started or the pipe is already
            // gone, so those two errors are ignored.
            try { process.StandardInput.Close(); } catch (InvalidOperationException) { } catch (IOException) { }
            process.Dispose(); process = null;
        }
    }
}

/*
 * Shows the desktop's open-file dialog and returns the chosen path. On Linux it runs the desktop's
 * file chooser (zenity), on Windows the system dialog through PowerShell, on macOS the AppleScript
 * chooser. A cancelled dialog, or no dialog program on the machine, gives null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CalroNia
{
    internal static class SitlFilePicker
    {
        /// <summary>
        /// extensionsCsv lists the accepted endings without dots, for example
        /// "calronia-license,json,txt".
        /// </summary>
        internal static string OpenFile(string title, string extensionsCsv)
        {
            string[] extensions = (extensionsCsv ?? "").Split(',').Select(e => e.Trim().TrimStart('.'))
                .Where(e => e.Length > 0).ToArray();
            var start = new ProcessStartInfo { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, CreateNoWindow = true };
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    string filter = string.Join(";", extensions.Select(e => "*." + e));
                    start.FileName = "powershell";
                    start.ArgumentList.Add("-NoProfile");
                    start.ArgumentList.Add("-STA");
                    start.ArgumentList.Add("-Command");
                    start.ArgumentList.Add("Add-Type -AssemblyName System.Windows.Forms; " +
                        "$d = New-Object System.Windows.Forms.OpenFileDialog; " +
                        "$d.Title = '" + title.Replace("'", "''") + "'; " +
                        "$d.Filter = '" + filter + "|" + filter + "'; " +
                        "if ($d.ShowDialog() -eq 'OK') { [Console]::OutputEncoding = [Text.Encoding]::UTF8; $d.FileName }");
                    break;
                case RuntimePlatform.OSXPlayer:
                    start.FileName = "osascript";
                    start.ArgumentList.Add("-e");
                    start.ArgumentList.Add("POSIX path of (choose file with prompt \"" + title.Replace("\"", "\\\"") + "\"" +
                        (extensions.Length > 0 ? " of type {" + string.Join(", ", extensions.Select(e => "\"" + e + "\"")) + "}" : "") + ")");
                    break;
                default:
                    start.FileName = "zenity";
                    start.ArgumentList.Add("--file-selection");
                    start.ArgumentList.Add("--title=" + title);
                    if (extensions.Length > 0)
                        start.ArgumentList.Add("--file-filter=" + string.Join(" ", extensions.Select(e => "*." + e)));
                    break;
            }
            try
            {
                using var process = Process.Start(start);
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string path = output.Trim('\r', '\n');
                return process.ExitCode == 0 && path.Length > 0 ? path : null;
            }
            catch (Win32Exception)
            {
                // No dialog program on this machine counts as a cancelled choice.
                return null;
            }
        }
    }
}

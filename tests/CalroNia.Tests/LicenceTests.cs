/*
 * Runs the licence screen against a local RefusingLicenseService. It checks that code requests,
 * sign-in, online activation, the terms gate and file import all end in refusal messages, without
 * granting full access or writing licence files. The service's address reaches the app through an
 * environment variable that is set before each AppHost starts and restored afterwards. xUnit
 * creates a new instance for each test, so each test gets its own service and app.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using CalroNia.LicenseService;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>The licence screen against the refusing licensing service on loopback.</summary>
    public sealed class LicenceTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the service reports through Port.
        /// </summary>
        readonly RefusingLicenseService service = new RefusingLicenseService(0);
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the variable's
        /// value before the constructor overwrites it.
        /// </summary>
        readonly string previousAddress = Environment.GetEnvironmentVariable("CALRONIA_LICENSE_SERVICE");
        readonly AppHost host;

        public LicenceTests()
        {
            Environment.SetEnvironmentVariable("CALRONIA_LICENSE_SERVICE", "http://127.0.0.1:" + service.Port + "/");
            host = new AppHost();
            // Half a second of frames runs before each test begins.
            host.Run(0.5f);
        }

        public void Dispose()
        {
            host.Dispose();
            service.Dispose();
            Environment.SetEnvironmentVariable("CALRONIA_LICENSE_SERVICE", previousAddress);
        }

        /// <summary>Stores the terms acceptance as the terms checkbox would with the legal texts present.</summary>
        internal static void StoreAcceptance()
        {
            // Stores the current TermsVersion as accepted in PlayerPrefs. Tests that call this
            // skip the checkbox, which refuses when the legal texts are absent.
            PlayerPrefs.SetString("calronia.terms.accepted", CalroNiaLicense.TermsVersion);
            PlayerPrefs.Save();
        }

        internal static void Type(AppHost host, string field, string text)
        {
            // The field is found by clicking its placeholder text, and UiHost.Type then types into
            // the focused field.
            host.Click(field);
            Assert.True(UiHost.Type(text));
        }

        /// <summary>Runs frames in real time until the screen shows the text (the HTTP call is real).</summary>
        void WaitFor(string text)
        {
            // The reply comes over real HTTP and is not tied to frame count, so this polls in 10
            // ms steps for up to 15 seconds of wall time. After a timeout, the final assertion
            // names the missing text.
            for (var until = DateTime.UtcNow.AddSeconds(15); !host.Screen.Contains(text) && DateTime.UtcNow < until;)
            {
                Thread.Sleep(10);
                host.Frame();
            }
            Assert.Contains(text, host.Screen);
        }

        [Fact]
        public void CodeRequestSignInAndOnlineActivationAreRefusedByTheService()
        {
            StoreAcceptance();
            host.App.OpenActivation();
            host.Frame();
            Assert.True(host.App.ActivationOpen);
            Type(host, "name@example.com", "pilot@example.com");
            host.Click("Получить код");
            WaitFor("Не удалось отправить код. Повторите попытку позже.");
            Type(host, "••••••", "123456");
            host.Click("Войти / создать аккаунт");
            WaitFor("Код не принят. Проверьте код или запросите новый.");
            Type(host, "AL-", "AL1234567890");
            host.Click("Активировать онлайн");
            // Online activation shows the same refusal text as sign-in, so WaitFor alone would
            // pass at once. This loop first waits until the service has recorded a third request.
            for (var until = DateTime.UtcNow.AddSeconds(15); service.Requests.Count < 3 && DateTime.UtcNow < until;) { Thread.Sleep(10); host.Frame(); }
            WaitFor("Код не принят. Проверьте код или запросите новый.");
            // The expected list shows online activation posting to the same verify endpoint as
            // sign-in.
            Assert.Equal(new[] { "POST /api/v1/account/request", "POST /api/v1/account/verify", "POST /api/v1/account/verify" },
                service.Requests);
            host.Click("Вернуться в демо");
            Assert.False(host.App.ActivationOpen);
            Assert.False(host.App.HasFullAccess);
            // No Licensing folder in the data folder means nothing was stored from the refused
            // attempts.
            Assert.False(Directory.Exists(Path.Combine(host.Data, "Licensing")));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void WithoutTheTextsTheTermsCannotBeAcceptedAndRefuseBeforeAnyRequest()
        {
            host.App.OpenActivation();
            host.Frame();
            // Without the legal texts, the checkbox shows an error and acceptance stays unset.
            host.Click("Я принимаю пользовательское соглашение");
            Assert.Contains("Тексты соглашения отсутствуют или повреждены.", host.Screen);
            Assert.False(CalroNiaLicense.TermsAccepted);
            Type(host, "name@example.com", "pilot@example.com");
            Type(host, "••••••", "123456");
            Type(host, "AL-", "AL1234567890");
            foreach (string action in new[] { "Получить код", "Войти / создать аккаунт", "Активировать онлайн" })
            {
                host.Click(action);
                Assert.Contains("Примите пользовательское соглашение для активации.", host.Screen);
            }
            // The 200 ms pause and one more frame give any request that was sent time to reach the
            // service before its empty log is checked.
            Thread.Sleep(200);
            host.Frame();
            Assert.Empty(service.Requests);
            Assert.False(host.App.HasFullAccess);
        }

        /// <summary>The open-file dialog is a fake zenity first on PATH: it records its arguments and prints the choice, or exits 1.</summary>
        [Fact]
        public void ImportRefusesAnUnsignedChosenFileAndACancelledChoiceChangesNothing()
        {
            StoreAcceptance();
            host.App.OpenActivation();
            host.Frame();
            string bin = Path.Combine(host.Data, "bin"), chosen = Path.Combine(host.Data, "chosen.calronia-license");
            Directory.CreateDirectory(bin);
            // The file has the licence file's JSON shape with a base64 payload, but its signature
            // is not produced by signing, so import must refuse it.
            File.WriteAllText(chosen, "{\"schema\":1,\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schema\":1}")) +
                "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the bin folder first makes the script the program found by that name. The
            // finally block restores PATH even if a click or assertion fails.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                string before = host.Screen;
                // The first script exits with 1, as a cancelled dialog does, and the screen must
                // stay unchanged.
                Zenity(bin, "exit 1");
                host.Click("Выбрать файл лицензии");
                Assert.Equal(before, host.Screen);
                // The second script writes its arguments one per line to an args file, then prints
                // the chosen path as the dialog's answer.
                Zenity(bin, "printf '%s\\n' \"$@\" > '" + bin + "/args'\necho '" + chosen + "'");
                host.Click("Выбрать файл лицензии");
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains("Подпись или содержимое файла недействительны.", host.Screen);
            string[] args = File.ReadAllLines(Path.Combine(bin, "args"));
            Assert.Contains("--file-selection", args);
            Assert.Contains("--file-filter=*.calronia-license *.json *.txt", args);
            Assert.True(host.App.ActivationOpen);
            Assert.False(host.App.HasFullAccess);
            // The refused file is not copied into the Licensing folder.
            Assert.False(File.Exists(Path.Combine(host.Data, "Licensing", "CalroNia.calronia-license")));
        }

        static void Zenity(string bin, string body)
        {
            string script = Path.Combine(bin, "zenity");
            File.WriteAllText(script, "#!/bin/sh\n" + body + "\n");
            // The script gets user read, write and execute permissions so the shell can run it;
            // File.SetUnixFileMode works only on Unix file systems.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}

/*
 * An xUnit collection fixture, created once for every test in the "StandIns" collection. It starts
 * CrmServer.exe and TapiManager.exe under mono, collects their standard output, and waits until
 * each has printed a line containing "hört auf". It also points the BROWSER variable at
 * browser.sh, which logs each opened URL to a temporary file, and offers the shared polling, icon
 * comparison and sign-in answering helpers. Dispose kills both processes, deletes the URL log and
 * stops the directory server if it was started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TapiIncallSocketConnection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TapiCrm.Tests
{
    /// <summary>Starts the CRM and TAPI manager stand-ins once for all tests, and a browser that logs the URLs.</summary>
    public sealed class StandIns : IDisposable
    {
        public const string ServerUrl = "http://localhost:5555/tapi/XRMServices/2011/Organization.svc";
        /// <summary>
        /// Target under which a saved CRM credential is stored; ForgetCredentials deletes it.
        /// </summary>
        public const string CredentialTarget = "Microsoft_CRM_http://localhost:5555/";
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process _crm;
        private readonly Process _tapi;
        private readonly StringBuilder _tapiOutput = new StringBuilder();
        private readonly StringBuilder _crmOutput = new StringBuilder();
        /// <summary>
        /// A fresh GUID per fixture, so a log left by another run cannot be read back.
        /// </summary>
        public readonly string BrowserLog = Path.Combine(Path.GetTempPath(), "tapicrm-browser-" + Guid.NewGuid().ToString("N") + ".log");

        public StandIns()
        {
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Dir, "browser.sh"));
            Environment.SetEnvironmentVariable("BROWSER_LOG", BrowserLog);
            // The URL the CRM process listens on, its data file and its user;
            // SignInAndWaitForGreen answers with the same user name.
            _crm = Start("CrmServer.exe", "http://localhost:5555/ crmdata.xml tapiuser", _crmOutput);
            _tapi = Start("TapiManager.exe", "4711", _tapiOutput);
            WaitFor(() => TapiOutput.Contains("hört auf"), "TAPI-Manager-Stand-in startet nicht");
            // The output is appended on another thread, so it is read under the same lock that
            // Start appends with.
            WaitFor(() => { lock (_crmOutput) return _crmOutput.ToString().Contains("hört auf"); }, "CRM-Stand-in startet nicht");
        }

        private static Process Start(string exe, string args, StringBuilder output)
        {
            // Standard input is redirected so SendFromTapiManager can write to the process;
            // UseShellExecute must be false for redirection.
            var info = new ProcessStartInfo("mono", exe + " " + args)
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            var process = Process.Start(info);
            // The handler runs on a thread-pool thread; a null Data marks end of stream and is
            // skipped.
            process.OutputDataReceived += (s, e) => { if (output != null && e.Data != null) lock (output) output.AppendLine(e.Data); };
            // Without BeginOutputReadLine no OutputDataReceived event is raised.
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>Starts the Active Directory stand-in (slapd) on port 3890 once.</summary>
        public void StartActiveDirectory()
        {
            if (_adStarted) return;
            // The script path climbs four levels from the build directory to stubs; port 3890
            // matches the domain variable the tests set.
            var start = Process.Start(new ProcessStartInfo("sh", Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/ActiveDirectory/start.sh")) + " 3890") { UseShellExecute = false });
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
            _adStarted = true;
        }

        private bool _adStarted;

        public string TapiOutput
        {
            get { lock (_tapiOutput) return _tapiOutput.ToString(); }
        }

        /// <summary>Sends one XML message through the TAPI manager stand-in (its standard input).</summary>
        public void SendFromTapiManager(string xml)
        {
            _tapi.StandardInput.WriteLine(xml);
            _tapi.StandardInput.Flush();
        }

        public string Sample(string name)
        {
            // Trim removes surrounding whitespace, so WriteLine ends each message with exactly one
            // newline.
            return File.ReadAllText(Path.Combine(Dir, "samples", name + ".xml")).Trim();
        }

        public string[] BrowserUrls()
        {
            // Returns an empty array while no URL has been opened and the log does not exist yet.
            return File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : new string[0];
        }

        public static void WaitFor(Func<bool> condition, string message, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before any sleep, so one that already holds returns at
            // once; with the default 20 seconds it is tried about 200 times.
            while (!condition())
            {
                // A failing Assert throws, ending the wait with the given message.
                Assert.True(DateTime.Now < end, message);
                Thread.Sleep(100);
            }
        }

        /// <summary>The placeholder icons differ only in colour: compares the colour of their middle.</summary>
        public static bool SameIcon(System.Drawing.Icon icon, System.Drawing.Icon expected)
        {
            // A null icon, for example one not set yet, counts as different.
            return icon != null && icon.ToBitmap().GetPixel(8, 8) == expected.ToBitmap().GetPixel(8, 8);
        }

        public static void ForgetCredentials()
        {
            // Exceptions are ignored, which covers the case where no credential is stored.
            try { CredentialClass.Delete(CredentialTarget); } catch (Exception) { }
        }

        /// <summary>Answers the next sign-in dialogs one after another: a pair (user, password) with OK, null with Cancel.</summary>
        public static Thread AnswerSignIn(bool remember, params Tuple<string, string>[] answers)
        {
            // A background thread, so a dialog that never comes cannot keep the process alive.
            var thread = new Thread(() =>
            {
                foreach (var answer in answers)
                {
                    CredDialog dialog = null;
                    WaitFor(() => (dialog = Application.OpenForms.OfType<CredDialog>().FirstOrDefault(f => f.Visible)) != null, "Kein Anmeldedialog");
                    dialog.Invoke(new Action(() =>
                    {
                        if (answer == null)
                        {
                            // Setting DialogResult closes a dialog shown with ShowDialog.
                            dialog.DialogResult = DialogResult.Cancel;
                            return;
                        }
                        dialog.txtUsername.Text = answer.Item1;
                        dialog.txtPassword.Text = answer.Item2;
                        dialog.chkRememberMe.Checked = remember;
                        dialog.DialogResult = DialogResult.OK;
                    }));
                    // Waits for this dialog to go away, so the next answer cannot go to the same
                    // dialog again.
                    WaitFor(() => dialog.IsDisposed || !dialog.Visible, "Anmeldedialog bleibt offen");
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        public void Dispose()
        {
            foreach (var process in new[] { _crm, _tapi })
            {
                // Kill throws if a process has already exited, which is ignored here.
                try { process.Kill(); } catch (Exception) { }
            }
            File.Delete(BrowserLog);
            var slapdPid = Path.Combine(Path.GetTempPath(), "tapi-ad-3890", "slapd.pid");
            // The directory server writes its process id to this file; it is only stopped if this
            // fixture started it.
            if (_adStarted && File.Exists(slapdPid)) Process.Start("kill", File.ReadAllText(slapdPid).Trim()).WaitForExit();
        }
    }

    /// <summary>
    /// Binds the collection name used on both test classes to this fixture, so xUnit creates
    /// StandIns once and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}

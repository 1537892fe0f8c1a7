/*
 * Loads OutlookHost.exe from the test directory and runs its entry point on an STA thread, then
 * waits for its window titled "Outlook". The TapiOutlook add-in inside it reads the MSCRMClient
 * registry values, signs in and connects to the TAPI manager process. Its private static fields
 * are read directly by reflection and its instance fields through Globals.TapiOutlook. Static
 * state survives between tests in the same process, so the constructor clears what the previous
 * add-in left. Dispose closes the host window, hides the tray icon and deletes the client key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TapiIncallSocketConnection;
using TapiOutlook2016;
using Xunit;

namespace TapiCrm.Tests
{
    /// <summary>The add-in TapiOutlook run by the example host (stubs/OutlookHost) as Outlook runs it.</summary>
    [Collection("StandIns")]
    public class OutlookTests : IDisposable
    {
        /// <summary>
        /// Full path for Registry.SetValue; DeleteSubKeyTree below uses the same key relative to
        /// HKCU.
        /// </summary>
        private const string ClientKey = @"HKEY_CURRENT_USER\Software\Microsoft\MSCRMClient";
        private readonly StandIns _standIns;
        private Thread _host;
        private Form _outlook;

        public OutlookTests(StandIns standIns)
        {
            _standIns = standIns;
            StandIns.ForgetCredentials();
            // Globals holds one add-in per process, as in Outlook; each test loads it anew
            var globals = typeof(TapiOutlook).Assembly.GetType("TapiOutlook2016.Globals");
            foreach (var name in new[] { "_TapiOutlook", "_factory" })
            {
                // Clearing both fields makes the next host start create a fresh add-in instead of
                // reusing the last one.
                globals.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            // what an earlier add-in's Startup left behind: the registry's web app URL, the version set when ReadRegistryCrmFetch ends
            TapiOutlook.WebAppUrl = null;
            // An empty version is the marker WaitForReadRegistry polls against, so it is reset
            // before each test.
            typeof(TapiOutlook).GetField("_addInVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, string.Empty);
        }

        private static void SetClientRegistry(string serverUrl)
        {
            Registry.SetValue(ClientKey, "CRM_Client_Version", "9.0.2.1000");
            Registry.SetValue(ClientKey, "WebAppURL", "http://localhost:5555/tapi/");
            Registry.SetValue(ClientKey, "UserId", "7a3c2a10-1b2e-4c6d-8e9f-0a1b2c3d0001");
            Registry.SetValue(ClientKey, "ClientAuthOrganizationName", "tapi");
            // The only value the tests vary; ServerUrlMustEndInSvc passes one without the service
            // path.
            Registry.SetValue(ClientKey, "ServerUrl", serverUrl);
        }

        private void StartOutlook()
        {
            _host = new Thread(() => Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutlookHost.exe")).EntryPoint.Invoke(null, null));
            _host.SetApartmentState(ApartmentState.STA);
            _host.Start();
            // Matched by window title; IsHandleCreated is needed before Invoke can be used on the
            // form.
            StandIns.WaitFor(() => (_outlook = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Outlook")) != null && _outlook.IsHandleCreated, "Outlook-Fenster öffnet nicht");
        }

        private void WaitForReadRegistry()
        {
            // Ends once _addInVersion is no longer empty, which happens when ReadRegistryCrmFetch
            // finishes.
            StandIns.WaitFor(() => (string)Field("_addInVersion") != string.Empty, "ReadRegistryCrmFetch endet nicht");
        }

        private static object Field(string name)
        {
            // Static fields only, read from the test thread without marshalling.
            return typeof(TapiOutlook).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private TapiIncallSocketConnection.TapiIncallSocketConnection Connection
        {
            // _connectionObj is an instance field, read from the add-in object that Globals holds.
            get { return (TapiIncallSocketConnection.TapiIncallSocketConnection)typeof(TapiOutlook).GetField("_connectionObj", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Globals()); }
        }

        private static object Globals()
        {
            return typeof(TapiOutlook).Assembly.GetType("TapiOutlook2016.Globals").GetProperty("TapiOutlook", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private bool IconIs(string name)
        {
            var expected = (System.Drawing.Icon)((System.Resources.ResourceManager)Field("_resource")).GetObject(name);
            return StandIns.SameIcon(((NotifyIcon)Field("_notifyIcon")).Icon, expected);
        }

        private void ClickMenu(string text)
        {
            var menu = (ContextMenu)Field("_contextMenu");
            // First throws if no item has this text; the click runs on the host window's thread.
            _outlook.Invoke(new Action(() => menu.MenuItems.Cast<MenuItem>().First(m => m.Text == text).PerformClick()));
        }

        private void StartAndSignIn()
        {
            SetClientRegistry("http://localhost:5555/tapi/XRMServices/2011/Organization.svc");
            // The answering thread starts before the host, so it is already polling when the
            // sign-in dialog appears during startup.
            var answer = StandIns.AnswerSignIn(false, Tuple.Create("tapiuser", "geheim"));
            StartOutlook();
            answer.Join();
            // The add-in's icon resources use lower-case names, unlike the notifier's.
            StandIns.WaitFor(() => IconIs("connected") && ((NotifyIcon)Field("_notifyIcon")).BalloonTipText.EndsWith("Verbunden mit dem TAPI-Manager"), "Symbol wird nicht grün");
        }

        [Fact]
        public void StartupSignsInAndConnects()
        {
            // Only output written after this point is searched, so earlier tests' clients do not
            // count.
            var before = _standIns.TapiOutput.Length;
            StartAndSignIn();
            Assert.Contains("<incallClient>outlook</incallClient>", _standIns.TapiOutput.Substring(before));
            // The expected string has no trailing slash, although the registry's WebAppURL has
            // one.
            Assert.Equal("http://localhost:5555/tapi", TapiOutlook.WebAppUrl.ToString());
        }

        [Fact]
        public void IncallShowsPopupAndOpensRecord()
        {
            StartAndSignIn();
            // Counting the logged URLs first limits the check to URLs opened by this incoming
            // call.
            var before = _standIns.BrowserUrls().Length;
            _standIns.SendFromTapiManager(_standIns.Sample("incall"));
            IncallForm popup = null;
            StandIns.WaitFor(() => (popup = Application.OpenForms.OfType<IncallForm>().FirstOrDefault(f => f.Visible)) != null, "Popup nicht angezeigt");
            StandIns.WaitFor(() => _standIns.BrowserUrls().Skip(before).Contains("http://localhost:5555/tapi/main.aspx?etn=contact&pagetype=entityrecord&navbar=off&newWindow=true&id=9b1d7e2a-0c3f-4e5a-8b6c-7d8e9f0a0002"), "Kontakt nicht geöffnet");
            popup.Invoke(new Action(popup.Close));
        }

        [Fact]
        public void TrayMenuDisconnectConnectAndLog()
        {
            StartAndSignIn();
            ClickMenu("Trennen");
            StandIns.WaitFor(() => IconIs("disconnected"), "Trennen: Symbol wird nicht rot");
            ClickMenu("Verbinden");
            StandIns.WaitFor(() => IconIs("connected"), "Verbinden: Symbol wird nicht grün");

            // The log text is checked right after the click without waiting, so the summary is
            // already there when the handler returns.
            ClickMenu("Log");
            var log = (Form)Field("_formLog");
            Func<string> logText = () => (string)log.Invoke(new Func<object>(() => log.Controls[0].Text));
            Assert.Contains("Die Verbindungsdaten wurden erfolgreich aus der Registry gelesen", logText());
            Assert.Contains("CRM-Server-URL: http://localhost:5555/tapi/XRMServices/2011/Organization.svc", logText());
            _standIns.SendFromTapiManager(_standIns.Sample("ready"));
            StandIns.WaitFor(() => logText().Contains("<tapiaction name=\"ready\">"), "kein Live-Log");
            log.Invoke(new Action(log.Close));
        }

        [Fact]
        public void ClosingOutlookDisconnects()
        {
            StartAndSignIn();
            // Counts the TAPI manager's disconnect lines before closing, so the wait below needs
            // exactly one more.
            var clients = _standIns.TapiOutput.Split('\n').Count(l => l.StartsWith("Client getrennt"));
            _outlook.Invoke(new Action(_outlook.Close));
            // Closing the main window ends the host's message loop, so its thread returns.
            Assert.True(_host.Join(10000), "Host endet nicht");
            // Set to null so Dispose does not close the window a second time.
            _outlook = null;
            StandIns.WaitFor(() => _standIns.TapiOutput.Split('\n').Count(l => l.StartsWith("Client getrennt")) > clients, "Verbindung bleibt bestehen");
        }

        [Fact]
        public void WithoutClientRegistryTheAddInStaysUnconnected()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\MSCRMClient", false);
            StartOutlook();
            WaitForReadRegistry();
            // With the client key gone, reading the registry fails and no connection object is
            // made.
            Assert.False((bool)typeof(TapiOutlook).GetField("_readRegistrySuccess", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Globals()));
            Assert.Null(Connection);
            Assert.True(IconIs("disconnected"));
            // Disconnect without a connection; Invoke passes exceptions back, so the test fails if
            // the handler throws.
            ClickMenu("Trennen");
        }

        [Fact]
        public void ServerUrlMustEndInSvc()
        {
            SetClientRegistry("http://localhost:5555/tapi");
            StartOutlook();
            WaitForReadRegistry();
            // A server URL without the .svc service path gives no connection.
            Assert.Null(Connection);
        }

        public void Dispose()
        {
            if (_outlook != null)
            {
                _outlook.Invoke(new Action(_outlook.Close));
                // Waits up to ten seconds; the result is not checked here.
                _host.Join(10000);
            }
            var notifyIcon = (NotifyIcon)Field("_notifyIcon");
            // The field may be null if the add-in never created the icon.
            if (notifyIcon != null) notifyIcon.Visible = false;
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\MSCRMClient", false);
        }
    }
}

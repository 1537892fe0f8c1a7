/*
 * Runs the notifier's own entry point on an STA thread, finds its FormConfig among the open forms,
 * then drives and inspects it through reflection on private fields and methods. Most reads and
 * calls are marshalled onto the form's UI thread with Invoke. Before each start a test sets the
 * per-user configuration key, the WIF key under HKLM and the two domain environment variables.
 * Dispose clicks the exit menu item, waits for Main to return and resets that same machine state.
 * The StandIns fixture supplies the CRM and TAPI manager processes, the sign-in answering thread,
 * the browser URL log and the polling waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CrmTapiNotifier;
using Microsoft.Win32;
using Xunit;

namespace TapiCrm.Tests
{
    /// <summary>The notifier started as its Main starts it, driven through its tray menu and configuration window.</summary>
    [Collection("StandIns")]
    public class NotifierTests : IDisposable
    {
        /// <summary>
        /// Per-user key holding CrmServer and Organisation; the constructor and Dispose delete its
        /// whole tree, so each test starts without configuration unless it writes one.
        /// </summary>
        private const string ConfigKey = @"Software\Torvarix\CrmTapiNotifier";
        /// <summary>
        /// The tests create this key with its ReferenceAssemblyPath value, or delete it, to switch
        /// between the installed and missing WIF cases; WithoutIdentityFoundationNoConnection
        /// expects the WIF message once it is gone.
        /// </summary>
        private const string WifKey = @"Software\Microsoft\Windows Identity Foundation\Setup\v3.5";
        private readonly StandIns _standIns;
        /// <summary>
        /// Thread that runs Main and its message loop; Dispose joins it after clicking the exit
        /// item.
        /// </summary>
        private Thread _main;
        /// <summary>
        /// Set by StartNotifier; it stays null in a test that never starts the notifier, and
        /// Dispose checks that.
        /// </summary>
        private FormConfig _form;

        public NotifierTests(StandIns standIns)
        {
            _standIns = standIns;
            // Drops a credential saved under CredentialTarget by an earlier test, because each
            // test expects to answer a sign-in dialog.
            StandIns.ForgetCredentials();
            // With false as the second argument, a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);
            // Defaults: WIF present and no directory; single tests switch these before
            // StartNotifier.
            SetWif(true);
            SetAd(false);
        }

        private static void SetWif(bool installed)
        {
            if (installed) Registry.LocalMachine.CreateSubKey(WifKey).SetValue("ReferenceAssemblyPath", @"C:\Program Files\Reference Assemblies\Microsoft\Windows Identity Foundation\v3.5");
            else Registry.LocalMachine.DeleteSubKeyTree(WifKey, false);
        }

        private static void SetAd(bool available)
        {
            // Null removes the variable from the process; when set, the domain points at port
            // 3890, where StartActiveDirectory's directory listens.
            Environment.SetEnvironmentVariable("USERDOMAIN", available ? "localhost:3890" : null);
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", available ? "tapi.local" : null);
        }

        private static void SetRegistry(string server, string organisation)
        {
            // Registry.SetValue creates the key if it is missing, so no CreateSubKey is needed.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", server);
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "Organisation", organisation);
        }

        /// <summary>Runs the notifier's Main on its own thread and waits for its form.</summary>
        private void StartNotifier()
        {
            // Invoke blocks this thread for as long as Main's message loop runs, which is why Main
            // gets a thread of its own.
            _main = new Thread(() => typeof(FormConfig).Assembly.EntryPoint.Invoke(null, null));
            // Windows Forms needs a single-threaded apartment, and that can only be set before
            // Start.
            _main.SetApartmentState(ApartmentState.STA);
            _main.Start();
            // The predicate stores the form it finds; IsHandleCreated is also required, because
            // Control.Invoke, used by Field and the other helpers, needs a window handle.
            StandIns.WaitFor(() => (_form = Application.OpenForms.OfType<FormConfig>().FirstOrDefault()) != null && _form.IsHandleCreated, "Notifier startet nicht");
        }

        /// <summary>
        /// Finds a private instance or static field of FormConfig and reads it on the UI thread; a
        /// static field is read with a null target.
        /// </summary>
        private object Field(string name)
        {
            var field = typeof(FormConfig).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return _form.Invoke(new Func<object>(() => field.GetValue(field.IsStatic ? null : _form)));
        }

        /// <summary>
        /// Unlike Field, it only finds instance fields and sets them directly from the calling
        /// thread, without Invoke.
        /// </summary>
        private void SetField(string name, object value)
        {
            typeof(FormConfig).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_form, value);
        }

        private object Call(string method)
        {
            // Runs a parameterless private instance method on the UI thread and returns its
            // result, or null for a void method.
            return _form.Invoke(new Func<object>(() => typeof(FormConfig).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, null)));
        }

        private void Click(string menuItem)
        {
            var item = (MenuItem)Field(menuItem);
            // Invoke waits until the click handler returns; a handler that opens a modal window is
            // therefore clicked through BeginInvoke in the tests below.
            _form.Invoke(new Action(item.PerformClick));
        }

        private string Balloon
        {
            // The tests tell the connection state by how this text ends.
            get { return ((NotifyIcon)Field("_notifyIcon")).BalloonTipText; }
        }

        private bool IconIs(string name)
        {
            var resource = (System.Resources.ResourceManager)Field("_resource");
            // The expected icon comes from the form's own ResourceManager under the given name,
            // and SameIcon compares the two by colour.
            return StandIns.SameIcon(((NotifyIcon)Field("_notifyIcon")).Icon, (System.Drawing.Icon)resource.GetObject(name));
        }

        private string Text(string control)
        {
            // Field itself calls Invoke; from the UI thread, Control.Invoke runs the delegate at
            // once, so this nesting does not block.
            return (string)_form.Invoke(new Func<object>(() => ((Control)Field(control)).Text));
        }

        private void WaitForConfigurationWindow()
        {
            StandIns.WaitFor(() => (bool)_form.Invoke(new Func<object>(() => _form.Visible)), "Konfigurationsfenster öffnet nicht");
        }

        private void SignInAndWaitForGreen()
        {
            // Join returns once the dialog is answered and closed; only then does the wait for the
            // green icon and the connected balloon begin.
            StandIns.AnswerSignIn(false, Tuple.Create("tapiuser", "geheim")).Join();
            StandIns.WaitFor(() => IconIs("Connected") && Balloon.EndsWith("Verbunden mit dem TAPI-Manager"), "Symbol wird nicht grün");
        }

        [Fact]
        public void FirstStartWithoutConfigurationOpensConfigurationWithReason()
        {
            StartNotifier();
            WaitForConfigurationWindow();
            // With neither registry values nor domain variables set, the window opens on its own
            // and shows why.
            Assert.Equal("Kein CRM-Server konfiguriert (weder in der Registry noch im Active Directory)", Text("lbl_error"));
            Assert.True(IconIs("Disconnected"));

            // Abbrechen hides the window
            _form.Invoke(new Action(((Button)Field("btn_Cancel")).PerformClick));
            // Cancel only hides the form, so it stays in OpenForms for Dispose.
            Assert.False((bool)_form.Invoke(new Func<object>(() => _form.Visible)));
        }

        [Fact]
        public void StartWithConfigurationFromActiveDirectory()
        {
            // Starts the directory on port 3890, which SetAd(true) points the domain variables at.
            _standIns.StartActiveDirectory();
            SetAd(true);
            StartNotifier();
            SignInAndWaitForGreen();
            // With no registry values, the server and the organisation "tapi" both come from the
            // directory and make up this URL.
            Assert.Equal("http://localhost:5555/tapi/XRMServices/2011/Organization.svc", Field("_serverUrl"));
            Assert.Contains("adminDisplayName aus AD - (Org): tapi", (string)Field("_readRegistrySuccessInfo"));
        }

        [Fact]
        public void SavedConfigurationIsWrittenAndConnects()
        {
            StartNotifier();
            WaitForConfigurationWindow();
            // Both text boxes are filled and Save is clicked in one UI call, so the click handler
            // sees both values.
            _form.Invoke(new Action(() =>
            {
                ((TextBox)Field("tb_crmserverurl")).Text = "http://localhost:5555";
                ((TextBox)Field("tb_organisation")).Text = "tapi";
                ((Button)Field("btn_speichern")).PerformClick();
            }));
            SignInAndWaitForGreen();
            // The registry keeps the values as typed, while _serverUrl is built from them: server,
            // "/tapi", then "/XRMServices/2011/Organization.svc".
            Assert.Equal("http://localhost:5555", Registry.GetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", null));
            Assert.Equal("tapi", Registry.GetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "Organisation", null));
            Assert.Equal("http://localhost:5555/tapi/XRMServices/2011/Organization.svc", Field("_serverUrl"));
        }

        [Fact]
        public void TrayMenuStopStartLogAndPages()
        {
            SetRegistry("http://localhost:5555", "tapi");
            StartNotifier();
            SignInAndWaitForGreen();

            // Stop turns the icon red and changes the balloon; Start then reconnects without
            // another sign-in dialog.
            Click("_menuItemAus");
            StandIns.WaitFor(() => IconIs("Disconnected") && Balloon.EndsWith("Nicht mit dem TAPI-Manager verbunden"), "Stop: Symbol wird nicht rot");
            Click("_menuItemEin");
            StandIns.WaitFor(() => IconIs("Connected"), "Start: Symbol wird nicht grün");

            // The tapilineerror sample from the TAPI manager process turns the icon to its Error
            // resource, and the balloon reports the line as not signed in.
            _standIns.SendFromTapiManager(_standIns.Sample("tapilineerror"));
            StandIns.WaitFor(() => IconIs("Error") && Balloon.Contains("nicht angemeldet"), "tapilineerror: Symbol wird nicht gelb");

            // Both menu items open pages through the browser variable's script, which logs each
            // URL to BrowserLog; the wait checks both URLs there.
            Click("_menuItemTelefonieEinstellungen");
            Click("_menuItemProtokollAnsicht");
            StandIns.WaitFor(() => _standIns.BrowserUrls().Contains("http://localhost:5555/tapi/main.aspx?id=3e5b1c20-4d6f-4a8b-9c0d-1e2f3a4b0003&etn=donau_tapiinterface&pagetype=entityrecord")
                && _standIns.BrowserUrls().Any(u => u.Contains("etn=donau_tapiprotocol&pagetype=entitylist")), "Seiten nicht geöffnet");

            // Log: modal log window with the configuration summary, then the live log
            _form.BeginInvoke(new Action(() => Click("_menuItemLog")));
            // Log is clicked through BeginInvoke because the window it opens is modal, and Invoke
            // would not return until it closed.
            FormLog log = null;
            StandIns.WaitFor(() => (log = Application.OpenForms.OfType<FormLog>().FirstOrDefault(f => f.Visible)) != null, "Log-Fenster öffnet nicht");
            // The log text is the first control's text, read on the log window's thread.
            Func<string> logText = () => (string)log.Invoke(new Func<object>(() => log.Controls[0].Text));
            StandIns.WaitFor(() => logText().Contains("CRM-Server-URL: http://localhost:5555/tapi/XRMServices/2011/Organization.svc"), "keine Konfiguration im Log");
            // A message sent after the window opened must appear in it, so the log is live and not
            // only a snapshot.
            _standIns.SendFromTapiManager(_standIns.Sample("ready"));
            StandIns.WaitFor(() => logText().Contains("<tapiaction name=\"ready\">"), "kein Live-Log");
            log.Invoke(new Action(log.Close));
        }

        [Fact]
        public void IncallShowsPopupAtConfiguredCorner()
        {
            SetRegistry("http://localhost:5555", "tapi");
            StartNotifier();
            SignInAndWaitForGreen();
            // The sample's position 4 is replaced by 3; for position 3 the test expects the popup
            // at (40, 40).
            _standIns.SendFromTapiManager(_standIns.Sample("incall").Replace("<popupPosition>4</popupPosition>", "<popupPosition>3</popupPosition>"));
            TapiIncallSocketConnection.IncallForm popup = null;
            StandIns.WaitFor(() => (popup = Application.OpenForms.OfType<TapiIncallSocketConnection.IncallForm>().FirstOrDefault(f => f.Visible)) != null, "Popup nicht angezeigt");
            Assert.Equal(new System.Drawing.Point(40, 40), (System.Drawing.Point)popup.Invoke(new Func<object>(() => popup.Location)));
            popup.Invoke(new Action(popup.Close));
        }

        [Fact]
        public void WithoutIdentityFoundationNoConnection()
        {
            SetWif(false);
            SetRegistry("http://localhost:5555", "tapi");
            StartNotifier();
            // Polled because the notifier's start work runs after the form exists; without WIF no
            // connection object is created.
            StandIns.WaitFor(() => Text("lbl_error") == "Die Windows Identity Foundation ist nicht installiert", "kein WIF-Hinweis");
            Assert.True(IconIs("Disconnected"));
            Assert.Null(Field("_connectionObj"));

            // installed later: Start in the tray menu creates the connection, connects it, and an incoming call shows the popup
            SetWif(true);
            // BeginInvoke returns at once, so the test can go on to answer the sign-in dialog the
            // handler may open; Invoke would wait for the handler itself.
            _form.BeginInvoke(new Action(((MenuItem)Field("_menuItemEin")).PerformClick));
            SignInAndWaitForGreen();
            _standIns.SendFromTapiManager(_standIns.Sample("incall"));
            TapiIncallSocketConnection.IncallForm popup = null;
            StandIns.WaitFor(() => (popup = Application.OpenForms.OfType<TapiIncallSocketConnection.IncallForm>().FirstOrDefault(f => f.Visible)) != null, "Popup nicht angezeigt");
            popup.Invoke(new Action(popup.Close));
        }

        [Fact]
        public void ServerUrlForms()
        {
            StartNotifier();
            WaitForConfigurationWindow();
            // Sets the private inputs, clears the output and calls SetServerUrl, which writes its
            // result to _serverUrl.
            Func<string, string, string> serverUrl = (server, organisation) =>
            {
                SetField("_regServerUrl", server);
                SetField("_organisation", organisation);
                // Cleared so that a result left by the previous case cannot pass as this case's
                // result.
                SetField("_serverUrl", string.Empty);
                Call("SetServerUrl");
                return (string)Field("_serverUrl");
            };
            // Trailing slash dropped, then "/tapi" and the service path appended.
            Assert.Equal("http://crm:5555/tapi/XRMServices/2011/Organization.svc", serverUrl("http://crm:5555/", "tapi"));
            // This https host already names the organisation, so no organisation segment is added.
            Assert.Equal("https://tapi.crm4.dynamics.com/XRMServices/2011/Organization.svc", serverUrl("https://tapi.crm4.dynamics.com", "tapi"));
            // A dotted host without a scheme gets https and no organisation path; a bare name like
            // "crm" gets http and the organisation path.
            Assert.Equal("https://Tapi.example.com/XRMServices/2011/Organization.svc", serverUrl("Tapi.example.com", "tapi"));
            Assert.Equal("http://crm/tapi/XRMServices/2011/Organization.svc", serverUrl("crm", "tapi"));
            // A server URL with its own path yields an empty result and the error text below.
            Assert.Equal("", serverUrl("http://crm/path", "tapi"));
            Assert.StartsWith("Der CRM Server kann nicht identifiziert werden", Text("lbl_error"));
        }

        [Fact]
        public void SaveConfigWritesAndDeletesRegistryValues()
        {
            StartNotifier();
            WaitForConfigurationWindow();
            // Sets the text boxes and the fields SaveConfig reads before calling it, all in one UI
            // call.
            Action<string, string> save = (server, organisation) => _form.Invoke(new Action(() =>
            {
                ((TextBox)Field("tb_crmserverurl")).Text = server;
                ((TextBox)Field("tb_organisation")).Text = organisation;
                SetField("_regServerUrl", server);
                SetField("_organisation", organisation);
                Call("SaveConfig");
            }));
            // The directory's values that SaveConfig compares against; they are set once for all
            // three saves.
            SetField("_adServerUrl", "http://ad:5555");
            SetField("_adOrganisation", "adorg");

            save("http://crm:5555", "tapi");
            Assert.Equal("http://crm:5555", Registry.GetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", null));
            Assert.Equal("tapi", Registry.GetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "Organisation", null));

            // values equal to the directory's are not kept; the key goes with its last value
            save("http://ad:5555", "tapi");
            Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", null));
            // An empty server plus an organisation equal to the directory's leaves no values, and
            // the key itself is deleted.
            save("", "adorg");
            Assert.Null(Registry.CurrentUser.OpenSubKey(ConfigKey));
        }

        [Fact]
        public void ReadConfigPrefersRegistryAndNamesWhatIsMissing()
        {
            _standIns.StartActiveDirectory();
            SetAd(true);
            // Without WIF the notifier's start thread reads the configuration and stops before
            // connecting, so the test can then call ReadConfig itself.
            SetWif(false);
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", "http://crm:1234");
            StartNotifier();
            // the notifier's own Start thread reads the configuration too and ends at the missing WIF
            StandIns.WaitFor(() => { var start = (Thread)Field("_connectionThread"); return start != null && !start.IsAlive; }, "Start-Thread endet nicht");
            SetField("_regServerUrl", null);
            SetField("_organisation", null);
            Call("ReadConfig");
            // The registry server wins, and the missing organisation is taken from the directory.
            Assert.Equal("http://crm:1234", Field("_regServerUrl"));
            Assert.Equal("tapi", Field("_organisation"));

            // Without the directory and with no organisation in the registry, ReadConfig names the
            // missing organisation and reports failure.
            SetAd(false);
            Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ConfigKey, "CrmServer", "http://crm:1234");
            Call("ReadConfig");
            Assert.Equal("Keine Organisation konfiguriert (weder in der Registry noch im Active Directory)", Text("lbl_error"));
            Assert.False((bool)Field("_readRegistrySuccess"));
        }

        public void Dispose()
        {
            if (_form != null)
            {
                // Read while the form still has its handle; Field marshals through Invoke and
                // cannot do so after the notifier has exited.
                var connection = (TapiIncallSocketConnection.TapiIncallSocketConnection)Field("_connectionObj");
                Click("_menuItemBeenden");
                // Main must return within ten seconds of the exit click.
                Assert.True(_main.Join(10000), "Beenden beendet den Notifier nicht");
                // The form is gone by now, so the static tray icon is read directly rather than
                // through Field; it must be hidden after exit.
                Assert.False(((NotifyIcon)typeof(FormConfig).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Visible);
                // Closes the socket of the connection captured above, if one was created.
                if (connection != null) connection.SocketDisconnect();
            }
            Registry.CurrentUser.DeleteSubKeyTree(ConfigKey, false);
            SetWif(true);
            SetAd(false);
        }
    }
}

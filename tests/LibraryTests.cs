/*
 * Drives the TapiIncallSocketConnection library end to end against the StandIns fixture. It covers
 * sign-in through CredDialog and the Windows credential store, the fetch of the TAPI interface
 * settings, the socket handshake with the TAPI manager, a SOAP fetch, fault handling, and the
 * incoming-call popup with its links. Each test gets a new connection whose icon, log and popup
 * events are recorded under locks. The test then polls these lists, the manager's console output
 * and the opened browser URLs with StandIns.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TapiIncallSocketConnection;
using Xunit;
using Connection = TapiIncallSocketConnection.TapiIncallSocketConnection;

namespace TapiCrm.Tests
{
    /// <summary>The library created and joined as the notifier (FormConfig.Start) does it.</summary>
    [Collection("StandIns")]
    public class LibraryTests : IDisposable
    {
        private readonly StandIns _standIns;
        private readonly Connection _connection;
        /// <summary>
        /// Entries are recorded as "colour: message", so a check matches the colour and the text
        /// together.
        /// </summary>
        private readonly List<string> _icons = new List<string>();
        private readonly List<string> _log = new List<string>();
        private readonly List<OpenPopupEventArgs> _popups = new List<OpenPopupEventArgs>();

        public LibraryTests(StandIns standIns)
        {
            _standIns = standIns;
            // xUnit builds this class anew for every test, so this runs before each one.
            StandIns.ForgetCredentials();
            // The second argument reaches the TAPI manager as <organisation> and the fourth as
            // <incallClient>, as SignInFetchAndHandshake checks.
            _connection = new Connection(StandIns.ServerUrl, "tapi", null, "form", "http://localhost:5555", Guid.Empty, "1031");
            _connection.SetRedIco += (s, e) => Record("rot: " + e.Message);
            _connection.SetYellowIco += (s, e) => Record("gelb: " + e.Message);
            _connection.SetGreenIco += (s, e) => Record("grün: " + e.Message);
            _connection.WriteSockMsg += (s, e) => { lock (_log) _log.Add(e.Message); };
            _connection.WriteSockErrorMsg += (s, e) => { lock (_log) _log.Add("Fehler: " + e.Message); };
            // Besides recording the event, the handler calls OpenPopupThread just as the notifier
            // does. Without that call no IncallForm would appear.
            _connection.ShowIncallPopup += (s, e) => { lock (_popups) _popups.Add(e); _connection.OpenPopupThread(e.Parameter); };
        }

        private void Record(string icon)
        {
            lock (_icons) _icons.Add(icon);
        }

        private bool IconSeen(string icon)
        {
            lock (_icons) return _icons.Contains(icon);
        }

        private string Connect()
        {
            // The answering thread is started before FetchTapiInterface, which does not return
            // until sign-in is over. The first argument ticks the remember box, and the tuple
            // gives user name and password. Join makes sure the answer has finished before the
            // socket is opened.
            var answer = StandIns.AnswerSignIn(false, Tuple.Create("tapiuser", "geheim"));
            _connection.FetchTapiInterface();
            answer.Join();
            return _connection.ConnectSocket();
        }

        [Fact]
        public void SignInFetchAndHandshake()
        {
            // Only the output written after this point is searched, so text left by earlier tests
            // cannot satisfy the checks.
            var before = _standIns.TapiOutput.Length;
            var result = Connect();

            // donau_tapimanager comes from the grandparent (P2), donau_inport from the parent (P1)
            Assert.Equal("Verbindung zum TAPI-Manager aufgebaut - Server: localhost - Port: 4711", result);
            // DatasetId, Openphonecallanddataset and WebAppUrl are static and are shared by every
            // connection, while UserId and the other values are per instance.
            Assert.Equal("3e5b1c20-4d6f-4a8b-9c0d-1e2f3a4b0003", Connection.DatasetId);
            Assert.Equal(new Guid("7a3c2a10-1b2e-4c6d-8e9f-0a1b2c3d0001"), _connection.UserId);
            Assert.True(Connection.Openphonecallanddataset);
            Assert.Equal(".", _connection.Dateseperator);
            Assert.Equal("1031", _connection.Userlanguagecode);
            // The base URL passed to the constructor with the organisation name appended as a
            // path.
            Assert.Equal("http://localhost:5555/tapi", Connection.WebAppUrl.ToString().TrimEnd('/'));

            // ack, then the keepalive answer turns the icon green
            StandIns.WaitFor(() => IconSeen("grün: Verbunden mit dem TAPI-Manager"), "kein grünes Symbol");
            Assert.Contains("<organisation>tapi</organisation>", _standIns.TapiOutput.Substring(before));
            Assert.Contains("<incallClient>form</incallClient>", _standIns.TapiOutput.Substring(before));

            // After the green icon, a line error from the manager turns the icon yellow. The
            // message puts the line on its own line.
            _standIns.SendFromTapiManager(_standIns.Sample("tapilineerror"));
            StandIns.WaitFor(() => IconSeen("gelb: Die TAPI-Leitung wurde vom TapiConnector nicht angemeldet:" + Environment.NewLine + "SIP:201"), "kein gelbes Symbol");
        }

        [Fact]
        public void RememberedSignInIsUsedWithoutAsking()
        {
            // True ticks the remember box, so the credential must afterwards be loadable from the
            // store.
            var answer = StandIns.AnswerSignIn(true, Tuple.Create("tapiuser", "geheim"));
            _connection.FetchTapiInterface();
            answer.Join();
            Assert.Equal("tapiuser", CredentialClass.Load(StandIns.CredentialTarget).UserName);

            // a second connection (Start in the tray menu) signs in with the saved credentials, no dialog (one shown is cancelled)
            var second = new Connection(StandIns.ServerUrl, "tapi", null, "form", "http://localhost:5555", Guid.Empty, "1031");
            var fetched = false;
            var asked = false;
            // Polls every 100 ms for a visible CredDialog and cancels it through Invoke on the
            // thread that owns it. Any sign-in dialog therefore ends at once and sets asked. The
            // loop stops once the fetched flag is set after FetchTapiInterface returns.
            var watcher = new System.Threading.Thread(() =>
            {
                while (!fetched)
                {
                    var dialog = Application.OpenForms.OfType<CredDialog>().FirstOrDefault(f => f.Visible);
                    if (dialog != null)
                    {
                        asked = true;
                        dialog.Invoke(new Action(() => dialog.DialogResult = DialogResult.Cancel));
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }) { IsBackground = true };
            watcher.Start();
            second.FetchTapiInterface();
            fetched = true;
            watcher.Join();
            Assert.False(asked, "Anmeldedialog trotz gespeicherter Anmeldung");
            Assert.Equal("Verbindung zum TAPI-Manager aufgebaut - Server: localhost - Port: 4711", second.ConnectSocket());
            second.SocketDisconnect();
        }

        [Fact]
        public void RedirectCheckWithoutAnswerKeepsTheSignedInClient()
        {
            // the web app URL (the Outlook client's WebAppURL) refuses the connection: no HTTP response at all
            var outlook = new Connection(StandIns.ServerUrl, "tapi", new Uri("http://localhost:1/tapi"), "outlook", null, Guid.Empty, "1031");
            var answer = StandIns.AnswerSignIn(false, Tuple.Create("tapiuser", "geheim"));
            outlook.FetchTapiInterface();
            answer.Join();
            Assert.Equal("Verbindung zum TAPI-Manager aufgebaut - Server: localhost - Port: 4711", outlook.ConnectSocket());
            outlook.SocketDisconnect();
        }

        [Fact]
        public void SoapFetchWithIntegratedSignInReturnsTheSelectedRecordsInOrder()
        {
            // The fetch XML is escaped because it travels as text inside the SOAP body. The
            // descending order must put "tapiuser" before "Firma", because 't' sorts after 'F'.
            var fetch = System.Security.SecurityElement.Escape("<fetch><entity name='donau_tapiinterface'><attribute name='donau_name' />"
                + "<filter type='or'><condition attribute='donau_name' operator='eq' value='Firma' /><condition attribute='donau_name' operator='eq' value='tapiuser' /></filter>"
                + "<order attribute='donau_name' descending='true' /></entity></fetch>");
            // Keeps the value elements whose sibling key is donau_name, in document order.
            var names = System.Xml.Linq.XDocument.Parse(_connection.ExecuteSoapFetch(fetch, StandIns.ServerUrl)).Descendants()
                .Where(e => e.Name.LocalName == "value" && (string)e.Parent.Element(e.Name.Namespace + "key") == "donau_name").Select(e => e.Value);
            Assert.Equal(new[] { "tapiuser", "Firma" }, names);
        }

        [Fact]
        public void FaultFromTapiManagerDisconnects()
        {
            Connect();
            StandIns.WaitFor(() => IconSeen("grün: Verbunden mit dem TAPI-Manager"), "kein grünes Symbol");
            // The fault message must give both red icons, and the manager must report that the
            // library closed the socket.
            _standIns.SendFromTapiManager(_standIns.Sample("fault"));
            StandIns.WaitFor(() => IconSeen("rot: Nicht verbunden") && IconSeen("rot: Nicht mit dem TAPI-Manager verbunden"), "kein rotes Symbol");
            StandIns.WaitFor(() => _standIns.TapiOutput.Contains("Client getrennt"), "Verbindung bleibt bestehen");
        }

        [Fact]
        public void RefusedSignInDeletesSavedCredentialsAndAsksAgain()
        {
            // A wrong password is saved first, and the answer thread supplies no credentials. The
            // library must reject the saved credential, delete it, show the dialog again and end
            // with a cancelled sign-in.
            CredentialClass.Create(StandIns.CredentialTarget, "tapiuser", "falsch");
            var answer = StandIns.AnswerSignIn(false, null, null);
            _connection.FetchTapiInterface();
            answer.Join();

            // Load throws once the target is gone, which proves the deletion.
            Assert.ThrowsAny<Exception>(() => CredentialClass.Load(StandIns.CredentialTarget));
            lock (_log)
            {
                Assert.Contains(_log, l => l.StartsWith("Fehler: WhoAmI - FaultException"));
                Assert.Contains(_log, l => l.Contains("Gespeicherte Anmeldeinformationen gelöscht"));
                Assert.Contains(_log, l => l.Contains("Anmeldung abgebrochen"));
            }
            Assert.Equal("Keine Verbindung zum TAPI-Manager", _connection.ConnectSocket());
        }

        [Fact]
        public void IncallShowsPopupAndOpensPages()
        {
            Connect();
            StandIns.WaitFor(() => IconSeen("grün: Verbunden mit dem TAPI-Manager"), "kein grünes Symbol");
            // Counts the URLs already opened, so the checks below look only at those caused by
            // this call.
            var before = _standIns.BrowserUrls().Length;
            _standIns.SendFromTapiManager(_standIns.Sample("incall"));

            StandIns.WaitFor(() => { lock (_popups) return _popups.Count == 1; }, "kein Popup-Ereignis");
            var parameter = _popups[0].Parameter;
            Assert.Equal(new[] { "0711123456", "201", "call-0001" }, new[] { parameter.callerNumber, parameter.calledNumber, parameter.callIdentity });
            Assert.Equal(new[] { 360, 200, 20, 4 }, new[] { parameter.popupWidth, parameter.popupHeight, parameter.popupTimeout, parameter.popupPosition });
            Assert.Equal("201", parameter.content.PopupLine);
            Assert.Equal(2, parameter.content.Count);

            // openPhonecall 946410005 with openPhonecallAndDataset: the contact is opened (it wins over the account), no phone call
            const string contact = "http://localhost:5555/tapi/main.aspx?etn=contact&pagetype=entityrecord&navbar=off&newWindow=true&id=9b1d7e2a-0c3f-4e5a-8b6c-7d8e9f0a0002";
            // Opened automatically with the incoming call, without any click.
            StandIns.WaitFor(() => _standIns.BrowserUrls().Skip(before).Contains(contact), "Kontakt nicht geöffnet");

            IncallForm popup = null;
            // The assignment inside the predicate keeps the form that was found for the checks
            // below.
            StandIns.WaitFor(() => (popup = Application.OpenForms.OfType<IncallForm>().FirstOrDefault(f => f.Visible)) != null, "Popup nicht angezeigt");
            var links = new List<LinkLabel>();
            // The popup's controls belong to its UI thread, so they are read through Invoke.
            popup.Invoke(new Action(() =>
            {
                Assert.Equal(new Size(360, 200), popup.ClientSize);
                Assert.Equal(40, popup.Top);
                // LinkLabel derives from Label, so the filter is needed to get the header rather
                // than a record link.
                Assert.Contains("0711123456", popup.Controls.OfType<Label>().First(l => !(l is LinkLabel)).Text);
                links.AddRange(AllControls(popup).OfType<LinkLabel>());
            }));
            // AllControls yields each row's links in order: the account's name, its phone-call
            // link, then the contact with its parent, and its phone-call link.
            Assert.Equal(new[] { "Muster GmbH", "Telefonanruf", "Max Muster (Muster GmbH)", "Telefonanruf" }, links.Select(l => l.Text));

            // a click on the account's name opens the account (once, also after an earlier popup), on the contact's phone-call link a phone call for it
            _standIns.SendFromTapiManager(_standIns.Sample("incall"));
            StandIns.WaitFor(() => Application.OpenForms.OfType<IncallForm>().Any(f => f.Visible && f != popup), "zweites Popup nicht angezeigt");
            // The second popup is told apart as the visible IncallForm that is not the first one.
            popup = Application.OpenForms.OfType<IncallForm>().First(f => f.Visible && f != popup);
            popup.Invoke(new Action(() => { links.Clear(); links.AddRange(AllControls(popup).OfType<LinkLabel>()); Click(links[0]); }));
            // Built from the contact URL by swapping the entity name and the last id digits.
            var account = contact.Replace("contact", "account").Replace("0002", "0001");
            StandIns.WaitFor(() => _standIns.BrowserUrls().Contains(account), "Firma nicht geöffnet");
            // The pause gives any duplicate "Datensatz öffnen" entry time to arrive before
            // Assert.Single checks for exactly one.
            System.Threading.Thread.Sleep(500);
            lock (_log) Assert.Single(_log, "Datensatz öffnen: " + account);
            // Index 3 is the contact's phone-call link.
            popup.Invoke(new Action(() => Click(links[3])));
            // %253d is "%3d" encoded once more, so after two rounds of decoding the partyid is
            // followed by "=".
            StandIns.WaitFor(() => _standIns.BrowserUrls().Any(u => u.Contains("main.aspx?etc=4210") && u.Contains("partyid%253d9b1d7e2a-0c3f-4e5a-8b6c-7d8e9f0a0002")), "Telefonanruf nicht geöffnet");
            popup.Invoke(new Action(popup.Close));
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            // Depth-first, each control followed by its descendants, because the links sit two
            // FlowLayoutPanels deep.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
        }

        private static void Click(LinkLabel link)
        {
            // Calls the protected OnLinkClicked through reflection to raise LinkClicked as a mouse
            // click would, using the first link area. Callers run it on the popup's thread through
            // Invoke.
            typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        public void Dispose()
        {
            // xUnit disposes the instance after each test, so the socket is closed before the next
            // test connects.
            _connection.SocketDisconnect();
        }
    }
}

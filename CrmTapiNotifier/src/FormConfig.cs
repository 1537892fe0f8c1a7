/*
 * Runs a tray-resident configuration window that finds the server URL and organisation, keeps a
 * socket-based telephony connection alive and reflects its state in a tray icon and a log window.
 * On first display the form hides itself and starts a background STA thread that reads the
 * per-user registry, falls back to Active Directory, and builds the organisation service URL. With
 * a URL and organisation it creates a TapiIncallSocketConnection whose events drive the icon
 * colour, the log and incoming-call popups; without them it shows the form. Worker threads reach
 * the controls only through the InvokeRequired setters. Saving the form disconnects, persists the
 * values, rebuilds the URL and starts the thread again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using System.Text;
using System.DirectoryServices;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Win32;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Drawing;

using TapiIncallSocketConnection;

// ReSharper disable once CheckNamespace
namespace CrmTapiNotifier
{
	/// <summary>
	/// Stays hidden while running and is shown again only for configuration or errors. Closing it
	/// with the window button only hides it; the application ends only through the tray menu's exit
	/// item or when Windows ends the session.
	/// </summary>
	public class FormConfig : Form
	{
		#region dll import

		/// <summary>
		/// Called with -1 for both sizes after the protocol view closes, which asks Windows to trim
		/// the process working set.
		/// </summary>
		[DllImport("KERNEL32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

		[DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentProcess", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// Both cookie imports work on the WinINet cookie store that the system's web browser
		/// control uses; the read is used by GetUriCookieContainer.
		/// </summary>
		[DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
	    public static extern bool InternetSetCookie(String lpszUrlName, String lbszCookieName, String lpszCookieData);

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookie(string url, string cookieName, StringBuilder cookieData, ref int size);

        /// <summary>
        /// Declared for moving a native window by handle; nothing in this class calls it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

	    #endregion dll import

		/// <summary>
		/// Windows asks each top-level window with this message whether the session may end;
		/// WndProc only notes it in the flag below.
		/// </summary>
		private const int WmQueryendsession = 0x0011;//17
		/// <summary>
		/// Static because WndProc sets it and FormConfigFormClosing reads and resets it during the
		/// same shutdown close.
		/// </summary>
		private static bool _systemShutdown;
        
		/// <summary>
		/// Name of the per-user registry subkey that holds the CrmServer and Organisation values;
		/// SaveConfig also deletes the subkey when it ends up empty.
		/// </summary>
		private const string Saveregistrykey = "CrmTapiNotifier";

		//SocketArbeitsobjekt
		private TapiIncallSocketConnection.TapiIncallSocketConnection _connectionObj;

		/// <summary>
		/// Set only by the exit menu item; OnClosing uses it to tell a real exit from a close that
		/// should just hide the window.
		/// </summary>
		private bool _close;
		/// <summary>
		/// Static log window that WriteLog, SetLog and ClearLog write into; created in
		/// FormConfigShown and recreated each time ShowLog opens it.
		/// </summary>
		private static FormLog _formLog;
		/// <summary>
		/// True only when ReadConfig found both a server and an organisation; FormLogShown uses it
		/// to choose between the config summary and an error line.
		/// </summary>
		private bool _readRegistrySuccess;
        private string _readRegistrySuccessInfo;
        private Form _datasetForm;
        private Form _protocolViewForm;

		/// <summary>
		/// Full organisation service endpoint built by SetServerUrl from _regServerUrl and
		/// _organisation; stays empty when the entered server cannot be parsed.
		/// </summary>
		private string _serverUrl = string.Empty;
		/// <summary>
		/// Server as entered or stored (registry, Active Directory or text box); SetServerUrl trims
		/// trailing slashes from it in place.
		/// </summary>
		private string _regServerUrl = string.Empty;
		private string _organisation = string.Empty;

		/// <summary>
		/// Values last read from Active Directory; SaveConfig compares the text boxes with them so
		/// that AD-supplied values are not copied into the registry.
		/// </summary>
		private string _adServerUrl = string.Empty;
		private string _adOrganisation = string.Empty;
        private string _crmUrl;

        /// <summary>
        /// Handed to the connection object's constructor; stays Guid.Empty unless another caller
        /// sets it.
        /// </summary>
        public System.Guid UserId = System.Guid.Empty;
		public struct LogParams
		{
			public string RegisterInfo;
			public string ConnectInfo;
		}
        
		/// <summary>
		/// Owns the tray icon so that the icon lives as long as this container; separate from the
		/// designer's components field below.
		/// </summary>
		private IContainer _components;

		private static ResourceManager _resource;
		private static ResourceManager _resourceManager;
		/// <summary>
		/// The tray icon, its menu and items are static, so only one set exists for the process and
		/// event handlers from any thread reach the same icon.
		/// </summary>
		private static NotifyIcon _notifyIcon;
		private static ContextMenu _contextMenu;
		private static MenuItem _menuItemEin;
		private static MenuItem _menuItemAus;
		private static MenuItem _trennlinie1;
		private static MenuItem _trennlinie2;
		private static MenuItem _menuItemLog;
		private static MenuItem _menuItemBeenden;
		private static MenuItem _menuItemConfig;
        private static MenuItem _menuItemTelefonieEinstellungen;
        private static MenuItem _menuItemProtokollAnsicht;
        private Thread _connectionThread;
		/// <summary>
		/// Decides whether a left click on the tray icon shows the balloon; cleared while the
		/// context menu or a balloon is open and set again by menu clicks and balloon close.
		/// </summary>
		private bool _allowTip;
		/// <summary>
		/// True while the log window is open; NewConnect passes it on as paramLog "1" or "0".
		/// </summary>
		private bool _log;
		private IContainer components;
		private Label lbl_crmserverurl;
		private Label lbl_organisation;
		private TextBox tb_crmserverurl;
		private TextBox tb_organisation;
		private Button btn_speichern;
		private Button btn_Cancel;
		private Label lbl_error;
		private GroupBox groupBox1;
		/// <summary>
		/// Public thread field that no code in this class starts or reads.
		/// </summary>
		public Thread LogThread;

		public FormConfig()
		{
			// Designer controls are created first so that later failures in the tray setup still
			// leave a usable form.
			InitializeComponent();
			try
			{
				//Resourcemanager initialisieren
                _resourceManager = new ResourceManager("CrmTapiNotifier.TapiNotifier", Assembly.GetExecutingAssembly());

				// Tray menu built in code rather than in the designer; each Index set below
				// matches the item's position in the AddRange array, from 0 for start to 8 for
				// exit.
				_components = new Container();
				_contextMenu = new ContextMenu();
				_contextMenu.Popup += ContextMenuPopup;
				_menuItemEin = new MenuItem();//start
				_menuItemAus = new MenuItem();//stop
				_trennlinie1 = new MenuItem();
				_trennlinie2 = new MenuItem();
				_menuItemLog = new MenuItem();//log
                _menuItemProtokollAnsicht = new MenuItem();
                _menuItemBeenden = new MenuItem();//close
				_menuItemConfig = new MenuItem();//config
				_menuItemTelefonieEinstellungen = new MenuItem(); 
                // contextMenu1
				_contextMenu.MenuItems.AddRange(new[] { _menuItemEin, _menuItemAus, _trennlinie1, _menuItemLog, _menuItemProtokollAnsicht, _menuItemTelefonieEinstellungen, _menuItemConfig, _trennlinie2, _menuItemBeenden });
				// menuItemEin
				_menuItemEin.Index = 0;
				// menuItemAus
				_menuItemAus.Index = 1;
				// trennlinie1
				_trennlinie1.Index = 2;
				// menuItemLog
				_menuItemLog.Index = 3;
                // menuItemProtokollAnsicht
                _menuItemProtokollAnsicht.Index = 4;
                // menuItemTelefonieEinstellungen
				_menuItemTelefonieEinstellungen.Index = 5;
                // menuItemConfig
				_menuItemConfig.Index = 6;
				// trennlinie2
				_trennlinie2.Index = 7;
				// menuItemBeenden
				_menuItemBeenden.Index = 8;
				// menuItemEin
				_menuItemEin.Text = _resourceManager.GetString("Start");
				// menuItemAus
				_menuItemAus.Text = _resourceManager.GetString("Stop");
				// trennlinies
				_trennlinie1.Text = "-";
				// A MenuItem whose text is a single dash is drawn as a separator line.
				_trennlinie2.Text = "-";
				// menuItemLog //Log
				_menuItemLog.Text = _resourceManager.GetString("Log");
                // menuItemProtokollAnsicht
                _menuItemProtokollAnsicht.Text = _resourceManager.GetString("TapiProtokolle");
				// menuItemBeenden
				_menuItemBeenden.Text = _resourceManager.GetString("Beenden");
				// menuItemConfig
				_menuItemConfig.Text = _resourceManager.GetString("Konfiguration");
				// Menu texts come from the TapiNotifier string resources, so a missing key gives a
				// null (blank) item text rather than an exception.
				_menuItemTelefonieEinstellungen.Text = _resourceManager.GetString("TelefonieEinstellungen");
				// menuItemEin
				_menuItemEin.Click += MenuItemConnectClick;
				_menuItemAus.Click += MenuItemDisconnectClick;
				_menuItemLog.Click += MenuItemLogClick;
                _menuItemBeenden.Click += MenuItemBeendenClick;
				_menuItemConfig.Click += MenuItemConfigClick;
				_menuItemTelefonieEinstellungen.Click += MenuItemTapiDatasetClick;
                _menuItemProtokollAnsicht.Click += MenuItemProtokollAnsicht_Click;
				//NotifyIcon
				_notifyIcon = new NotifyIcon(_components);
				_notifyIcon.BalloonTipText = "TapiNotifier";
                _notifyIcon.MouseClick += NotifyIconMouseClick;
                _notifyIcon.BalloonTipShown += NotifyIconBalloonTipShown;
                _notifyIcon.BalloonTipClosed += NotifyIconBalloonTipClosed;

				// Icons come from a second resource set; the Disconnected icon is shown until the
				// connection reports another state through the Set*Icon methods.
				_resource = new ResourceManager("CrmTapiNotifier.TapiRessourcen", Assembly.GetExecutingAssembly());
				_notifyIcon.Icon = (Icon)_resource.GetObject("Disconnected");
				_notifyIcon.ContextMenu = _contextMenu;
				_notifyIcon.Visible = true;
				// The balloon may show on the first click; logging starts off until the log window
				// is opened.
				_allowTip = true;
				_log = false;
			}
			catch (Exception ex)
			{
				// At this point the log window does not exist yet, so WriteLog skips the message
				// and it is not shown anywhere.
				WriteErrorLog(@"init ResourceManager" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
			}
		}


        /// <summary>
        /// The protocol list opens on its own STA thread so the tray's UI thread is not blocked
        /// while the connection object shows the page.
        /// </summary>
        private void MenuItemProtokollAnsicht_Click(object sender, EventArgs e)
        {
            _allowTip = true;
            var extThread = new Thread(OpenProtocolView);
            extThread.SetApartmentState(ApartmentState.STA);
            extThread.Start();
        }

        /// <summary>
        /// A click shows the balloon only while _allowTip is set; otherwise the click is written to
        /// the log along with the current balloon text.
        /// </summary>
        private void NotifyIconMouseClick(object sender, MouseEventArgs e)
        {
            if (_allowTip)
            {
                // The argument is the display timeout in milliseconds; Windows applies its own
                // limits to how long the balloon stays visible.
                _notifyIcon.ShowBalloonTip(3);
            }
            else
            {
                WriteLog("NotifyIconMouseClick - allowTip: " + _allowTip + Environment.NewLine + _notifyIcon.BalloonTipText + Environment.NewLine, Color.Black);
            }
        }

	    /// <summary>
	    /// Opening the context menu suppresses the balloon so it does not cover the menu.
	    /// </summary>
	    private void ContextMenuPopup(object sender, EventArgs e)
        {
            _allowTip = false;
        }

        private void NotifyIconBalloonTipClosed(object sender, EventArgs e)
        {
            _allowTip = true;
        }

        /// <summary>
        /// While a balloon is up a further click does not start another; BalloonTipClosed sets the
        /// flag again.
        /// </summary>
        private void NotifyIconBalloonTipShown(object sender, EventArgs e)
        {
            _allowTip = false;
        }

        /// <summary>
        /// The message is only recorded and then passed on unchanged, so Windows still gets the
        /// normal answer to the shutdown query.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmQueryendsession)
            {
                _systemShutdown = true;
            }
            base.WndProc(ref m);
        }

		//delegate - SetCrmServer
		private delegate void SetcrmServerCallback(string text);
		/// <summary>
		/// The setters below may be called from the connection thread; when InvokeRequired is true
		/// they call themselves again on the UI thread through Invoke and block until it returns,
		/// so callers see the control updated afterwards.
		/// </summary>
		private void SetCrmServer(string text)
		{
			if (tb_crmserverurl.InvokeRequired)
			{
				SetcrmServerCallback setcrmServer = SetCrmServer;
				Invoke(setcrmServer, new object[] { text });
			}
			else
			{
				tb_crmserverurl.Text = text;
			}
		}
		//delegate - SetOrganisation
		private delegate void SetorganisationCallback(string text);
		private void SetOrganisation(string text)
		{
			if (tb_organisation.InvokeRequired)
			{
				SetorganisationCallback setOrganisation = SetOrganisation;
				Invoke(setOrganisation, new object[] { text });
			}
			else
			{
				tb_organisation.Text = text;
			}
		}
		//delegate - SetErrorLabel
		private delegate void SeterrorLabelCallback(string text);
		private void SetErrorLabel(string text)
		{
			if (lbl_error.InvokeRequired)
			{
				SeterrorLabelCallback seterrorLabel = SetErrorLabel;
				Invoke(seterrorLabel, new object[] { text });
			}
			else
			{
				lbl_error.Text = text;
			}
		}
		//delegate - Form.Show
		private delegate void SetShowCallback(string msg);
		/// <summary>
		/// Shows the form and, for a non-empty message, writes it to the error label first; an
		/// empty message leaves the earlier label text in place.
		/// </summary>
		private void SetShow(string msg)
		{
			if (InvokeRequired)
			{
				SetShowCallback setShow = SetShow;
				Invoke(setShow, new object[] { msg });
				return;
			}

			if (!string.IsNullOrEmpty(msg))
				SetErrorLabel(msg);
			Show();
		}
		//delegate - Form.WindowState = Normal
		private delegate void SetWindowStateCallback();
		/// <summary>
		/// Needed because the designer starts the form minimized; Show alone would leave it as a
		/// taskbar button.
		/// </summary>
		private void SetWindowState()
		{
			if (InvokeRequired)
			{
				SetWindowStateCallback setWindowState = SetWindowState;
				Invoke(setWindowState, new object[] { });
			}
			else
			    WindowState = FormWindowState.Normal;
		}

        /// <summary>
        /// Opens the configuration record page on its own STA thread, like the protocol view.
        /// </summary>
        private void MenuItemTapiDatasetClick(object sender, EventArgs e)
        {
            _allowTip = true;
            var extThread = new Thread(OpenUserDataset);
            extThread.SetApartmentState(ApartmentState.STA);
            extThread.Start();
        }

        /// <summary>
        /// Does nothing when no connection exists yet, because the page URL is taken from the
        /// connection's static WebAppUrl and DatasetId.
        /// </summary>
        private void OpenUserDataset()
        {
            ExtendedWebBrowser extWebBrowser = new ExtendedWebBrowser();
            extWebBrowser.Closing += ExtWebBrowserClosing;
            if (_connectionObj != null)
            {
                string serverUrl = TapiIncallSocketConnection.TapiIncallSocketConnection.WebAppUrl.ToString();
                _crmUrl = serverUrl;

                serverUrl = serverUrl.TrimEnd(new char[] { '/' });
                string datasetUrl = serverUrl + "/main.aspx?id=" + TapiIncallSocketConnection.TapiIncallSocketConnection.DatasetId + "&etn=donau_tapiinterface&pagetype=entityrecord";

                WriteLog("TapiInterface-Datensatz oeffnen: " + datasetUrl + Environment.NewLine, Color.Black);

                _connectionObj.OpenDataset(datasetUrl);
            }
        }

        private void DatasetFormClosed(object sender, EventArgs e)
        {
            try
            {
                if (_datasetForm != null)
                    _datasetForm.Dispose();
            }
            catch (Exception ex)
            {
                WriteErrorLog("datasetForm_Closed - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Each browser window's Closing event closes and forgets both dialog references, whichever
        /// window is closing.
        /// </summary>
        private void ExtWebBrowserClosing(object sender, EventArgs e)
        {
            try
            {
                if (_datasetForm != null)
                {
                    _datasetForm.Close();
                    _datasetForm = null;
                }
                if (_protocolViewForm != null)
                {
                    _protocolViewForm.Close();
                    _protocolViewForm = null;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("extWebBrowser_Closing - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Same path as OpenUserDataset, but it opens a fixed list view of protocol records, which
        /// the connection object shows through OpenProtocol.
        /// </summary>
        private void OpenProtocolView()
        {
            ExtendedWebBrowser extWebBrowser = new ExtendedWebBrowser();
            extWebBrowser.Closing += ExtWebBrowserClosing;
            if (_connectionObj != null)
            {
                string serverUrl = TapiIncallSocketConnection.TapiIncallSocketConnection.WebAppUrl.ToString();
                _crmUrl = serverUrl;
                serverUrl = serverUrl.TrimEnd(new char[] { '/' });
                string viewUrl = serverUrl + "/main.aspx?etn=donau_tapiprotocol&pagetype=entitylist&viewid=%7b09A3AF86-983C-DF11-9AC9-00155D007C09%7d&viewtype=1039";

                WriteLog("TapiProtokoll-Ansicht oeffnen: " + viewUrl + Environment.NewLine, Color.Black);

                _connectionObj.OpenProtocol(viewUrl);
            }
        }

        /// <summary>
        /// After the view form is disposed, a full collection followed by the working-set trim
        /// gives back the memory the page used; the call's result is written to the log.
        /// </summary>
        private void ProtokollViewFormClosed(object sender, EventArgs e)
        {
            try
            {
                if (_protocolViewForm != null)
                {
                    _protocolViewForm.Dispose();
	                GC.Collect();
	                var helpb = SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
	                this.WriteLog("ProtokollViewFormClosed - Arbeitsspeicher bereinigt: " + helpb, Color.Black);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("datasetForm_Closed - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
        }


		#region Form-Start
		/// <summary>
		/// Starts the background connection thread; if one exists that is not plainly running it is
		/// aborted and replaced, and a thread that is still running is left alone, so two
		/// connection threads never run Start at once.
		/// </summary>
		private void StartConnectionThread()
		{
            try
            {
                if (_connectionThread != null)
                {
                    WriteLog("StartConnectionThread - ThreadState: " + _connectionThread.ThreadState + " - isAlive: " + _connectionThread.IsAlive, Color.Black);
                    // The Background bit is masked out because IsBackground is always set on this
                    // thread; for example Stopped|Background becomes Stopped, which is not
                    // Running, so a new thread is started.
                    if ((_connectionThread.ThreadState & ~System.Threading.ThreadState.Background) != System.Threading.ThreadState.Running)
                    {
                        try
                        {
                            this._connectionThread.Abort();
                            this.WriteLog("alter ConnectionThread - Abort erfolgreich", Color.Black);
                        }
                        catch (Exception ex)
                        {
                            this.WriteErrorLog("StartConnectionThread - Abort" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                        }
                        _connectionThread = new Thread(Start);
                        // STA is set before Start because the apartment cannot change after a
                        // thread starts; the connection code opens windows from this thread.
                        _connectionThread.SetApartmentState(ApartmentState.STA);
                        // Background so that the thread does not keep the process alive after the
                        // tray exit.
                        _connectionThread.IsBackground = true;
                        _connectionThread.Start();
                    }
                }
                else
                {
                    _connectionThread = new Thread(Start);
                    _connectionThread.SetApartmentState(ApartmentState.STA);
                    _connectionThread.IsBackground = true;
                    _connectionThread.Start();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("StartConnectionThread" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
		}

		/// <summary>
		/// Runs on the connection thread: reads configuration, builds the service URL, then either
		/// shows the form for input or builds and connects the socket connection.
		/// </summary>
		private void Start()
		{
			WriteLog("Connection-Thread gestartet " + Environment.NewLine, Color.Black);
			ReadConfig();		//reading registry
			SetServerUrl();
			// With no usable URL or organisation, the form is shown with the stored values so the
			// user can correct them, and no connection is built.
			if (string.IsNullOrEmpty(_serverUrl) || string.IsNullOrEmpty(_organisation))
			{
				_notifyIcon.Text = string.Empty;
				SetCrmServer(_regServerUrl);
				SetOrganisation(_organisation);
				SetShow(string.Empty);
				SetWindowState();
			}
			else
			{
				try
				{
					// Without the Windows Identity Foundation assemblies the connection cannot be
					// built, so the thread stops with a red icon and the form shown with the
					// message.
					if (!CheckIdentityFoundation())
					{
						WriteErrorLog("Die Windows Identity Foundation ist nicht installiert");
						SetRedIcon("Die Windows Identity Foundation ist nicht installiert");

						SetShow("Die Windows Identity Foundation ist nicht installiert");
						return;
					}
					else
					{
						WriteLog("Die Windows Identity Foundation ist installiert", Color.Blue);
						// The constructor receives both the built service URL and the server as
						// entered, plus the installed UI culture's LCID as a string.
						_connectionObj = new TapiIncallSocketConnection.TapiIncallSocketConnection(_serverUrl, _organisation, null, "form", this._regServerUrl, this.UserId, CultureInfo.InstalledUICulture.LCID.ToString());

						WriteLog("connectionObj initialisiert", Color.Blue);

						if (_connectionObj != null)
						{
							_connectionObj.SetRedIco += ConnectionObjSetRedIco;
							_connectionObj.SetYellowIco += ConnectionObjSetYellowIco;
							_connectionObj.SetGreenIco += ConnectionObjSetGreenIco;
							_connectionObj.WriteSockMsg += TapiIncallSocketConnectionWriteSockMsg;
							_connectionObj.WriteSockErrorMsg += TapiIncallSocketConnectionWriteSockErrorMsg;
							WriteLog("connectionObj - ShowIncallPopup angehangen", Color.Blue);
							_connectionObj.ShowIncallPopup += ConnectionObjShowIncallPopup;
						    _connectionObj.ClearLog += _connectionObj_ClearLog;

							// The static events stay subscribed across connection objects, so the
							// handlers are removed before being added again; without this every
							// restart would add another copy and each static message would be
							// logged more than once.
							TapiIncallSocketConnection.TapiIncallSocketConnection.WriteSockErrMsg -= TapiIncallSocketConnectionWriteSockErrMsg;
							TapiIncallSocketConnection.TapiIncallSocketConnection.WriteStaticSockMsg -= TapiIncallSocketConnectionWriteSockInfoMsg;
							TapiIncallSocketConnection.TapiIncallSocketConnection.WriteSockErrMsg += TapiIncallSocketConnectionWriteSockErrMsg;
							TapiIncallSocketConnection.TapiIncallSocketConnection.WriteStaticSockMsg += TapiIncallSocketConnectionWriteSockInfoMsg;

							string helpStr = "Die Verbindung zum TapiManager soll aufgebaut werden";
							SetRedIcon(helpStr);

							// Reads the interface settings before the socket is opened;
							// ConnectSocket's returned text then replaces the startup balloon
							// text.
							_connectionObj.FetchTapiInterface();

							helpStr = _connectionObj.ConnectSocket();
							SetRedIcon(helpStr);
						}
					}
				}

				catch (WebException)
				{
					_notifyIcon.Text = Properties.Resources.CRMServeristnichterreichbar;
					WriteErrorLog(Properties.Resources.CRMServeristnichterreichbar);
					SetErrorLabel(Properties.Resources.CRMServeristnichterreichbar);
					SetCrmServer(_regServerUrl);
					SetOrganisation(_organisation);
					SetShow(string.Empty);
					SetWindowState();
				}
				catch (Exception ex)
				{
					WriteErrorLog("Start" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}
			}
		}
        private void _connectionObj_ClearLog(object sender, EventArgs e)
        {
            ClearLog();
        }

        /// <summary>
        /// Incoming-call popups are opened through the connection object, which gets the popup
        /// parameter from the event.
        /// </summary>
        private void ConnectionObjShowIncallPopup(object sender, OpenPopupEventArgs e)
		{
			WriteLog("_connectionObj_ShowIncallPopup" + Environment.NewLine + "----------------------------------------------------------------------------" + Environment.NewLine, Color.Black);

			if (_connectionObj != null)
			    _connectionObj.OpenPopupThread(e.Parameter);
			else
			    WriteLog("_connectionObj ist null", Color.Black);
		}

        private void TapiIncallSocketConnectionWriteSockErrMsg(object sender, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
                WriteErrorLog(e.Message);
        }

        private void TapiIncallSocketConnectionWriteSockInfoMsg(object sender, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                WriteLog(e.Message, Color.Black);
            }
        }

		/// <summary>
		/// Builds the service endpoint from _regServerUrl after removing trailing slashes; a slash
		/// split into 3 parts is read as protocol and host, 1 part as a bare host, and 2 or more
		/// than 3 parts are rejected and the form is shown with an error.
		/// </summary>
		private void SetServerUrl()
		{
			if (!string.IsNullOrEmpty(_regServerUrl))
			{
				if (this._organisation == null) this._organisation = string.Empty;
				this._regServerUrl = this._regServerUrl.TrimEnd(new[] { '/' });
				var serverAndProtokoll = this._regServerUrl.Split(new[] { '/' });
				if (serverAndProtokoll.Length > 3 || serverAndProtokoll.Length == 2)
				{
					this._serverUrl = string.Empty;
					SetCrmServer(this._regServerUrl);
					SetOrganisation(this._organisation);
					SetErrorLabel(@"Der CRM Server kann nicht identifiziert werden" + Environment.NewLine + @"Server: " + this._regServerUrl);
					SetShow(string.Empty);
					SetWindowState();
				}
				else
				{
					if (serverAndProtokoll.Length == 3)
					{
						// Hosts that begin with the organisation name or end in .dynamics.com
						// already address the organisation, so no organisation segment is added to
						// the path.
						if (serverAndProtokoll[2].StartsWith(this._organisation) || serverAndProtokoll[2].EndsWith(".dynamics.com"))
						    this._serverUrl = serverAndProtokoll[0] + "//" + serverAndProtokoll[2] + "/XRMServices/2011/Organization.svc";
						else
						{
						    // Second check ignores case; for example host org1.x with organisation
						    // Org1 fails the first check but passes this one.
						    if (serverAndProtokoll[2].ToLower().StartsWith(this._organisation.ToLower()))
						        this._serverUrl = serverAndProtokoll[0] + "//" + serverAndProtokoll[2] + "/XRMServices/2011/Organization.svc";
						    else
						        this._serverUrl = serverAndProtokoll[0] + "//" + serverAndProtokoll[2] + "/" + this._organisation + "/XRMServices/2011/Organization.svc";
						} 
					}
					else
					{
						// A bare host gets https when it names the organisation or ends in
						// .dynamics.com, and http with the organisation path otherwise.
						if (serverAndProtokoll.Length == 1)
						{
							if (serverAndProtokoll[0].StartsWith(this._organisation) || serverAndProtokoll[0].EndsWith(".dynamics.com"))
						        this._serverUrl = "https://" + serverAndProtokoll[0] + "/XRMServices/2011/Organization.svc";
						    else
						    {
						        if (serverAndProtokoll[0].ToLower().StartsWith(this._organisation.ToLower()))
						            this._serverUrl = "https://" + serverAndProtokoll[0] + "/XRMServices/2011/Organization.svc";
						        else
						            this._serverUrl = "http://" + serverAndProtokoll[0] + "/" + this._organisation + "/XRMServices/2011/Organization.svc";
						    }
						}
					}
				}
				WriteLog("SetServerUrl - ServerUrl: " + _serverUrl, Color.Black);
			}

		}

		/// <summary>
		/// Writes a text box value to the per-user registry only when it is non-empty and differs
		/// from the Active Directory value; otherwise any stored value is deleted, so Active
		/// Directory supplies it again on the next read.
		/// </summary>
		private void SaveConfig()
		{
			try
			{
				if (!string.IsNullOrEmpty(tb_crmserverurl.Text) && tb_crmserverurl.Text != _adServerUrl)
				{
					// The stored value is _regServerUrl, which SaveConfigAndSocketNewConnect has
					// just set from the text box, before SetServerUrl trims it.
					Registry.SetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "CrmServer", _regServerUrl);
				}
				else
				{
					if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "CrmServer", null) != null)
					{
						// CreateSubKey opens the existing key with write access, which DeleteValue
						// needs.
						var regKey = Registry.CurrentUser.CreateSubKey(@"Software\Torvarix\" + Saveregistrykey);
						if (regKey != null)
							try
							{
								regKey.DeleteValue("CrmServer");
								// When the last value is gone, the whole application subkey is
								// removed so no empty key is left behind.
								if (regKey.ValueCount == 0)
								{
									var parentRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Torvarix");
									if (parentRegKey != null)
										try
										{
											parentRegKey.DeleteSubKey(Saveregistrykey);
										}
										catch (Exception ex)
										{
											WriteErrorLog("DeleteSubkey - CrmTapiNotifier - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
										}
								}
							}
							catch (Exception ex)
							{
								WriteErrorLog("DeleteValue - CrmServer - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
							}
					}
				}

				if (!string.IsNullOrEmpty(tb_organisation.Text) && tb_organisation.Text != _adOrganisation)
				{
					Registry.SetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "Organisation", _organisation);
				}
				else
				{
					if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "Organisation", null) != null)
					{
						var regKey = Registry.CurrentUser.CreateSubKey(@"Software\Torvarix\" + Saveregistrykey);
						if (regKey != null)
							try
							{
								regKey.DeleteValue("Organisation");
								if (regKey.ValueCount == 0)
								{
									var parentRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Torvarix");
									if (parentRegKey != null)
										try
										{
											parentRegKey.DeleteSubKey(Saveregistrykey);
										}
										catch (Exception ex)
										{
											WriteErrorLog("DeleteSubkey - CrmTapiNotifier - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
										}
								}
							}
							catch (Exception ex)
							{
								WriteErrorLog("DeleteValue - Organisation - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
							}
					}
				}
			}
			catch (Exception ex)
			{
				var msg = @"SaveConfig - " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
				WriteErrorLog(msg);
			}
		}

		/// <summary>
		/// Treats Windows Identity Foundation as installed when its setup key holds a non-empty
		/// ReferenceAssemblyPath; the path is only logged.
		/// </summary>
		private bool CheckIdentityFoundation()
		{
            var path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows Identity Foundation\Setup\v3.5", @"ReferenceAssemblyPath", null);
            if (string.IsNullOrEmpty(path))
		    {
		        return false;
            }
		    WriteLog("CheckIdentityFoundation - Path: " + path + Environment.NewLine, Color.Black);
            return true;
		}

		/// <summary>
		/// Reads server and organisation from the per-user registry and fills each missing value
		/// from Active Directory; a missing value in both places sets the error label and returns
		/// with _readRegistrySuccess still false.
		/// </summary>
		private void ReadConfig()
		{
			_readRegistrySuccess = false;
			_readRegistrySuccessInfo = string.Empty;

			// Collects the Active Directory steps, which FormLogShown later prints when the log
			// window opens.
			StringBuilder sb = new StringBuilder();
			try
			{
				// Registry.GetValue returns null when the key or value is absent, so both fields
				// can be null afterwards; SetServerUrl later turns a null organisation into an
				// empty string.
				this._regServerUrl = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "CrmServer", null);
				this._organisation = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Torvarix\" + Saveregistrykey, "Organisation", null);

				WriteLog("ReadConfig - Organisation: " + _organisation + " - Server: " + _regServerUrl, Color.Black);

				if (string.IsNullOrEmpty(this._regServerUrl))
				{
					sb.AppendLine("ReadAD - adminDescription");
					_adServerUrl = this.ReadAd("adminDescription", sb);
					if (!string.IsNullOrEmpty(_adServerUrl))
					{
						sb.AppendLine("adminDescription aus AD - (CrmServer): " + _adServerUrl);
						this._regServerUrl = _adServerUrl;
					}
					else
					{
						SetErrorLabel(_resourceManager.GetString(@"N10004"));
						WriteErrorLog(_resourceManager.GetString("N10004") + Environment.NewLine);
						return;
					}
				}

				if (string.IsNullOrEmpty(this._organisation))
				{
					sb.AppendLine("ReadAD - adminDisplayName");
					_adOrganisation = this.ReadAd("adminDisplayName", sb);
					if (!string.IsNullOrEmpty(_adOrganisation))
					{
						sb.AppendLine("adminDisplayName aus AD - (Org): " + _adOrganisation);
						this._organisation = _adOrganisation;
					}
					else
					{
						SetErrorLabel(_resourceManager.GetString(@"N10005"));
						WriteErrorLog(_resourceManager.GetString("N10005") + Environment.NewLine);
						return;
					}
				}

				_readRegistrySuccess = true;
				_readRegistrySuccessInfo = sb.ToString();
			}
			catch (Exception ex)
			{
				var msg = @"ReadConfig - " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
				WriteErrorLog(msg);
			}
		}

		/// <summary>
		/// Reads one attribute of a service object in the Active Directory configuration partition;
		/// any failure, including a missing environment variable or attribute, is logged and an
		/// empty string is returned.
		/// </summary>
		private string ReadAd(string wert, StringBuilder log)
		{
		    var helpstr = string.Empty;
		    var ldap = string.Empty;
			try
			{
                var userdnsdomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
			    var domain = Environment.GetEnvironmentVariable("USERDOMAIN");
				var dc = string.Empty;

				// Builds the domain part of the path from the DNS domain; for example X.Y gives
				// ,DC=X,DC=Y, appended after CN=Configuration.
				var array = userdnsdomain.Split('.');
				for (var runvar = 0; runvar < array.Length; runvar++)
				    dc = dc + ",DC=" + array[runvar];

			    ldap = @"LDAP://" + domain + @"/CN=CrmTapiNotifier, CN=Services, CN=Configuration";
				ldap += dc;
				log.AppendLine("ReadAD - ldap: " + ldap);

				using (var entry = new DirectoryEntry(ldap))
				{
					// A missing attribute makes Value null, so ToString throws and the generic
					// catch logs it and returns an empty string.
					helpstr = entry.Properties[wert].Value.ToString();
				}
			}
			catch (DirectoryServicesCOMException ex)
			{
				WriteErrorLog("ReadAD - DirectoryServicesCOMException - " + ex.Message + " - LDAP-Pfad: " + ldap);
			}
			catch (Exception ex)
			{
				WriteErrorLog("ReadAD - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
			}
			return helpstr;
		}

		/// <summary>
		/// The three icon setters differ only in the icon resource; each marshals itself onto the
		/// UI thread and adds the caption text before the message.
		/// </summary>
		public void SetRedIcon(string msg)
		{
			if (InvokeRequired)
			{
				Invoke(new SetShowCallback(SetRedIcon), new object[] { msg });
				return;
			}
			try
			{
				_notifyIcon.Icon = (Icon)_resource.GetObject("Disconnected");
				// The combined text is used only below 255 characters; a long message alone is
				// used if it fits, and otherwise the earlier balloon text is kept.
				if ((Properties.Resources.TelefonieUeberwachung + Environment.NewLine + msg).Length < 255)
				    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
				else
				{
				    if (msg.Length < 255)
				        _notifyIcon.BalloonTipText = msg;
				}
				_notifyIcon.Visible = true;
			}
			catch (Exception ex)
			{
				WriteErrorLog("SetRedIcon" + Environment.NewLine + ex.Message);
			}
		}

		public void SetYellowIcon(string msg)
		{
			if (InvokeRequired)
			{
				Invoke(new SetShowCallback(SetYellowIcon), new object[] { msg });
				return;
			}
			try
			{
				_notifyIcon.Icon = (Icon)_resource.GetObject("Error");
				if ((Properties.Resources.TelefonieUeberwachung + Environment.NewLine + msg).Length < 255)
				    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
				else
				{
				    if (msg.Length < 255)
				        _notifyIcon.BalloonTipText = msg;
				}
				_notifyIcon.Visible = true;
			}
			catch (Exception ex)
			{
				WriteErrorLog("SetYellowIcon" + Environment.NewLine + ex.Message);
			}
		}

		public void SetGreenIcon(string msg)
		{
			if (InvokeRequired)
			{
				Invoke(new SetShowCallback(SetGreenIcon), new object[] { msg });
				return;
			}
			try
			{
				_notifyIcon.Icon = (Icon)_resource.GetObject("Connected");
				if ((Properties.Resources.TelefonieUeberwachung + Environment.NewLine + msg).Length < 255)
				    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
				else
				{
				    if (msg.Length < 255)
				        _notifyIcon.BalloonTipText = msg;
				}
				_notifyIcon.Visible = true;
			}
			catch (Exception ex)
			{
				WriteErrorLog("SetGreenIcon" + Environment.NewLine + ex.Message);
			}
		}
		#endregion Form-Start

		#region contextMenu clicks
		/// <summary>
		/// Setting _close before Close lets OnClosing pass the close on, and FormConfigFormClosing
		/// then hides the tray icon.
		/// </summary>
		private void MenuItemBeendenClick(object Sender, EventArgs e)
		{
			_close = true;
			Close();
		}

		/// <summary>
		/// Runs on the UI thread, so the controls are set directly; the text boxes are filled from
		/// the current values, not from the registry.
		/// </summary>
		private void MenuItemConfigClick(object Sender, EventArgs e)
		{
			_allowTip = true;
			lbl_error.Text = string.Empty;
			tb_crmserverurl.Text = this._regServerUrl;
			tb_organisation.Text = this._organisation;
			Show();
			WindowState = FormWindowState.Normal;
		}

		/// <summary>
		/// Only disconnects the socket; the connection object is kept so NewConnect can reuse it.
		/// </summary>
		private void MenuItemDisconnectClick(object Sender, EventArgs e)
		{
			try
			{
				_allowTip = true;
				if (_connectionObj != null)
				    _connectionObj.SocketDisconnect();
			}
			catch (Exception ex)
			{
				WriteLog("SocketDisconnect - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, Color.Black);
			}
		}

		private void MenuItemConnectClick(object Sender, EventArgs e)
		{
			_allowTip = true;
			NewConnect();
		}

		/// <summary>
		/// ShowLog already reports its own errors in message boxes, so anything left over is
		/// ignored here.
		/// </summary>
		private void MenuItemLogClick(object Sender, EventArgs e)
		{
			try
			{
				_allowTip = true;
				ShowLog();
			}
			catch (Exception)
			{
			}

		}
		#endregion contextMenu clicks

		#region log
		/// <summary>
		/// Replaces the log window with a new one each time and shows it modally, so the tray
		/// thread waits until it is closed; nothing opens when _formLog is null.
		/// </summary>
		private void ShowLog()
		{
			try
			{
				if (_formLog != null)
				{
					try
					{
						_formLog.Dispose();
						_formLog = new FormLog();
						_formLog.Shown += FormLogShown;
                        _formLog.Closing += _formLog_Closing;
						_formLog.ShowDialog();
					}
					catch (ObjectDisposedException)
					{
						_formLog = new FormLog();
						_formLog.ShowDialog();
					}
					catch (Exception ex)
					{
						MessageBox.Show(@"ShowLog1 - " + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(@"ShowLog2 - " + ex.Message);
			}
		}

        void _formLog_Closing(object sender, CancelEventArgs e)
        {
            _log = false;
        }

		/// <summary>
		/// Marks logging as active and writes a summary of how the configuration was found, the
		/// built URL, the assembly version and the LCID as the first log entry.
		/// </summary>
		private void FormLogShown(object sender, EventArgs e)
		{
		    _log = true;
            StringBuilder logCfg = new StringBuilder();
            string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (this._readRegistrySuccess)
            {
                if (!string.IsNullOrEmpty(_readRegistrySuccessInfo))
                {
                    logCfg.AppendLine(_resourceManager.GetString("N10003"));
                    logCfg.Append(this._readRegistrySuccessInfo);
                }
                logCfg.AppendLine("CRM-Server-URL: " + _serverUrl);
                logCfg.AppendLine("CRM-Org: " + _organisation);
                logCfg.AppendLine("Version: " + assemblyVersion);
                logCfg.AppendLine("LCID: " + CultureInfo.InstalledUICulture.LCID.ToString());
            }
            else
            {
                logCfg.AppendLine(_resourceManager.GetString("N10006") + Environment.NewLine + @"Organisation: " + _organisation + @" - Server: " + _regServerUrl);
            }
            WriteLog(logCfg.ToString(), Color.Black);
		}

		//delegate - Log-Textbox schreiben
		public delegate void SetLogCallback(string text, Color color);
		/// <summary>
		/// Writes only when the log window exists and holds exactly one control, which is expected
		/// to be the RichTextBox; SetLog additionally needs the window to be visible, so messages
		/// sent while it is closed are not kept.
		/// </summary>
		public void WriteLog(string msg, Color color)
		{
            if (!string.IsNullOrEmpty(msg))
            {
                try
                {
                    if (_formLog != null)
                        if (_formLog.Controls.Count == 1)
                        {
                            RichTextBox rtb = null;
                            try
                            {
                                rtb = (RichTextBox)_formLog.Controls[0];
                            }
                            catch (Exception)
                            {
                                MessageBox.Show(@"WriteLog - Log kann nicht geschrieben werden" + "\n" + msg);
                            }

                            if (rtb != null)
                            {
                                var strWrite = msg + Environment.NewLine;
                                SetLog(strWrite, color);
                            }
                        }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(@"WriteLog - Log kann nicht geschrieben werden" + "\n" + msg + "\n" + ex.Message + "\nExceptionType: " + ex.GetType().Name);
                }
            }

		}

		private void SetLog(string text, Color color)
		{
			try
			{
			    if (_formLog != null)
                    if (_formLog.Controls.Count == 1)
                        if (_formLog.Visible)
			            {
			                // Adds microseconds after the seconds of the culture's full pattern;
			                // for example dddd, MMMM d, yyyy h:mm:ss tt becomes dddd, MMMM d, yyyy
			                // h:mm:ss.ffffff tt.
			                var format = DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
			                format = Regex.Replace(format, "(:ss|:s)", "$1.ffffff");
			                var rtb = (RichTextBox)_formLog.Controls[0];
			                // Calls from worker threads go through Invoke back into SetLog, which
			                // rebuilds the format and then takes the append branch on the UI
			                // thread.
			                if (rtb.InvokeRequired)
			                {
			                    SetLogCallback setLog = SetLog;
			                    Invoke(setLog, new object[] { text, color });
			                }
			                else
			                {
			                    string msg = DateTime.Now.ToLocalTime().ToString(format) + Environment.NewLine + text;
			                    // Moving the caret to the end with an empty selection makes
			                    // SelectionColor apply to the appended text only; the colour is
			                    // reset afterwards so later typing is not coloured.
			                    rtb.SelectionStart = rtb.TextLength;
			                    rtb.SelectionLength = 0;
			                    rtb.SelectionColor = color;
			                    rtb.AppendText(msg);
			                    rtb.SelectionColor = rtb.ForeColor;
			                }
			            }
			}
			catch (Exception ex)
			{
				MessageBox.Show(@"SetLog - Log kann nicht geschrieben werden" + "\n" + text + "\n" + ex.Message + "\nExceptionType: " + ex.GetType().Name);
			}
		}

		//delegate - clear Log
		public delegate void ClearLogCallback();
		/// <summary>
		/// Clears the log box on request from the connection object, marshalled the same way as
		/// SetLog.
		/// </summary>
		private void ClearLog()
		{
			try
			{
			    if (_formLog != null)
                    if (_formLog.Controls.Count == 1)
                        if (_formLog.Visible)
			            {
			                var rtb = (RichTextBox)_formLog.Controls[0];
			                if (rtb.InvokeRequired)
			                {
			                    ClearLogCallback clearLog = ClearLog;
			                    Invoke(clearLog);
			                }
			                else
			                    rtb.Clear();
			            }
			}
			catch (Exception ex)
			{
				MessageBox.Show(@"TapiNotifier-Log kann nicht geleert werden" + "\n" + ex.Message + "\nExceptionType: " + ex.GetType().Name);
			}
		}

		/// <summary>
		/// Errors go through the same path as other log lines, shown in red.
		/// </summary>
		public void WriteErrorLog(string msg)
		{
			WriteLog(msg, Color.Red);
		}
        #endregion log

		#region Form-Events
		/// <summary>
		/// During a session end OnClosing has already cancelled the close to hide the window;
		/// resetting Cancel here lets Windows close the form, and the flag is cleared for the next
		/// time.
		/// </summary>
		private void FormConfigFormClosing(object Sender, FormClosingEventArgs e)
		{
		    if (_systemShutdown)
		    {
		        _systemShutdown = false;
		        e.Cancel = false;
		    }

			if (_close)
			    _notifyIcon.Visible = false;
		}

		/// <summary>
		/// Without the exit flag the close is cancelled and the window is hidden, so the window's
		/// close button only sends the app back to the tray.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (_close)
				base.OnClosing(e);
			else
			{
			    e.Cancel = true;
			    this.Hide();
			}
		}

		/// <summary>
		/// The form is created minimized and hides itself once shown, making it a hidden host for
		/// the tray icon; the log window exists before the connection thread starts so its messages
		/// can be written.
		/// </summary>
		private void FormConfigShown(object Sender, EventArgs e)
		{
			this.AcceptButton = btn_speichern;
			this.CancelButton = btn_Cancel;

			_formLog = new FormLog();
			this.Hide();

			StartConnectionThread();
		}

		#endregion Form-Events

		#region btn-Events
		private void BtnSpeichernClick(Object Sender, EventArgs e)
		{
			SaveConfigAndSocketNewConnect();
		}

		/// <summary>
		/// Disconnects first so the old socket does not stay open, then takes the text box values,
		/// stores them, rebuilds the URL and restarts the connection thread.
		/// </summary>
		private void SaveConfigAndSocketNewConnect()
		{
			try
			{
				if (_connectionObj != null)
				    _connectionObj.SocketDisconnect();

				// The fields are updated before SaveConfig because SaveConfig writes the fields,
				// not the text boxes.
				_regServerUrl = tb_crmserverurl.Text;
				_organisation = tb_organisation.Text;

				try
				{
					this.Hide();
					SaveConfig();
					SetServerUrl();
					WriteLog("Konfiguration gespeichert - regServerUrl: " + _regServerUrl + " - ServerUrl: " + _serverUrl + " - Organisation: " + _organisation, Color.Black);
					StartConnectionThread();
				}
				catch (Exception ex)
				{
					lbl_error.Text = ex.Message;
				}
			}
			catch (Exception ex)
			{
				lbl_error.Text = ex.Message + " - ExceptionType: " + ex.GetType().Name;
			}
		}

		/// <summary>
		/// Reconnects from the tray menu: an existing connection object reloads its service,
		/// formats and settings and reconnects its socket; without one, a new object is built and
		/// wired the same way Start does.
		/// </summary>
		private void NewConnect()
		{
			try
			{
				if (!CheckIdentityFoundation())
				{
					WriteErrorLog(_resourceManager.GetString("N10002") + Environment.NewLine);
					return;
				}

				WriteLog(_resourceManager.GetString("N10001") + Environment.NewLine, Color.Blue);

			    if (_connectionObj != null)
			    {
			        this.WriteLog("NewConnect - ServerUrl: " + this._serverUrl + Environment.NewLine, Color.Black);

			        try
			        {
			            this._connectionObj.InitOrgService();
			            this._connectionObj.FetchDateTimeFormat();
			            // A fetch failure is only logged, and the socket connect below is still
			            // attempted.
			            this._connectionObj.Fetch();
			        }
			        catch (Exception ex)
			        {
			            WriteErrorLog("NewConnect - Fetch: " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			        }

			        if (_log)
			            this._connectionObj.paramLog = "1";
			        else
			            this._connectionObj.paramLog = "0";
			        this._connectionObj.SocketConnect("connect");
			    }
			    else
			    {
			        try
			        {
			            _connectionObj = new TapiIncallSocketConnection.TapiIncallSocketConnection(_serverUrl, _organisation, null, "form", this._regServerUrl, UserId, CultureInfo.InstalledUICulture.LCID.ToString());

			            if (_connectionObj != null)
			            {
			                _connectionObj.SetRedIco += ConnectionObjSetRedIco;
			                _connectionObj.SetYellowIco += ConnectionObjSetYellowIco;
			                _connectionObj.SetGreenIco += ConnectionObjSetGreenIco;
			                _connectionObj.WriteSockMsg += TapiIncallSocketConnectionWriteSockMsg;
			                _connectionObj.WriteSockErrorMsg += TapiIncallSocketConnectionWriteSockErrorMsg;
			                _connectionObj.ShowIncallPopup += ConnectionObjShowIncallPopup;
			                _connectionObj.ClearLog += _connectionObj_ClearLog;
			                // Same remove-then-add step as in Start, so each static event keeps a
			                // single subscription of this form.
			                TapiIncallSocketConnection.TapiIncallSocketConnection.WriteSockErrMsg -= TapiIncallSocketConnectionWriteSockErrMsg;
			                TapiIncallSocketConnection.TapiIncallSocketConnection.WriteStaticSockMsg -= TapiIncallSocketConnectionWriteSockInfoMsg;
			                TapiIncallSocketConnection.TapiIncallSocketConnection.WriteSockErrMsg += TapiIncallSocketConnectionWriteSockErrMsg;
			                TapiIncallSocketConnection.TapiIncallSocketConnection.WriteStaticSockMsg += TapiIncallSocketConnectionWriteSockInfoMsg;
			                _connectionObj.FetchTapiInterface();
			                _connectionObj.ConnectSocket();
			            }
			        }
			        catch (WebException webex)
			        {
			            WriteErrorLog(@"Fehler beim Neuinitialisieren des ConnectionObj - WebException" + Environment.NewLine + webex.Message);
			        }
			        catch (Exception ex)
			        {
			            WriteErrorLog(@"Fehler beim Neuinitialisieren des ConnectionObj" + Environment.NewLine + ex.Message + @"ExceptionType: " + ex.GetType().Name);
			        }

                }
			}
			catch (NullReferenceException nrex)
			{
				WriteErrorLog(@"SocketConnect" + Environment.NewLine + nrex.Message + Environment.NewLine);
			}
			catch (Exception ex)
			{
				WriteErrorLog(@"SocketConnect" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
			}
		}

		/// <summary>
		/// The connection object's state events map to icons: green for Connected, yellow for the
		/// Error icon and red for Disconnected; an empty message changes nothing.
		/// </summary>
		private void ConnectionObjSetGreenIco(object sender, WriteLogEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				SetGreenIcon(e.Message);
		}
		private void ConnectionObjSetYellowIco(object sender, WriteLogEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				SetYellowIcon(e.Message);
		}
		private void ConnectionObjSetRedIco(object sender, WriteLogEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				SetRedIcon(e.Message);
		}

		private void TapiIncallSocketConnectionWriteSockErrorMsg(object sender, WriteLogEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				WriteErrorLog(e.Message);
		}

		/// <summary>
		/// Socket messages keep the colour chosen by the connection object.
		/// </summary>
		private void TapiIncallSocketConnectionWriteSockMsg(object sender, WriteLogEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Message))
				WriteLog(e.Message, e.Color);
		}

		/// <summary>
		/// Hides the form without saving; text box edits stay until the next configuration menu
		/// click refills them.
		/// </summary>
		private void BtnCancelClick(object sender, EventArgs e)
		{
			this.Hide();
		}
		#endregion btn-Events

		/// <summary>
		/// Reads the WinINet cookies for a URI into a CookieContainer; returns null when the lookup
		/// fails and also when no cookie data comes back.
		/// </summary>
		private static CookieContainer GetUriCookieContainer(Uri uri)
		{

			CookieContainer cookies = null;
			var datasize = 256;
            var cookieData = new StringBuilder(datasize);

            // On failure the call writes the needed buffer size into datasize, so the second call
            // is made with a buffer of that size.
            if (!InternetGetCookie(uri.ToString(), null, cookieData, ref datasize))
            {
                if (datasize < 0)
                    return null;

                cookieData = new StringBuilder(datasize);
                if (!InternetGetCookie(uri.ToString(), null, cookieData, ref datasize))
                    return null;
            }

            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                // WinINet returns name=value pairs separated by semicolons, while SetCookies
                // splits its header string on commas, so the separators are swapped first.
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
            }

            return cookies;
		}


		/// <summary>
		/// Disposes the designer container; the tray icon sits in _components instead.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}


		/// <summary>
		/// Designer layout; texts and positions come from the form's resources, and the form starts
		/// minimized so it never flashes on screen before FormConfigShown hides it.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(FormConfig));
			this.lbl_crmserverurl = new Label();
			this.lbl_organisation = new Label();
			this.tb_crmserverurl = new TextBox();
			this.tb_organisation = new TextBox();
			this.btn_speichern = new Button();
			this.btn_Cancel = new Button();
			this.lbl_error = new Label();
			this.groupBox1 = new GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// lbl_crmserverurl
			// 
			resources.ApplyResources(this.lbl_crmserverurl, "lbl_crmserverurl");
			this.lbl_crmserverurl.Name = "lbl_crmserverurl";
			// 
			// lbl_organisation
			// 
			resources.ApplyResources(this.lbl_organisation, "lbl_organisation");
			this.lbl_organisation.Name = "lbl_organisation";
			// 
			// tb_crmserverurl
			// 
			resources.ApplyResources(this.tb_crmserverurl, "tb_crmserverurl");
			this.tb_crmserverurl.Name = "tb_crmserverurl";
			// 
			// tb_organisation
			// 
			resources.ApplyResources(this.tb_organisation, "tb_organisation");
			this.tb_organisation.Name = "tb_organisation";
			// 
			// btn_speichern
			// 
			resources.ApplyResources(this.btn_speichern, "btn_speichern");
			this.btn_speichern.Name = "btn_speichern";
			this.btn_speichern.UseVisualStyleBackColor = true;
			this.btn_speichern.Click += BtnSpeichernClick;
			// 
			// btn_Cancel
			// 
			resources.ApplyResources(this.btn_Cancel, "btn_Cancel");
			this.btn_Cancel.Name = "btn_Cancel";
			this.btn_Cancel.UseVisualStyleBackColor = true;
			this.btn_Cancel.Click += BtnCancelClick;
			// 
			// lbl_error
			// 
			resources.ApplyResources(this.lbl_error, "lbl_error");
			this.lbl_error.ForeColor = Color.Red;
			this.lbl_error.Name = "lbl_error";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.btn_speichern);
			this.groupBox1.Controls.Add(this.btn_Cancel);
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// FormConfig
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.lbl_error);
			this.Controls.Add(this.tb_organisation);
			this.Controls.Add(this.tb_crmserverurl);
			this.Controls.Add(this.lbl_organisation);
			this.Controls.Add(this.lbl_crmserverurl);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConfig";
			this.WindowState = FormWindowState.Minimized;
			this.FormClosing += FormConfigFormClosing;
			this.Shown += FormConfigShown;
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}

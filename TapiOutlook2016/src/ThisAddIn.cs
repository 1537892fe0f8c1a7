/*
 * Puts a tray icon with a context menu into the notification area when Outlook starts, then reads
 * CRM client connection data from the current user's registry and, only if that read succeeds,
 * builds a TapiIncallSocketConnection, subscribes to its events and connects its socket. Events
 * from the connection switch the tray icon between the disconnected, error and connected icons and
 * update its balloon text, or append colored lines to a log window opened from the menu. The icon,
 * menu, log form, resource managers and marshalling control are static, so the static icon and
 * error-log methods can run without an instance. Log lines are shown only while a log window
 * exists; otherwise they are dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using TapiIncallSocketConnection;
using System.Runtime.InteropServices;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Win32;
using System.Reflection;

using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System.Globalization;

namespace TapiOutlook2016
{
    [StartupObject(0)]
    [global::System.Security.Permissions.PermissionSet(global::System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class TapiOutlook : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        #region properties
        private string _serverUrl = string.Empty;
        private string _orgname = string.Empty;
        /// <summary>
        /// Decimal LCID of the installed UI culture; MenuItemLogClick compares it with "1031" to
        /// pick German resource lookups explicitly.
        /// </summary>
        private string _lcid = CultureInfo.InstalledUICulture.LCID.ToString();
        private Guid _userId = Guid.Empty;
        private Version _crm_client_version;
        /// <summary>
        /// Filled at the end of ReadRegistryCrmFetch whether or not the registry read worked, but
        /// shown in the log header only after a successful read.
        /// </summary>
        private static string _addInVersion = string.Empty;
        private static NotifyIcon _notifyIcon;
        private static ContextMenu _contextMenu;
        private static Form _formLog;
        /// <summary>
        /// Both managers read the same resource set: this one supplies the icons, _resourceManager
        /// supplies the strings.
        /// </summary>
        private static ResourceManager _resource;
        private static ResourceManager _resourceManager;
        /// <summary>
        /// Created on the startup thread so the static icon setters can marshal calls from other
        /// threads back to it through Invoke.
        /// </summary>
        private static Control _uiControl;
        /// <summary>
        /// Gates the balloon on a left click: cleared when a balloon is shown or the context menu
        /// pops up, set again when the balloon closes or a menu item runs.
        /// </summary>
        private bool _allowTip;
        /// <summary>
        /// True only between the log window's Shown and Closing events; MenuItemConnectClick passes
        /// it on to the connection as "1" or "0".
        /// </summary>
        private bool _log;
        private bool _readRegistrySuccess;
        private TapiIncallSocketConnection.TapiIncallSocketConnection _connectionObj;
        public static Uri WebAppUrl { get; set; }
        #endregion properties

        #region Startup

        /// <summary>
        /// Order matters here: the marshalling control and both resource managers must exist before
        /// the icon is built, and ReadRegistryCrmFetch runs last because it calls SetRedIcon, which
        /// uses _notifyIcon and _resource.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            _uiControl = new Control();
            // CreateControl forces the window handle to exist now; without a handle,
            // InvokeRequired returns false and calls from worker threads would not be marshalled.
            _uiControl.CreateControl();
            _resource = new ResourceManager("TapiOutlook2016.Properties.Resources", Assembly.GetExecutingAssembly());
            _resourceManager = new ResourceManager("TapiOutlook2016.Properties.Resources", Assembly.GetExecutingAssembly());

            _contextMenu = new ContextMenu();
            _contextMenu.Popup += _contextMenu_Popup;
            _contextMenu.MenuItems.Add(new MenuItem("Verbinden", MenuItemConnectClick));
            _contextMenu.MenuItems.Add(new MenuItem("Trennen", MenuItemDisconnectClick));
            // A "-" caption makes this item a separator line between the connection items and Log.
            _contextMenu.MenuItems.Add(new MenuItem("-"));
            _contextMenu.MenuItems.Add(new MenuItem("Log", MenuItemLogClick));

            _notifyIcon = new NotifyIcon();
            // The icon starts as disconnected; only SetGreenIcon switches it to connected.
            _notifyIcon.Icon = (Icon)_resource.GetObject("disconnected");
            _notifyIcon.Text = "TapiOutlook";
            _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung");
            _notifyIcon.ContextMenu = _contextMenu;
            _notifyIcon.MouseClick += _notifyIcon_MouseClick;
            _notifyIcon.BalloonTipShown += _notifyIcon_BalloonTipShown;
            _notifyIcon.BalloonTipClosed += _notifyIcon_BalloonTipClosed;
            _notifyIcon.Visible = true;
            _allowTip = true;

            ReadRegistryCrmFetch();
        }

        #endregion Startup

        #region NotifyIcon

        /// <summary>
        /// While _allowTip is true a click shows the current balloon text with a 3000 ms timeout;
        /// otherwise the click and the balloon text are only logged.
        /// </summary>
        private void _notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (_allowTip)
            {
                _notifyIcon.ShowBalloonTip(3000);
            }
            else
            {
                WriteLog("NotifyIconMouseClick - allowTip: " + _allowTip + Environment.NewLine + _notifyIcon.BalloonTipText + Environment.NewLine, Color.Black);
            }
        }

        private void _contextMenu_Popup(object sender, EventArgs e)
        {
            _allowTip = false;
        }

        private void _notifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            WriteLog("notifyIcon_BalloonTipClosed", Color.Black);
            // zurücksetzen
            _allowTip = true;
        }

        private void _notifyIcon_BalloonTipShown(object sender, EventArgs e)
        {
            WriteLog("notifyIcon_BalloonTipShown", Color.Black);
            _allowTip = false;
        }

        /// <summary>
        /// Builds a status header from the registry values and opens a new log window with it; each
        /// click creates a fresh form, and _formLog then points at the newest one, so later lines
        /// go only there.
        /// </summary>
        private void MenuItemLogClick(object sender, EventArgs e)
        {
            _allowTip = true;

            StringBuilder statisticMsg = new StringBuilder();

            if (_readRegistrySuccess)
            {
                // With LCID 1031 the two header strings are looked up in de-DE explicitly; any
                // other LCID falls back to the thread's current UI culture.
                if (_lcid == "1031")
                {
                    statisticMsg.AppendLine(_resourceManager.GetString("Registry_erfolgreich_gelesen", CultureInfo.CreateSpecificCulture("de-DE")));
                    statisticMsg.AppendLine(_resourceManager.GetString("WebAppURL_aus_Registry", CultureInfo.CreateSpecificCulture("de-DE")) + WebAppUrl);
                }
                else
                {
                    statisticMsg.AppendLine(_resourceManager.GetString("Registry_erfolgreich_gelesen"));
                    statisticMsg.AppendLine(_resourceManager.GetString("WebAppURL_aus_Registry") + WebAppUrl);
                }
                statisticMsg.AppendLine("CRM-Server-URL: " + _serverUrl);
                statisticMsg.AppendLine("CRM_Client_Version: " + _crm_client_version);
                statisticMsg.AppendLine("LCID: " + _lcid);
                if (!string.IsNullOrEmpty(_addInVersion))
                {
                    statisticMsg.AppendLine("AddInVersion: " + _addInVersion);
                }

                statisticMsg.AppendLine();
            }

            // Any failure while building or showing the window is swallowed, so the menu click has
            // no visible effect in that case.
            try
            {
                _formLog = new Form();
                _formLog.Text = "TapiOutlook Log";
                _formLog.Icon = (Icon)_resource.GetObject("connected");
                _formLog.Shown += _formLog_Shown;
                _formLog.Closing += _formLog_Closing;
                RichTextBox richTextBoxLog = new RichTextBox();
                richTextBoxLog.BackColor = Color.White;
                richTextBoxLog.TabStop = false;
                richTextBoxLog.TabIndex = 0;
                richTextBoxLog.ReadOnly = true;
                richTextBoxLog.Dock = DockStyle.Fill;
                richTextBoxLog.Name = "TapiOutlookLog";
                // The header becomes the whole initial text; later lines are appended by SetLog
                // and WriteErrorLog, which both require this RichTextBox to be the form's only
                // control.
                richTextBoxLog.Text = richTextBoxLog.Text + statisticMsg.ToString();
                _formLog.Height = 611;
                _formLog.Width = 1012;
                _formLog.StartPosition = FormStartPosition.CenterScreen;
                _formLog.Controls.Add(richTextBoxLog);
                _formLog.Show();
            }
            catch (Exception)
            {
            }
        }

        private void _formLog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _log = false;
        }

        private void _formLog_Shown(object sender, EventArgs e)
        {
            _log = true;
        }

        private void MenuItemDisconnectClick(object sender, System.EventArgs e)
        {
            _allowTip = true;
            if (_connectionObj != null)
            {
                _connectionObj.SocketDisconnect();
            }
        }

        /// <summary>
        /// Refreshes the organization service, date format and fetched data before connecting; a
        /// failure there is logged in red, but the socket connect is still attempted.
        /// </summary>
        private void MenuItemConnectClick(object sender, System.EventArgs e)
        {
            try
            {
                _allowTip = true;
                if (_connectionObj != null)
                {
                    WriteLog("NewConnect - Verbindung aufbauen" + Environment.NewLine + "ServerUrl: " + _serverUrl, Color.Black);
                    try
                    {
                        _connectionObj.InitOrgService();
                        _connectionObj.FetchDateTimeFormat();
                        _connectionObj.Fetch();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Fetch: " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }

                    // The log flag is copied just before SocketConnect, so opening or closing the
                    // log window afterwards does not change paramLog until the next connect.
                    WriteLog("Log: " + _log, Color.Black);
                    if (_log)
                    {
                        _connectionObj.paramLog = "1";
                    }
                    else
                    {
                        _connectionObj.paramLog = "0";
                    }

                    _connectionObj.SocketConnect("connect");
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("SocketConnect - " + ex.Message);
            }
        }

        #endregion

        #region Log

        /// <summary>
        /// Disconnects the socket when Outlook shuts the add-in down; nothing happens if the
        /// registry read never created a connection.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            if (_connectionObj != null)
            {
                _connectionObj.SocketDisconnect();
            }
        }

        /// <summary>
        /// The connection handlers below forward only non-empty messages; an empty or null message
        /// leaves the icon and the log unchanged.
        /// </summary>
        private void _connectionObj_SetGreenIco(object source, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                SetGreenIcon(e.Message);
            }
        }

        private void _connectionObj_SetYellowIco(object source, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                SetYellowIcon(e.Message);
            }
        }

        private void _connectionObj_SetRedIco(object source, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                SetRedIcon(e.Message);
            }
        }

        private void _connectionObj_WriteSockMsg(object source, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                WriteLog(e.Message, e.Color);
            }
        }

        private void Connect_Close()
        {
            _notifyIcon.Visible = false;
        }

        /// <summary>
        /// Runs once at startup; the handlers are subscribed before FetchTapiInterface and
        /// ConnectSocket so icon and log events raised during those calls are already handled.
        /// </summary>
        private void ReadRegistryCrmFetch()
        {
            _readRegistrySuccess = ReadRegistry();
            if (_readRegistrySuccess)
            {
                SetRedIcon(@"Verbindungsdaten zum CRM-Server aus Registry gelesen");
                _connectionObj = new TapiIncallSocketConnection.TapiIncallSocketConnection(_serverUrl, _orgname, WebAppUrl, "outlook", null, Guid.Empty, _lcid);

                if (_connectionObj != null)
                {
                    _connectionObj.SetRedIco += _connectionObj_SetRedIco;
                    _connectionObj.SetYellowIco += _connectionObj_SetYellowIco;
                    _connectionObj.SetGreenIco += _connectionObj_SetGreenIco;
                    _connectionObj.WriteSockMsg += _connectionObj_WriteSockMsg;
                    _connectionObj.WriteSockErrorMsg += TapiIncallSocketConnection_WriteSockErrorMsg;
                    _connectionObj.ShowIncallPopup += _connectionObj_ShowIncallPopup;
                    SetRedIcon(@"Verbindung zum TapiManager soll aufgebaut werden");
                    _connectionObj.FetchTapiInterface();
                    // The string returned by ConnectSocket becomes the balloon text under the red
                    // icon; a later green or yellow event replaces it.
                    SetRedIcon(_connectionObj.ConnectSocket());
                }
            }
            // Read from the executing assembly's version, formatted as four dot-separated numbers.
            _addInVersion = getAddinVersion();
        }

        /// <summary>
        /// Hands the popup parameter to the connection, which opens the popup on a thread it
        /// manages.
        /// </summary>
        private void _connectionObj_ShowIncallPopup(object sender, OpenPopupEventArgs e)
        {
            WriteLog("_connectionObj_ShowIncallPopup" + Environment.NewLine + "----------------------------------------------------------------------------" + Environment.NewLine, Color.Black);

            if (_connectionObj != null)
            {
                _connectionObj.OpenPopupThread(e.Parameter);
            }
            else
            {
                WriteLog("_connectionObj ist null", Color.Black);
            }
        }

        private void TapiIncallSocketConnection_WriteSockErrorMsg(object sender, WriteLogEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                WriteErrorLog(e.Message);
            }
        }

        private string getAddinVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Looks for the CRM client key under the current user, first at the plain path and then
        /// under Wow6432Node, and returns false when neither exists.
        /// </summary>
        private bool ReadRegistry()
        {
            #region RegistryKey

            RegistryKey regKey = null;
            try
            {
                // This runs during startup before any log window exists, so these log lines are
                // dropped.
                regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\MSCRMClient");
                WriteLog("Die Registry wird gelesen", Color.Black);
            }
            catch (Exception ex)
            {
                WriteLog("ReadRegistry - Exception" + Environment.NewLine + ex.Message, Color.Black);
            }

            if (regKey == null)
            {
                try
                {
                    regKey = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Microsoft\MSCRMClient");
                    WriteLog("Die Registry wird gelesen", Color.Black);
                }
                catch (Exception ex)
                {
                    WriteLog("ReadRegistry - Exception" + Environment.NewLine + ex.Message, Color.Black);
                }
            }

            if (regKey == null)
            {
                return false;
            }

            try
            {
                // A missing value makes GetValue return null and ToString throw; the catch logs it
                // and the method returns false, leaving any fields already set in place.
                _crm_client_version = new Version(regKey.GetValue("CRM_Client_Version").ToString());
                // TrimEnd removes every trailing slash, so a value ending in two slashes loses
                // both before the Uri is built.
                WebAppUrl = new Uri(regKey.GetValue("WebAppURL").ToString().TrimEnd('/'));
                _userId = new Guid(regKey.GetValue("UserId").ToString());
                _orgname = regKey.GetValue("ClientAuthOrganizationName").ToString();
                _serverUrl = regKey.GetValue("ServerUrl").ToString();
                // Success requires the server URL to end in ".svc"; any other ending returns false
                // even though all values were read.
                if (_serverUrl.EndsWith(".svc"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLog("ReadRegistry - WebAppURL - Exception" + Environment.NewLine + ex.Message, Color.Black);
            }
            finally
            {
                // The finally block closes the key on every path, including the early return true.
                regKey.Close();
            }

            return false;

            #endregion RegistryKey
        }

        /// <summary>
        /// Writes only when the log form has exactly one control; a failed cast or any other
        /// exception is appended to a fixed error log file instead of being shown.
        /// </summary>
        public void WriteLog(string msg, Color color)
        {
            if (string.IsNullOrEmpty(msg)) return;

            try
            {
                if (_formLog?.Controls.Count == 1)
                {
                    RichTextBox richTextBox = null;

                    try
                    {
                        richTextBox = (RichTextBox)_formLog.Controls[0];
                    }
                    catch (Exception ex)
                    {
                        var writer = new StreamWriter(@"C:\LogTapi\TapiOutlookError.log", true);
                        writer.Write("Cast RichTextBox" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                        writer.Flush();
                        writer.Close();
                    }

                    if (richTextBox != null)
                    {
                        string txt = msg + Environment.NewLine;
                        SetLog(txt, color);
                    }
                }
            }
            catch (Exception ex)
            {
                var writer = new StreamWriter(@"C:\LogTapi\TapiOutlookError.log", true);
                writer.Write("WriteLog" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Appends a timestamped, colored entry to the log box; it does nothing unless the form is
        /// visible and holds exactly one control.
        /// </summary>
        private void SetLog(string text, Color color)
        {
            #region Events

            try
            {
                if (_formLog != null)
                {
                    if (_formLog.Controls.Count == 1 && _formLog.Visible)
                    {
                        string dateFormat = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.FullDateTimePattern;
                        // Adds microseconds after the seconds field; ":ss" is tried before ":s",
                        // so a pattern such as "h:mm:ss tt" becomes "h:mm:ss.ffffff tt".
                        dateFormat = System.Text.RegularExpressions.Regex.Replace(dateFormat, "(:ss|:s)", "$1.ffffff");

                        // WriteLog has already added one newline, so this second one leaves a
                        // blank line after each entry; on the re-entry through Invoke the text
                        // already ends in two newlines and is not padded again.
                        if (!text.EndsWith(Environment.NewLine + Environment.NewLine))
                        {
                            text = text + Environment.NewLine;
                        }

                        RichTextBox richTextBox = (RichTextBox)_formLog.Controls[0];
                        // Calls from another thread are re-run on the control's UI thread, and the
                        // current call stops here.
                        if (richTextBox.InvokeRequired)
                        {
                            richTextBox.Invoke(new Action<string, Color>(SetLog), new object[] { text, color });
                            return;
                        }

                        string msg = DateTime.Now.ToLocalTime().ToString(dateFormat) + Environment.NewLine + text;

                        // The caret moves to the end with an empty selection so the color applies
                        // only to the appended text; the color is then reset to the box's default.
                        richTextBox.SelectionStart = richTextBox.TextLength;
                        richTextBox.SelectionLength = 0;
                        richTextBox.SelectionColor = color;
                        richTextBox.AppendText(msg);
                        richTextBox.SelectionColor = richTextBox.ForeColor;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("SetLog - Log kann nicht geschrieben werden\n" + text + "\n" + ex.Message + "\nExceptionType: " + ex.GetType().Name);
            }

            #endregion Events
        }

        /// <summary>
        /// Static so that the static icon setters can report failures; unlike SetLog it checks
        /// neither visibility nor the calling thread, and it swallows every exception.
        /// </summary>
        public static void WriteErrorLog(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;

            try
            {
                if (_formLog != null)
                {
                    if (_formLog.Controls.Count == 1)
                    {
                        RichTextBox richTextBox = null;
                        try
                        {
                            richTextBox = (RichTextBox)_formLog.Controls[0];
                        }
                        catch (Exception)
                        {
                        }

                        if (richTextBox != null)
                        {
                            // Uses the default DateTime format without microseconds, unlike
                            // SetLog.
                            string txt = DateTime.Now.ToLocalTime() + " - " + msg + Environment.NewLine;
                            int start = richTextBox.TextLength;
                            richTextBox.AppendText(txt);
                            // The length of the text just appended; that exact range is selected
                            // and colored red before a blank line is appended after it.
                            int end = richTextBox.TextLength - start;
                            if (end > 0)
                            {
                                richTextBox.Select(start, end);
                                richTextBox.SelectionColor = Color.Red;
                            }
                            richTextBox.AppendText(Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marshals to the startup thread when needed, then shows the disconnected icon with the
        /// message as balloon text.
        /// </summary>
        public static void SetRedIcon(string msg)
        {
            if (_uiControl != null && _uiControl.InvokeRequired)
            {
                _uiControl.Invoke(new Action<string>(SetRedIcon), msg);
                return;
            }
            try
            {
                _notifyIcon.Icon = (Icon)_resource.GetObject("disconnected");
                // Picks the balloon text by length: for example, a 240-character message gives 21
                // + 2 + 240 = 263, which is not below 255, so the message alone is used; a message
                // of 255 characters or more leaves the old text in place.
                if (("Telefonie-Überwachung" + Environment.NewLine + msg).Length < 255)
                {
                    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
                }
                else
                {
                    if (msg.Length < 255)
                    {
                        _notifyIcon.BalloonTipText = msg;
                    }
                }
                _notifyIcon.Visible = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("SetRedIcon" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Same flow as SetRedIcon, but shows the "error" icon.
        /// </summary>
        public static void SetYellowIcon(string msg)
        {
            if (_uiControl != null && _uiControl.InvokeRequired)
            {
                _uiControl.Invoke(new Action<string>(SetYellowIcon), msg);
                return;
            }
            try
            {
                _notifyIcon.Icon = (Icon)_resource.GetObject("error");
                if (("Telefonie-Überwachung" + Environment.NewLine + msg).Length < 255)
                {
                    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
                }
                else
                {
                    if (msg.Length < 255)
                    {
                        _notifyIcon.BalloonTipText = msg;
                    }
                }
                _notifyIcon.Visible = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("SetYellowIcon" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Same flow as SetRedIcon, but shows the "connected" icon; no other code here selects that
        /// icon for the tray.
        /// </summary>
        public static void SetGreenIcon(string msg)
        {
            if (_uiControl != null && _uiControl.InvokeRequired)
            {
                _uiControl.Invoke(new Action<string>(SetGreenIcon), msg);
                return;
            }
            try
            {
                _notifyIcon.Icon = (Icon)_resource.GetObject("connected");
                if (("Telefonie-Überwachung" + Environment.NewLine + msg).Length < 255)
                {
                    _notifyIcon.BalloonTipText = _resourceManager.GetString("TelefonieUeberwachung") + Environment.NewLine + msg;
                }
                else
                {
                    if (msg.Length < 255)
                    {
                        _notifyIcon.BalloonTipText = msg;
                    }
                }
                _notifyIcon.Visible = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("SetGreenIcon" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        #endregion
    }
}

/*
 * Links a desktop client to a telephony server over TCP and turns its call messages into popups
 * and browser pages of a Dynamics CRM web app. First the class connects to CRM through
 * CrmServiceClient, using credentials from a store reached via CredentialClass or typed into a
 * dialog, and reads the user's date settings and a configuration record that gives server name,
 * port and popup options. SocketConnect opens the socket, sends an initincall message and starts
 * an asynchronous receive loop. Each message is a two-byte big-endian length followed by UTF-8
 * XML, which InitXml parses and InitArgsCompleted dispatches by action type. A 30-second timer
 * sends keep-alive messages and reconnects when no answer has arrived for over 45 seconds. Logs,
 * status icons and popups leave the class only through events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.Globalization;

namespace TapiIncallSocketConnection
{
	/// <summary>
	/// Code runs on the caller's thread, the timer's thread-pool thread, socket completion threads
	/// and the STA threads started for popups and browser calls. Fields such as _tapiCom,
	/// _tTestack, _outlookSocket and the global* popup values are shared across these threads. Only
	/// _foundList is read under a Monitor lock.
	/// </summary>
	public class TapiIncallSocketConnection : IDisposable
	{
		/// <summary>
		/// Holds the string table read by GetStringFromRecource. The field is static, so each new
		/// instance's constructor replaces it for every instance.
		/// </summary>
		private static ResourceManager _resourceManager;

        /// <summary>
        /// Holds the hits of the latest incall message, copied from the parsed message in
        /// InitArgsCompleted. The connected branch reads it again to build phone-call and record
        /// URLs for the same call, so it must stay untouched between the two messages.
        /// </summary>
        public List<FoundDaten> FoundList = new List<FoundDaten>();
		
		/// <summary>
		/// Prefix of every credential key. The full key appends _myProps.Protocoll, "://",
		/// _myProps.Host and a slash. GetCredentials, GetLoadCredentials, the save step and both
		/// delete steps in GetService all build the same key, so they have to agree on
		/// _myProps.Url.
		/// </summary>
		private const string tresorkey = "Microsoft_CRM_";
		/// <summary>
		/// Command text sent with the initincall handshake. SocketConnect copies its argument here
		/// after a successful Connect, so it is "connect" on the first start and "reconnect" when
		/// Reconnect reopens the socket.
		/// </summary>
		private string _command;
		private CredentialClass.Credential _vaultCredential;
		/// <summary>
		/// Set from the dialog's remember-me box by GetLoadCredentials and LoadCredentials. When it
		/// is true, GetService writes the typed credentials to the store once WhoAmI has succeeded.
		/// </summary>
		private bool _vaultCredSave;
		/// <summary>
		/// Filled by FetchOrg from the organization's initialversion attribute and only written to
		/// the log.
		/// </summary>
		private Version _crmVersion;
		private CrmServiceClient _orgServ;
		/// <summary>
		/// Its Url decides the protocol and host used in the credential key. GetService sets it
		/// before touching the store; until then Protocoll falls back to "http" and Host to an
		/// empty string.
		/// </summary>
		private readonly DocumentProps _myProps = new DocumentProps();
		private string _incallClient;
		/// <summary>
		/// Host name of the telephony server, taken from the configuration record by Fetch. While
		/// it is empty, ConnectSocket and SocketConnect refuse to connect and return the localized
		/// error text.
		/// </summary>
		private string _servername = string.Empty;
		private Socket _outlookSocket;
		/// <summary>
		/// TCP port from the configuration record. It stays 0 when the value is missing or
		/// unparsable, and ConnectSocket then refuses to connect.
		/// </summary>
		private int _serverport;
		// tapi-popup
		private int _popupposition;
		/// <summary>
		/// When true, the phone call and record pages open only on the connected message of a call
		/// instead of on incall. Each incall and matching connected message overwrites it with the
		/// server's flag.
		/// </summary>
		private bool _openphonecallatconnect;
		// openDataset with openphonecall
		public static bool Openphonecallanddataset;
		private string _serverUrl;
		private string _regServerUrl;
		private TapiCom _tapiCom;
		/// <summary>
		/// Line name from the last ack, incall or connected message. It is reset to null before
		/// every handshake and appended to phone-call URLs as tapiline.
		/// </summary>
		private string _tapiline;
		private string _orgname;
		/// <summary>
		/// Language code; "1031" selects the German resource culture and the German variants of the
		/// fixed log texts, and any other value uses the default lookup.
		/// </summary>
		private string _lcid;
		/// <summary>
		/// Per-message hit list. InitArgsCompleted replaces it before each payload is parsed,
		/// InitXml appends each found entry, and getFoundStringArray copies it under a Monitor
		/// lock. It is null until the first payload arrives.
		/// </summary>
		private List<FoundDaten> _foundList;
		/// <summary>
		/// User id from the configuration record, set by Fetch and sent in every outgoing message.
		/// It stays Guid.Empty, and is then left out of the XML, until Fetch has read it.
		/// </summary>
		public Guid UserId;
		/// <summary>
		/// User id given to the constructor. When it is empty, PrepareFetch asks CRM for the
		/// calling user's configuration record; otherwise it asks for the record of this id.
		/// </summary>
		private Guid _UserId;
        /// <summary>
        /// These four start from the installed UI culture and are replaced by the CRM user settings
        /// in FetchDateTimeFormat. getPopupContent uses them to format the popup timestamp and
        /// passes the language code to the popup.
        /// </summary>
        public string Dateseperator = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.DateSeparator;
        public string Dateformatstring = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.ShortDatePattern;
        public string Timeformatstring = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.ShortTimePattern;
        public string Userlanguagecode = System.Globalization.CultureInfo.InstalledUICulture.LCID.ToString();
		/// <summary>
		/// Assembly version sent as incallVersion in every outgoing message.
		/// </summary>
		private Version _version;
		/// <summary>
		/// Receive state: true while the next receive is the two-byte length header, false while it
		/// is the payload of that length.
		/// </summary>
		private bool _receiveLenght;
		/// <summary>
		/// Time of the last ack, test ack, ready, line error, incall or incoming connected message.
		/// SysTimerElapsed reconnects when it is more than 45 seconds old. Its default is
		/// DateTime.MinValue, so a tick before any answer always reconnects.
		/// </summary>
		private DateTime _tTestack;
		/// <summary>
		/// Args of the first header receive, created in ReceiveXml.
		/// </summary>
		private SocketAsyncEventArgs _initArgs;
		/// <summary>
		/// Args of each later header receive, created at the end of InitArgsCompleted.
		/// </summary>
		private SocketAsyncEventArgs _receiveArgs;
        /// <summary>
        /// Second resource table; showTapiPopup reads the "Connected" icon from it.
        /// </summary>
        private static ResourceManager _resources;
		/// <summary>
		/// Liveness timer. The constructor sets it to 30 seconds; StartSystemTimer and
		/// StopSystemTimer enable and disable it.
		/// </summary>
		private System.Timers.Timer sysTimer = new System.Timers.Timer();
		/// <summary>
		/// Popup currently shown; showTapiPopup closes it before creating the next one.
		/// </summary>
		private IncallForm incallForm;
		private Thread _openDatasetThread;
		private Thread _openPhonecallThread;
		/// <summary>
		/// Private memory at the first memory log, kept as the baseline of the later "Start" line.
		/// </summary>
		private long memoryUsedStart;
		/// <summary>
		/// CallIdentity of the last incall message. A connected message acts only when it carries
		/// the same identity, and the field is cleared afterwards, so each incall pairs with at
		/// most one connected message.
		/// </summary>
		private string lastCallIdentity;
		/// <summary>
		/// The global* fields keep the incall message's hits, open mode and popup values so that a
		/// later connected message for the same call can act on them.
		/// </summary>
		private string[][] globalFoundStrArr;
		private int globalOpenPhoneCall;
		private int globalPopupHeight;
		private int globalPopupWidth;
		private int globalPopupTimeout;
		private int globalPopupPosition;
		private DateTime global_showPopupDateTime;
		/// <summary>
		/// Last WhoAmI failure text, built in GetService's catch together with any inner exception.
		/// </summary>
		private string _lastError;
		/// <summary>
		/// Set once any WriteLog(true, ...) call runs and never cleared by the code shown.
		/// </summary>
		private bool _errorFound;
		/// <summary>
		/// "1" turns on the memory log on test acks and is passed on to the popup content as Log.
		/// </summary>
		public string paramLog = "0";
		/// <summary>
		/// The instance log events are raised with a null sender and the static ones serve the
		/// static log methods. Icon and popup events carry this instance as the sender.
		/// </summary>
		public event EventHandler<WriteLogEventArgs> WriteSockMsg;
		public static event EventHandler<WriteLogEventArgs> WriteStaticSockMsg;
		public event EventHandler<WriteLogEventArgs> WriteSockErrorMsg;
		public static event EventHandler<WriteLogEventArgs> WriteSockErrMsg;
		public event EventHandler<WriteLogEventArgs> SetRedIco;
		public event EventHandler<WriteLogEventArgs> SetYellowIco;
		public event EventHandler<WriteLogEventArgs> SetGreenIco;
		public event EventHandler<EventArgs> ClearLog;
		public event EventHandler<OpenPopupEventArgs> ShowIncallPopup;
		public event EventHandler<OpenDatasetEventArgs> ShowDataSet;
		/// <summary>
		/// Static base address for every browser URL built here, shared by all instances. The
		/// constructor derives it from the server URL when none is given.
		/// </summary>
		public static Uri WebAppUrl { get; set; }
		/// <summary>
		/// Id of the configuration record read in Fetch.
		/// </summary>
		public static string DatasetId { get; set; }
		public string Domain;
		public string UserName;
		public string Passwort;

		/// <summary>
		/// Culture used to parse numbers in InitXml and to format type codes in
		/// getFoundStringArray.
		/// </summary>
		private CultureInfo culture = CultureInfo.CurrentCulture;
		#region Init
		/// <summary>
		/// Loads both resource tables, stores the arguments and wires the timer, but opens no
		/// connection. Callers run FetchTapiInterface and then ConnectSocket.
		/// </summary>
		public TapiIncallSocketConnection(string serverUrl, string orgname, Uri webAppUrl, string incallClient, string regServerUrl, Guid userId, string lcid)
		{
			_resources = new ResourceManager("TapiIncallSocketConnection.TapiRessourcen", Assembly.GetExecutingAssembly());
			_resourceManager = new ResourceManager("TapiIncallSocketConnection.ConnectionResources", Assembly.GetExecutingAssembly());
			_version = getVersion();
			_UserId = userId;
			_lcid = lcid;
			// Splits serverUrl into pieces. urlParts[0] is the scheme with its colon, and host is
			// the text between "//" and the next slash. A URL without "//" gives IndexOf -1, so
			// Substring starts at index 1.
			var urlParts = serverUrl.Split('/');
			var startIndex = serverUrl.IndexOf("//", StringComparison.Ordinal);
			var hostwithPath = serverUrl.Substring(startIndex + 2);
			var host = hostwithPath.Split('/')[0];
			WebAppUrl = webAppUrl;
			// A null webAppUrl is derived from the server URL. The result is scheme, "//" and host
			// when the host starts with the organization name or ends with ".dynamics.com".
			// Otherwise "/" and the organization name are added, so host srv01 with orgname org1
			// gives the path /org1.
			if (WebAppUrl == null && host != string.Empty)
			{
				WebAppUrl = host.ToLower().StartsWith(orgname.ToLower()) || host.ToLower().EndsWith(".dynamics.com") ? new Uri(urlParts[0] + "//" + host) : new Uri(urlParts[0] + "//" + host + "/" + orgname);
			}
			_serverUrl = serverUrl;
			_regServerUrl = regServerUrl;
			_incallClient = incallClient;
            _tapiCom = new TapiCom();
			_orgname = orgname;
			// The timer ticks every 30000 ms. SysTimerElapsed uses the 45-second limit on these
			// ticks, so an absent answer is noticed on the second tick.
			sysTimer.Interval = 30000;
			sysTimer.Elapsed += SysTimerElapsed;
			WriteLog("WebAppUrl: " + (WebAppUrl == null ? "" : WebAppUrl.ToString()));
			WriteLog("ServerUrl: " + _serverUrl);
			WriteLog("CRM Version: " + (_crmVersion == null ? "" : _crmVersion.ToString()));
			WriteLog("LCID: " + _lcid);
			Domain = string.Empty;
		}
        #endregion
        #region Resources
        /// <summary>
        /// Looks up a localized string. Only "1031" selects de-DE; an empty or any other code falls
        /// back to ResourceManager's default lookup, which uses the current UI culture.
        /// </summary>
        private string GetStringFromRecource(string key, string lcid)
        {
            if (string.IsNullOrEmpty(lcid))
            {
                return _resourceManager.GetString(key);
            }
            if (lcid == "1031")
            {
                return _resourceManager.GetString(key, CultureInfo.CreateSpecificCulture("de-DE"));
            }
            return _resourceManager.GetString(key);
        }
        #endregion
        #region InitOrgService
        /// <summary>
        /// Builds the CRM client and reads the organization version. FetchOrg tries GetService once
        /// more when the first call returned null, so a failed sign-in can show the credential
        /// dialog twice.
        /// </summary>
        public void InitOrgService()
		{
			try
			{
				_orgServ = GetService();
				if (_orgServ != null)
				{
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10010", _lcid) + Environment.NewLine);
				}
				FetchOrg();
			}
			catch (Exception e)
			{
				WriteErrorLog("InitOrgService - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name);
			}
		}
        #endregion
        #region FetchTapiInterface
        /// <summary>
        /// Runs the CRM steps in the needed order. The client must exist before the date settings
        /// and the configuration record can be read, and Fetch must have filled server name and
        /// port before ConnectSocket is useful.
        /// </summary>
        public void FetchTapiInterface()
		{
			InitOrgService();
			FetchDateTimeFormat();
			Fetch();
		}
        #endregion
        #region ConnectSocket
        /// <summary>
        /// Connects only when Fetch has supplied both a server name and a non-zero port; otherwise
        /// it returns the localized "not connected" text without touching the socket.
        /// </summary>
        public string ConnectSocket()
		{
			if ((!string.IsNullOrEmpty(_servername)) && _serverport != 0)
			{
				return SocketConnect("connect");
			}
			return GetStringFromRecource("C20003", _lcid);
		}
        #endregion
        #region static

        /// <summary>
        /// WinINet cookie functions called through P/Invoke. InternetSetCookieEx returns the
        /// InternetCookieState values declared at the end of the class.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool InternetSetCookie(string lpszUrlName, string lbszCookieName, string lpszCookieData);

		[DllImport("wininet.dll", SetLastError = true)]
		public static extern bool InternetGetCookie(string url, string cookieName, StringBuilder cookieData, ref int size); 
        [DllImport("wininet.dll")]
        private static extern InternetCookieState InternetSetCookieEx(string lpszURL, string lpszCookieName, string lpszCookieData, int dwFlags, int dwReserved);
        #endregion
        #region GetService
        /// <summary>
        /// Benutzerdaten aus dem Credentialmanager holen
        /// </summary>
        /// <returns></returns>
        private CrmServiceClient GetService()
		{
            // GetService signs in to CRM and returns the client, or null. status records how far
            // it got so a NullReferenceException can be located. Stored credentials are tried
            // first; when they are missing or rejected, the dialog asks for new ones and the
            // method calls itself again. Each retry needs the user to confirm the dialog, so a
            // cancel ends the recursion.
            string status = "start";
            try
            {
                // Throws UriFormatException on a malformed server URL. The outer catch turns that
                // into a null result.
                var webApp = new Uri(_serverUrl);

                // The credential key's host comes from WebAppUrl for the "outlook" client and from
                // the server URL for any other client, so the two clients look up different store
                // entries when the addresses differ.
                if (_incallClient == "outlook")
                {
                    _myProps.Url = WebAppUrl.ToString();
                }
                else
                {
                    _myProps.Url = _serverUrl;
                }

                if (GetCredentials(ref _vaultCredential.UserName, ref _vaultCredential.CredentialBlob))
                {
                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10005", _lcid) + Environment.NewLine);
                }
                else
                {
                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10006", _lcid) + Environment.NewLine);
                }

                // No user name after the store lookup: GetLoadCredentials tries the store again
                // and then shows the dialog. On OK the whole sign-in restarts with the typed
                // values. On cancel the name stays empty, so no client is built below.
                if (string.IsNullOrEmpty(_vaultCredential.UserName))
                {
                    if (GetLoadCredentials(ref _vaultCredential.UserName, ref _vaultCredential.CredentialBlob)) return GetService();
                }

                CrmServiceClient orgServClient = null;
                if (!string.IsNullOrEmpty(_vaultCredential.UserName))
                {
                    status = "before init SecurityProtocolType.Tls12";
                    // This assignment sets the protocol for every ServicePointManager connection
                    // in the process, including the HttpWebRequest calls further down.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    WriteLog("GetService - SecurityProtocolType.Tls12" + Environment.NewLine);
                    WriteLog("GetService - Url: " + webApp + Environment.NewLine);

                    //Create client credentials using a user name
                    var connectionString = new StringBuilder();
                    connectionString.Append("Url=");
                    connectionString.Append(webApp);
                    connectionString.Append("; Username=");
                    connectionString.Append(_vaultCredential.UserName);
                    connectionString.Append("; Password=");
                    connectionString.Append(_vaultCredential.CredentialBlob);
                    connectionString.Append("; authtype=OAuth; AppId=YOUR_APP_ID; RedirectUri=YOUR_REDIRECT_URI;");
                    orgServClient = new CrmServiceClient(connectionString.ToString());
                }

                WriteLog("GetService - " + GetStringFromRecource("C10010", _lcid) + Environment.NewLine);
                try
                {
                    // WhoAmI serves as a sign-in probe. Any exception jumps to the catch below,
                    // which tells credential-type failures apart from others.
                    if (orgServClient != null)
                    {
                        orgServClient.Execute(new OrganizationRequest { RequestName = "WhoAmI" });
                    }
                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10011", _lcid) + Environment.NewLine);

                    #region Save Credentail in Outlook
                    // After the probe has succeeded, the stored entry is written only when the
                    // user ticked remember-me in the dialog. A failed save is logged and does not
                    // stop the sign-in.
                    if (_vaultCredSave)
                    {
                        try
                        {
                            CredentialClass.Create(tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/", _vaultCredential.UserName, _vaultCredential.CredentialBlob);
                            WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10012", _lcid) + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10013", _lcid) + Environment.NewLine + ex.Message + Environment.NewLine);

                        }
                    }
                    #endregion

                    #region redirect check
                    // Posts an empty request to the web app. If the final response address no
                    // longer starts with WebAppUrl, the request was redirected elsewhere, and the
                    // branch below tests WhoAmI again before trusting the stored credentials.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(WebAppUrl);
                    req.Method = "POST";
                    req.ContentLength = 0;

                    if (!string.IsNullOrEmpty(_vaultCredential.UserName))
                    {
                        req.Credentials = new NetworkCredential(_vaultCredential.UserName, _vaultCredential.CredentialBlob);
                        WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10014", _lcid) + Environment.NewLine);
                    }
                    else
                    {
                        req.UseDefaultCredentials = true;
                        WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10015", _lcid) + Environment.NewLine);
                    }

                    try
                    {
                        // HttpWebRequest throws WebException for error status codes, so those
                        // responses end up in the WebException catch and not in the redirect test.
                        var response = (HttpWebResponse)req.GetResponse();
                        WriteLog("GetService - WebAppUrl: " + (WebAppUrl == null ? "" : WebAppUrl.ToString()) + Environment.NewLine);
                        if (!response.ResponseUri.ToString().StartsWith(WebAppUrl.ToString()))
                        {
                            response.Close();
                            WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10016", _lcid) + Environment.NewLine);
                            if (!string.IsNullOrEmpty(_vaultCredential.UserName))
                            {
                                WriteLog(MethodBase.GetCurrentMethod().Name + " - UserName: " + _vaultCredential.UserName + Environment.NewLine);
                                WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10017", _lcid) + Environment.NewLine);
                                try
                                {
                                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10018", _lcid) + Environment.NewLine);
                                    // orgServClient is non-null here because a user name exists,
                                    // so the client was built above.
                                    orgServClient.Execute(new OrganizationRequest { RequestName = "WhoAmI" });
                                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10011", _lcid) + Environment.NewLine);
                                    return orgServClient;
                                }
                                catch (TimeoutException e)
                                {
                                    WriteErrorLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10018", _lcid) + " - TimeoutException" + Environment.NewLine + e.Message + Environment.NewLine);
                                    return orgServClient;
                                }
                                catch (Exception ex)
                                {
                                    WriteErrorLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C10018", _lcid) + " - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + " - ExceptionType: " + ex.GetType().Name);
                                    try
                                    {
                                        WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10019", _lcid));
                                        CredentialClass.Delete(tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/");
                                        WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10020", _lcid));
                                        if (LoadCredentials(ref _vaultCredential.UserName, ref _vaultCredential.CredentialBlob)) return GetService();
                                    }
                                    catch (Exception ex1)
                                    {
                                        WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10021", _lcid) + Environment.NewLine + ex1.Message);
                                    }
                                }


                            }
                            else
                            {
                                // A redirect without a user name goes straight to the dialog and
                                // retries on OK.
                                if (LoadCredentials(ref _vaultCredential.UserName, ref _vaultCredential.CredentialBlob)) return GetService();
                            }
                        }
                        response.Close();
                    }
                    catch (WebException ex)
                    {
                        // A WebException is logged only when there is no response, or when the
                        // final address is neither under WebAppUrl nor contains
                        // "authentication:windows". The other cases pass silently and the client
                        // is still returned.
                        if (ex.Response == null || (!ex.Response.ResponseUri.ToString().StartsWith(WebAppUrl.ToString()) && !ex.Response.ResponseUri.ToString().Contains("authentication:windows")))
                        {
                            WriteErrorLog("GetService - WebRequest - WebException" + Environment.NewLine + "ResponseUri: " + (ex.Response == null || ex.Response.ResponseUri == null ? "" : ex.Response.ResponseUri.ToString()) + Environment.NewLine + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("GetService - WebRequest - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
                    }
                    #endregion

                    return orgServClient;
                }
                catch (Exception e)
                {
                    _lastError = "WhoAmI - " + e.GetType().Name + ": " + e.Message;
                    WriteErrorLog(_lastError);

                    if (e.InnerException != null)
                    {
                        _lastError += Environment.NewLine + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
                    }

                    // The type names are compared as full strings, so only these exact types count
                    // as credential failures, not subclasses such as generic FaultException types.
                    // For those, the stored entry is deleted and the dialog opens; on OK the
                    // method starts over, on cancel it returns null.
                    if (e.GetType().ToString() == "System.ServiceModel.FaultException" || (e.InnerException != null && e.InnerException.GetType().ToString() == "System.ServiceModel.FaultException" && ((FaultException)e.InnerException).Code.SubCode.Name == "FailedAuthentication") || e.GetType().ToString() == "System.ServiceModel.Security.MessageSecurityException" || e.GetType().ToString() == "System.InvalidOperationException" || e.GetType().ToString() == "System.ArgumentNullException")
                    {
                        WriteLog(false, "GetService", _lastError);
                        if (!string.IsNullOrEmpty(_vaultCredential.UserName))
                        {
                            try
                            {
                                WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10019", _lcid));
                                CredentialClass.Delete(tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/");
                                WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10020", _lcid));
                            }
                            catch (Exception f)
                            {
                                WriteLog(false, MethodBase.GetCurrentMethod().Name, GetStringFromRecource("C10021", _lcid) + Environment.NewLine + f.Message);
                            }
                        }
                        if (GetLoadCredentials(ref _vaultCredential.UserName, ref _vaultCredential.CredentialBlob)) return GetService();
                        return null;
                    }
                    // Any other WhoAmI failure is logged as an error, which also sets _errorFound,
                    // and no client is returned.
                    var error = "WhoAmI2 - " + e.GetType().Name + ": " + e.Message;
                    if (e.InnerException != null)
                    {
                        error += Environment.NewLine + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
                    }
                    WriteLog(true, "GetService", error);
                    return null;
                }
            }
            catch (NullReferenceException ex)
            {
                WriteErrorLog("GetService - NullReferenceException" + Environment.NewLine + ex.Message + Environment.NewLine + "Status: " + status + Environment.NewLine);
                return null;
            }
            catch (Exception e)
            {
                WriteErrorLog("GetService - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                return null;
            }
        }
        #endregion
        #region GetCredential
		/// <summary>
		/// Reads user name and password from the store under the key built from _myProps. Any
		/// exception, including a missing entry, leaves both ref values unchanged and returns
		/// false.
		/// </summary>
		private bool GetCredentials(ref string username, ref string password)
		{
			try
			{
				WriteLog(GetStringFromRecource("C10002", _lcid) + Environment.NewLine + tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/" + Environment.NewLine);

				CredentialClass.Credential credential = CredentialClass.Load(tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/");

				WriteLog(GetStringFromRecource("C10004", _lcid) + Environment.NewLine);
				username = credential.UserName;
				password = credential.CredentialBlob;
				return true;
			}
			catch (Exception)
			{
				WriteLog(GetStringFromRecource("C10003", _lcid) + Environment.NewLine);
				return false;
			}
		}
		/// <summary>
		/// Same store lookup as GetCredentials. When it fails, the dialog opens instead; OK returns
		/// the typed values and the remember-me choice, Cancel returns false with the ref values
		/// unchanged.
		/// </summary>
		private bool GetLoadCredentials(ref string username, ref string password)
		{
			try
			{
				WriteLog(GetStringFromRecource("C10002", _lcid) + Environment.NewLine + tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/");
				CredentialClass.Credential credential = CredentialClass.Load(tresorkey + _myProps.Protocoll + "://" + _myProps.Host + "/");

				WriteLog(GetStringFromRecource("C10004", _lcid) + Environment.NewLine);
				username = credential.UserName;
				password = credential.CredentialBlob;
				return true;
			}
			catch (Exception e)
			{
				WriteLog(GetStringFromRecource("C10003", _lcid) + Environment.NewLine + e.Message + Environment.NewLine);
				var credDialog = new CredDialog();
				if (credDialog.ShowDialog() == DialogResult.OK)
				{
					WriteLog(GetStringFromRecource("C10022", _lcid) + Environment.NewLine);
					username = credDialog.txtUsername.Text;
					password = credDialog.txtPassword.Text;
					_vaultCredSave = credDialog.chkRememberMe.Checked;
					return true;
				}
				else
				{
					WriteLog(GetStringFromRecource("C10023", _lcid) + Environment.NewLine);
					return false;
				}
			}
		}
		/// <summary>
		/// Dialog only, with no store lookup. It is used after a stored entry has been deleted, so
		/// the user must type new credentials.
		/// </summary>
		private bool LoadCredentials(ref string username, ref string password)
		{
			var credDialog = new CredDialog();
			if (credDialog.ShowDialog() == DialogResult.OK)
			{
				WriteLog(GetStringFromRecource("C10022", _lcid) + Environment.NewLine);
				username = credDialog.txtUsername.Text;
				password = credDialog.txtPassword.Text;
				_vaultCredSave = credDialog.chkRememberMe.Checked;
				return true;
			}
			else
			{
				WriteLog(GetStringFromRecource("C10023", _lcid) + Environment.NewLine);
				return false;
			}
		}
		#endregion
		#region Fetch
		/// <summary>
		/// Creates the client when it is still missing and reads the organization's initialversion.
		/// The version is set only when exactly one organization row comes back. A malformed
		/// version string throws inside new Version and is logged by the catch.
		/// </summary>
		public void FetchOrg()
		{
			try
			{
				if (_orgServ == null) _orgServ = GetService();
				if (_orgServ != null)
				{
					string fetchstrOrg = "<fetch mapping='logical' version='1.0'><entity name='organization'><attribute name='initialversion' /><attribute name='organizationid' /></entity></fetch>";
					WriteLog("FetchStrOrg: " + fetchstrOrg);
					var fetchOrgResult = _orgServ.RetrieveMultiple(new FetchExpression(fetchstrOrg));
					WriteLog("FetchOrgResult-Count: " + fetchOrgResult.Entities.Count);
					if (fetchOrgResult.Entities.Count == 1)
					{
						if (fetchOrgResult.Entities[0].Contains("initialversion"))
						{
							var initialversion = fetchOrgResult.Entities[0].Attributes["initialversion"].ToString();
							_crmVersion = new Version(initialversion);
						}
						else
						{
							WriteLog("initialversion is not available");
						}
					}
				}
			}
			catch (Exception e)
			{
				WriteErrorLog("FetchOrg - " + e.Message + " - ExceptionType: " + e.GetType().Name);
			}
		}
		/// <summary>
		/// Wraps a FetchXML query in a SOAP RetrieveMultiple envelope and posts it with the default
		/// network credentials. It returns the raw response XML, or an empty string when there is
		/// no response stream. fetchStr is inserted as markup, so it must be well-formed XML.
		/// </summary>
		public string ExecuteSoapFetch(string fetchStr, string crmserver)
		{
			var soap = @"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">" +
								 @"<soap:Body>" +
								 @"<RetrieveMultiple xmlns=""http://schemas.microsoft.com/xrm/2011/Contracts/Services"" xmlns:i=""http://www.w3.org/2001/XMLSchema-instance"">" +
								 @"<query i:type=""a:FetchExpression"" xmlns:a=""http://schemas.microsoft.com/xrm/2011/Contracts"">" +
								 @"<a:Query>" + fetchStr + @"</a:Query>" +
								 @"</query>" +
								 @"</RetrieveMultiple>" +
								 @"</soap:Body>" +
								 @"</soap:Envelope>";
			// Exceptions from the request are not caught here and reach the caller.
			var req = (HttpWebRequest)WebRequest.Create(crmserver);
			req.Credentials = CredentialCache.DefaultNetworkCredentials;
			req.Headers.Add("SOAPAction", "http://schemas.microsoft.com/xrm/2011/Contracts/Services/IOrganizationService/RetrieveMultiple");
			req.Headers.Add("ContentLength", soap.Length.ToString(CultureInfo.InvariantCulture));
			req.Accept = "application/xml, text/xml, */*";
			req.Method = "POST";
			req.ContentType = "text/xml; charset=utf-8";
			req.MediaType = "application/soap+xml";

			using (Stream requestStream = req.GetRequestStream())
			{
				using (StreamWriter streamWriter = new StreamWriter(requestStream))
				{
					streamWriter.Write(soap);
				}
			}
			WebResponse response = req.GetResponse();
			var streamResponse = response.GetResponseStream();
			if (streamResponse == null)
			{
				return string.Empty;
			}
			var r = new StreamReader(streamResponse);
			var xmldoc = r.ReadToEnd();
			r.Close();
			response.Close();
			return xmldoc;
		}

        /// <summary>
        /// The eq-userid operator limits the usersettings row to the signed-in user, so exactly one
        /// row is expected.
        /// </summary>
        public string PrepareFetchDateTimeFormat()
		{
			var fetchstr = "<fetch mapping='logical' version='1.0' >" +
										 "<entity name='usersettings'>"								 +
											 "<filter type='and' >"									 +
												 "<condition attribute='systemuserid' operator='eq-userid' />" +
											 "</filter>"															 +
											 "<attribute name='dateseparator' />"			 +
											 "<attribute name='dateformatstring' />"		 +
											 "<attribute name='timeformatstring' />"		 +
											 "<attribute name='uilanguageid' />"					 +
									 "</entity>"														 +
								 "</fetch>";
			return fetchstr;
		}
        /// <summary>
        /// Replaces the date separator, date and time patterns and UI language with the CRM user's
        /// settings. Each value is replaced only when its attribute is present; otherwise the
        /// installed-culture default stays and a static error log is written. Without a client it
        /// logs and returns.
        /// </summary>
        public void FetchDateTimeFormat()
		{
			try
			{
				if (_orgServ == null)
				{
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("F10000", _lcid) + Environment.NewLine);
					return;
				}

				var fetchstr = PrepareFetchDateTimeFormat();

				EntityCollection fetchResult = _orgServ.RetrieveMultiple(new FetchExpression(fetchstr));

				// Zero or several rows leave all four values unchanged.
				if (fetchResult != null && fetchResult.Entities.Count == 1)
				{
					#region Container muss vorhanden sein
					if (fetchResult.Entities[0].Attributes.ContainsKey("dateseparator"))
					{
						Dateseperator = fetchResult.Entities[0].Attributes["dateseparator"].ToString();
					}
					else
					{
						if (_lcid == "1031")
						{
							WriteErrLog("FetchDateTimeFormat - Dateseperator ist nicht verfügbar.");
						} 
						else
						{
							WriteErrLog("FetchDateTimeFormat - Dateseperator is not available.");
						}
					}
					if (fetchResult.Entities[0].Attributes.ContainsKey("dateformatstring"))
					{
						Dateformatstring = fetchResult.Entities[0].Attributes["dateformatstring"].ToString();
					}
					else
					{
						if (_lcid == "1031")
						{
							WriteErrLog("FetchDateTimeFormat - Dateformatstring ist nicht verfügbar.");
						} 
						else
						{
							WriteErrLog("FetchDateTimeFormat - Dateformatstring is not available.");
						}
					}
					if (fetchResult.Entities[0].Attributes.ContainsKey("timeformatstring"))
					{
						Timeformatstring = fetchResult.Entities[0].Attributes["timeformatstring"].ToString();
					}
					else
					{
						if (_lcid == "1031")
						{
							WriteErrLog("FetchDateTimeFormat - Timeformatstring ist nicht verfügbar.");
						} 
						else
						{
							WriteErrLog("FetchDateTimeFormat - Timeformatstring is not available.");
						}
					}
					if (fetchResult.Entities[0].Attributes.ContainsKey("uilanguageid"))
					{
						Userlanguagecode = fetchResult.Entities[0].Attributes["uilanguageid"].ToString();
					}
					else
					{
						if (_lcid == "1031")
						{
							WriteErrLog("FetchDateTimeFormat - Userlanguagecode ist nicht verfügbar.");
						}
						else
						{
							WriteErrLog("FetchDateTimeFormat - Userlanguagecode is not available.");
						}
					}
					WriteLog("FetchDateTimeFormat - Dateseperator: " + Dateseperator + " - Dateformatstring: " + Dateformatstring + " - Timeformatstring: " + Timeformatstring);
					#endregion
				}
				else
				{
					if (_lcid == "1031")
					{
						WriteErrLog("FetchDateTimeFormat - kein Fetch-Ergebnis");
					}
					else
					{
						WriteErrLog("FetchDateTimeFormat - no Fetch-Result");
					}
				}
			}
			catch (FaultException soapEx)
			{
				WriteErrorLog("FetchDateTimeFormat - FaultException - " + soapEx.Message + Environment.NewLine + "StackTrace: " + soapEx.StackTrace + Environment.NewLine);
				WriteLog("FetchDateTimeFormat - Dateseperator: " + Dateseperator + " - Dateformatstring: " + Dateformatstring + " - Timeformatstring: " + Timeformatstring);
			}
			catch (Exception ex)
			{
				WriteErrorLog("FetchDateTimeFormat - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
				WriteLog("FetchDateTimeFormat - Dateseperator: " + Dateseperator + " - Dateformatstring: " + Dateformatstring + " - Timeformatstring: " + Timeformatstring);
			}
		}
		/// <summary>
		/// Builds the FetchXML for the configuration record. An empty constructor user id selects
		/// the calling user's record; otherwise the given id is matched directly.
		/// </summary>
		public string PrepareFetch()
		{
			var stbuilder = new StringBuilder();
			stbuilder.Append("<fetch mapping='logical' version='1.0' >");
			stbuilder.Append("<entity name='donau_tapiinterface'>");
			stbuilder.Append("<filter type='and'>");
			if (_UserId == Guid.Empty)
			{
				stbuilder.Append("<condition attribute='donau_benutzerid' operator='eq-userid' />");
			}
			else
			{
				stbuilder.Append("<condition value='" + _UserId + "' attribute='donau_benutzerid' operator='eq' />");
			}
			stbuilder.Append("</filter>");
			// Two outer joins over donau_parentid add the parent (alias P1) and the parent's
			// parent (alias P2) with the same option attributes. The sort order decides which
			// record is Entities[0], the only row Fetch reads.
			var strAttribute = "<attribute name='donau_tapiinterfaceid' />" +
												 "<attribute name='donau_tapimanager' />" +
												 "<attribute name='donau_inport' />" +
												 "<attribute name='donau_benutzerid' />" +
												 "<attribute name='donau_popupposition' />" +
												 "<attribute name='donau_openphonecallanddataset' />" +
												 "<attribute name='donau_openphonecallatconnect' />" +
												 "<link-entity link-type='outer' alias='P1' to='donau_parentid' name='donau_tapiinterface'>" +
												 "<attribute name='donau_tapiinterfaceid' />" +
												 "<attribute name='donau_tapimanager' />" +
												 "<attribute name='donau_inport' />" +
												 "<attribute name='donau_popupposition' />" +
												 "<attribute name='donau_openphonecallanddataset' />" +
												 "<attribute name='donau_openphonecallatconnect' />" +
												 "<link-entity link-type='outer' alias='P2' to='donau_parentid' name='donau_tapiinterface'>" +
												 "<attribute name='donau_tapiinterfaceid' />" +
												 "<attribute name='donau_tapimanager' />" +
												 "<attribute name='donau_inport' />" +
												 "<attribute name='donau_popupposition' />" +
												 "<attribute name='donau_openphonecallanddataset' />" +
												 "<attribute name='donau_openphonecallatconnect' />" +
												 "</link-entity>" +
												 "</link-entity>" +
												 "<order descending='1' attribute='donau_configtype' />" +
												 "<order descending='0' attribute='donau_currentoutcalltapiline' />" +
												 "<order descending='0' attribute='donau_name' />" +
												 "</entity>" +
												 "</fetch>";
			// Concatenating the StringBuilder with a string calls its ToString.
			return stbuilder + strAttribute;
		}
		/// <summary>
		/// Reads the configuration record and fills server name, port, popup position and the two
		/// open flags. Each pass of the prefix loop overwrites a value only when its key exists, so
		/// the record's own value wins over P1, which wins over P2. If only P2 and the record set
		/// the port, the record's port is used.
		/// </summary>
		public void Fetch()
		{
			try
			{
				if (_orgServ == null)
				{
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("F10000", _lcid) + Environment.NewLine);
					return;
				}
				var fetchstr = PrepareFetch();
				EntityCollection fetchResult = _orgServ.RetrieveMultiple(new FetchExpression(fetchstr));
				if (fetchResult != null && fetchResult.Entities.Count > 0)
				{
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("F10001", _lcid) + fetchResult.Entities.Count + Environment.NewLine);
					var strManager = string.Empty;
					var strPort = string.Empty;
					var strPopUpPos = string.Empty;
					var strPhonecallAndDataset = string.Empty;
					var strPhoneCallAtConnect = string.Empty;
					foreach (var attributePrefix in new[] { "P2.", "P1.", "" })
					{
						// The unprefixed id is read in every pass, so DatasetId always ends up as
						// the record's own id.
						if (fetchResult.Entities[0].Attributes.ContainsKey("donau_tapiinterfaceid"))
						{
							DatasetId = fetchResult.Entities[0].Attributes["donau_tapiinterfaceid"].ToString();
						}

						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_tapimanager"))
						{
							// Joined attributes arrive wrapped in AliasedValue and are unwrapped
							// through Value. Values of the record itself are read directly, and
							// the popup position there is an OptionSetValue whose integer is used.
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								strManager = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_tapimanager"]).Value.ToString();
							}
							else
							{
								strManager = fetchResult.Entities[0].Attributes[attributePrefix + "donau_tapimanager"].ToString();
							}
						}
						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_inport"))
						{
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								strPort = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_inport"]).Value.ToString();
							}
							else
							{
								strPort = fetchResult.Entities[0].Attributes[attributePrefix + "donau_inport"].ToString();
							}
						}
						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_popupposition"))
						{
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								strPopUpPos = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_popupposition"]).Value.ToString();
							}
							else
							{
								strPopUpPos = ((OptionSetValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_popupposition"]).Value.ToString(CultureInfo.InvariantCulture);
							}
						}
						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_openphonecallanddataset"))
						{
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								strPhonecallAndDataset = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_openphonecallanddataset"]).Value.ToString();
							}
							else
							{
								strPhonecallAndDataset = fetchResult.Entities[0].Attributes[attributePrefix + "donau_openphonecallanddataset"].ToString();
							}
						}
						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_openphonecallatconnect"))
						{
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								strPhoneCallAtConnect = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_openphonecallatconnect"]).Value.ToString();
							}
							else
							{
								strPhoneCallAtConnect = fetchResult.Entities[0].Attributes[attributePrefix + "donau_openphonecallatconnect"].ToString();
							}
						}
						if (fetchResult.Entities[0].Attributes.ContainsKey(attributePrefix + "donau_benutzerid"))
						{
							if (attributePrefix == "P2." || attributePrefix == "P1.")
							{
								var strUserId = ((AliasedValue)fetchResult.Entities[0].Attributes[attributePrefix + "donau_benutzerid"]).Value.ToString();
								UserId = new Guid(strUserId);
							}
							else
							{
								UserId = ((EntityReference)fetchResult.Entities[0].Attributes[attributePrefix + "donau_benutzerid"]).Id;
							}
						}
					}
					// A value with exactly two colons takes the middle part without its leading
					// slashes, so scheme, "//", name and port separated by colons yield only the
					// name. Any other form, including "name:port", is used unchanged as the host
					// name.
					if (!string.IsNullOrEmpty(strManager))
					{
						//Host Serverkonfiguration auslesen
						var hostarry = strManager.Split(':');
						if (hostarry.Length == 3)
						{
							_servername = hostarry[1].TrimStart('/');
						}
						else
						{
							_servername = strManager;
						}
					}
					// int.TryParse writes 0 to _serverport when it fails, so an invalid port also
					// stops ConnectSocket from connecting.
					if (!string.IsNullOrEmpty(strPort) && !int.TryParse(strPort, out _serverport))
					{
						WriteLog("falscher TapiManager-Port");
					}
					// An unparsable value leaves 0. The stored option values 946410001 to
					// 946410004 become positions 1 to 4, and any other number is kept as it is.
					if (!string.IsNullOrEmpty(strPopUpPos))
					{
						if (!int.TryParse(strPopUpPos, out _popupposition))
						{
							WriteLog("falsche Popupposition - " + strPopUpPos);
						}
						if (_popupposition == 946410001)
						{
							_popupposition = 1;
						}

						if (_popupposition == 946410002)
						{
							_popupposition = 2;
						}

						if (_popupposition == 946410003)
						{
							_popupposition = 3;
						}

						if (_popupposition == 946410004)
						{
							_popupposition = 4;
						}
					}
					// bool.TryParse ignores case, so the "True"/"False" text of a boolean
					// attribute parses. A missing or invalid value gives false.
					if (!string.IsNullOrEmpty(strPhonecallAndDataset))
					{
						if (!bool.TryParse(strPhonecallAndDataset, out Openphonecallanddataset))
						{
							Openphonecallanddataset = false;
						}
					}
					else
					{
						Openphonecallanddataset = false;
					}
					if (!string.IsNullOrEmpty(strPhoneCallAtConnect))
					{
						if (!bool.TryParse(strPhoneCallAtConnect, out _openphonecallatconnect))
						{
							_openphonecallatconnect = false;
						}
					}
					else
					{
						_openphonecallatconnect = false;
					}
					var debugstr = new StringBuilder();
					debugstr.AppendLine("ServerName: " + _servername);
					debugstr.AppendLine("ServerPort: " + strPort);
					debugstr.AppendLine("PopupPosition: " + strPopUpPos);
					debugstr.AppendLine("OpenPhonecallAndDataset: " + strPhonecallAndDataset);
					debugstr.AppendLine("openPhonecallAtConnect: " + strPhoneCallAtConnect);
					WriteLog(debugstr.ToString());
				}
				else
				{
					// Reached when no record was found. A null result would throw at Entities and
					// end in the generic catch.
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("F10001", _lcid) + fetchResult.Entities.Count + Environment.NewLine, Color.Red);
				}
			}
			catch (FaultException soapEx)
			{
				WriteErrorLog("Fetch2011 - FaultException - " + soapEx.Message + "StackTrace: " + soapEx.StackTrace);
				if (soapEx.InnerException != null)
				{
					WriteErrorLog("Fetch2011 - FaultException - innerException: " + soapEx.InnerException.Message + " - InnerExceptionType: " + soapEx.InnerException.GetType().Name);
				}
			}
			catch (Exception ex)
			{
				WriteErrorLog("Fetch2011 - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
			}
		}

		#endregion
		#region Version

		/// <summary>
		/// Version of this assembly, sent to the server as incallVersion.
		/// </summary>
		private Version getVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version;
		} 
		#endregion

		#region System.Timers
		/// <summary>
		/// Runs every 30 seconds. With the last answer at 0 s, the tick at 30 s sends a keep-alive.
		/// If no test ack refreshes _tTestack, the tick at 60 s sees 60 &gt; 45 and reconnects. The
		/// cast truncates the seconds, so 45.9 counts as 45.
		/// </summary>
		private void SysTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if ((int)DateTime.Now.Subtract(_tTestack).TotalSeconds > 45)
                {
                    Reconnect();
                }
                else
                {
                    KeepAlive();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("sysTimer_Elapsed - Exception" + ex.Message);
            }
        }
        #endregion
        #region SocketConnect
        /// <summary>
        /// Opens a new connection and performs the handshake. It returns a localized status text on
        /// success and an error message otherwise. The socket receive loop is started only after
        /// initincall has been sent.
        /// </summary>
        public string SocketConnect(string command)
		{
			try
			{
				// Starts from a closed socket. This also raises the red icon and stops the timer,
				// which is restarted below.
				SocketDisconnect();
				WriteLog("SocketConnect - WebAppUrl: " + (WebAppUrl == null ? "" : WebAppUrl.ToString()) + Environment.NewLine);
				WriteLog("SocketConnect - ServerUrl: " + _serverUrl + Environment.NewLine);
				WriteLog("SocketConnect - CRM Version: " + (_crmVersion == null ? "" : _crmVersion.ToString()) + Environment.NewLine);
				if (!string.IsNullOrEmpty(_servername))
				{
					WriteLog("SocketConnect - Servername: " + _servername + Environment.NewLine);
					WriteLog("SocketConnect - Serverport: " + _serverport + Environment.NewLine);
				}
				else
				{
					WriteErrorLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C20003", _lcid) + Environment.NewLine);
					return GetStringFromRecource("C20003", _lcid);
				}
				WriteLog("SocketConnect - Organisation: " + _orgname + Environment.NewLine);

				// A new IPv4 TCP socket is created for every connect.
				_outlookSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				WriteLog("SocketConnect - ReceiveTimeout: " + _outlookSocket.ReceiveTimeout + Environment.NewLine);
				try
				{
					// The timer is started before Connect, so after a failed connect it keeps
					// ticking. Because _tTestack is then old, each tick calls Reconnect, which
					// makes a new attempt every 30 seconds.
					StartSystemTimer();
					_outlookSocket.Connect(_servername, _serverport);
					_command = command;
					_receiveLenght = true;
				}
				catch (SocketException ex)
				{
					WriteErrorLog("SocketConnect - SocketException: " + Environment.NewLine + ex.Message + Environment.NewLine + "ErrorCode: " + ex.ErrorCode + Environment.NewLine + "Command: " + command + Environment.NewLine);
					return ex.Message;
				}
				catch (Exception ex)
				{
					WriteErrorLog("SocketConnect - Exeption: " + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Command: " + command + Environment.NewLine);
					return ex.Message;
				}
				// Cleared so that the line from the previous connection is not reused until the
				// server names one again.
				_tapiline = null;
				// The handshake is initincall with the command and the client type. Only a
				// successful send starts the receive loop; a failed send returns the connection
				// error text.
				if (SendXml(TapiActionType.initincall, _orgname, UserId, _command, _version))
				{
					ReceiveXml();
					var rtnvalue = GetStringFromRecource("C20001", _lcid) + " - Server: " + _servername + " - Port: " + _serverport;
					WriteLog(MethodBase.GetCurrentMethod().Name + " - " + rtnvalue + Environment.NewLine);
					return rtnvalue;
				}
				var connectionError = GetStringFromRecource("C20003", _lcid) + " - Server: " + _servername + " - Port: " + _serverport;
				WriteErrorLog(MethodBase.GetCurrentMethod().Name + " - " + connectionError + Environment.NewLine);
				return connectionError;
			}
			catch (Exception e)
			{
				WriteErrorLog("connectionObject - SocketConnect" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
				return e.Message;
			}
		}
		/// <summary>
		/// Enabling is skipped when already running, so repeated calls from several message types
		/// log only once.
		/// </summary>
		public void StartSystemTimer()
		{
			if (!sysTimer.Enabled)
			{
				sysTimer.Enabled = true;
				WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("T10001", _lcid) + Environment.NewLine);
			}
		}

		/// <summary>
		/// Stops the timer only when it is running, so repeated disconnects log only once.
		/// </summary>
		public void StopSystemTimer()
		{
			if (sysTimer.Enabled)
			{
				sysTimer.Enabled = false;
				WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("T10002", _lcid) + Environment.NewLine);
			}
		}

		/// <summary>
		/// Serializes one message from the shared _tapiCom and sends it synchronously. It returns
		/// false when there is no connected socket or sending throws; KeepAlive and SocketConnect
		/// react to that result.
		/// </summary>
		private bool SendXml(TapiActionType type, string orgname, Guid userId, string command, Version version)
		{
			if (_outlookSocket != null && _outlookSocket.Connected)
			{
				try
				{
					_tapiCom.Type = type;
					_tapiCom.Orgname = orgname;
					_tapiCom.UserId = userId;
					_tapiCom.Command = command;
					_tapiCom.Version = version.ToString();
					// The client type is sent only with the handshake; all other messages carry an
					// empty value, which GetBytes leaves out.
					_tapiCom.IncallClient = type == TapiActionType.initincall ? _incallClient : string.Empty;
					// GetBytes produces the UTF-8 XML, and GetBytes2 puts the two-byte length
					// before it, which is the framing the receive loop expects in the other
					// direction.
					byte[] msg = GetBytes2(GetBytes(_tapiCom));
					if (msg != null)
					{
						_outlookSocket.SendBufferSize = msg.Length;
						_outlookSocket.Send(msg);
						var senddata = new StringBuilder();
						// The log starts at index 2 to skip the length prefix. Each byte is cast
						// to a char, so multi-byte UTF-8 characters appear as several characters.
						for (int i = 2; i < msg.Length; i++)
						{
							var n = (char)msg[i];
							senddata.Append(n);
						}
						WriteLog(GetStringFromRecource("Gesendet", _lcid) + senddata.Length + " bytes" + Environment.NewLine + senddata + Environment.NewLine, Color.DarkTurquoise);
						return true;
					}
					else
					{
						return false;
					}
				}
				catch (Exception e)
				{
					WriteErrorLog("Sendxml - Exception: " + Environment.NewLine + e.Message);
					return false;
				}
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// Posts the first receive of a new connection with a two-byte buffer for the length
		/// header. The socket itself travels as UserToken into later args.
		/// </summary>
		private void ReceiveXml()
		{
			try
			{
				_initArgs = new SocketAsyncEventArgs();
				_initArgs.SetBuffer(new byte[2], 0, 2);
				_initArgs.UserToken = _outlookSocket;
				_initArgs.Completed += InitArgsCompleted;
			}
			catch (Exception ex)
			{
				string message = "ReceiveXML - initialisiere SocketAsyncEventArgs - Object" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
				WriteErrorLog(message);
			}

			try
			{
				_receiveLenght = true;
				// ReceiveAsync returns false when the operation finished synchronously. Completed
				// is then not raised, so the handler is called directly.
				if (!_outlookSocket.ReceiveAsync(_initArgs))
				{
					InitArgsCompleted(null, _initArgs);
				}
			}
			catch (SocketException ex)
			{
				WriteErrorLog("SocketException: receiveXML" + Environment.NewLine + ex.Message);
			}
			catch (Exception ex)
			{
				WriteErrorLog("Exception: receiveXML" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
			}
		}

        /// <summary>
        /// One handler drives the whole receive loop. Each completion either continues a partial
        /// read, turns a header into a payload-sized buffer, or decodes and dispatches a payload
        /// and then posts the next header receive. A reset or refused connection reconnects
        /// instead.
        /// </summary>
        private void InitArgsCompleted(object sender, SocketAsyncEventArgs e)
        {
            #region Verbindung wieder herstellen
            if (e.SocketError == SocketError.ConnectionReset || e.SocketError == SocketError.ConnectionRefused)
            {
                Reconnect();
                return;
            }
            #endregion
            #region Receive Complete
            if (e.LastOperation == SocketAsyncOperation.Receive && e.SocketError == SocketError.Success)
            {
                #region Rest der Nachricht empfangen
                // Continues a short read in the same buffer. For a 300-byte payload of which 120
                // bytes arrived, new args take offset 120 and count 180. When those complete, the
                // buffer is full and processing goes on.
                if (e.BytesTransferred > 0 && e.Offset + e.BytesTransferred < e.Buffer.Length)
                {
                    var restArgs = new SocketAsyncEventArgs();
                    restArgs.SetBuffer(e.Buffer, e.Offset + e.BytesTransferred, e.Buffer.Length - e.Offset - e.BytesTransferred);
                    restArgs.UserToken = e.UserToken;
                    restArgs.Completed += InitArgsCompleted;
                    try
                    {
                        if (!_outlookSocket.ReceiveAsync(restArgs))
                        {
                            InitArgsCompleted(null, restArgs);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Exception: InitArgs_Completed - Rest der Nachricht" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                    e.Dispose();
                    return;
                }
                #endregion
                string strData = string.Empty;
                #region Receive Lenght Information
                // Header stage: the two bytes give the payload length. The same args are switched
                // to a buffer of that size and posted again with the flag set to payload. A zero
                // length posts no new receive, so the loop ends there.
                if (_receiveLenght)
                {
                    // Big-endian: bytes 0x01 and 0x2C give 1 × 256 + 44 = 300.
                    int length = MakeValueFromByte2(e.Buffer);
                    if (length > 0)
                    {
                        try
                        {
                            e.SetBuffer(new byte[length], 0, length);
                        }
                        catch (ObjectDisposedException ex)
                        {
                            WriteErrorLog("InitArgs_Completed - Receive: SetBuffer - ObjectDisposedException" + Environment.NewLine + ex.Message);
                            e.Dispose();
                        }

                        catch (Exception ex)
                        {
                            WriteErrorLog("InitArgs_Completed - Receive: SetBuffer - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                            e.Dispose();
                        }
                        _receiveLenght = false;
                        try
                        {
                            if (!_outlookSocket.ReceiveAsync(e))
                            {
                                InitArgsCompleted(null, e);
                            }
                        }
                        catch (SocketException ex)
                        {
                            WriteErrorLog("SocketException: InitArgs_Completed - receiveLenght: true" + Environment.NewLine + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog("Exception: InitArgs_Completed - receiveLenght: true" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                        }
                    }
                    e.Dispose();
                    return;
                }

                #endregion

                #region Receive nach der Laengeninformation
                // Payload stage. The whole buffer is decoded as UTF-8 text, which is complete
                // because short reads were finished above.
                if (e.Buffer.Length > 2)
                {

                    UTF8Encoding enc = new UTF8Encoding();
                    try
                    {
                        strData = enc.GetString(e.Buffer, 0, e.Buffer.Length);
                        WriteLog(GetStringFromRecource("Empfangen", _lcid) + e.Buffer.Length + " bytes" + Environment.NewLine + strData + Environment.NewLine, Color.BlueViolet);
                        // The hit list is replaced before parsing, so InitXml appends only this
                        // message's found entries.
                        _foundList = new List<FoundDaten>();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Exception: InitArgs_Completed - Receive: enc.GetString" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }

                    if (!String.IsNullOrEmpty(strData))
                    {
                        XmlReader xmlReader = XmlReader.Create(new StringReader(strData));
                        try
                        {
                            // A payload whose root attribute does not name a known action parses
                            // as unknown, which matches no case and is ignored.
                            TapiCom res = InitXml(xmlReader);
                            if (!string.IsNullOrEmpty(res.Line))
                            {
                                WriteLog("InitArgsCompleted - Tapiline: " + res.Line);
                            }
                            string phonecallUrl = string.Empty;
                            switch (res.Type)
                            {
                                // The handshake was accepted: liveness is refreshed, the named
                                // line is stored and a keep-alive goes out at once.
                                case TapiActionType.ack:
                                    _tTestack = DateTime.Now;
                                    _tapiline = res.Line;
                                    KeepAlive();

                                    e.Dispose();
                                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C20002", _lcid) + Environment.NewLine, Color.Green);
                                    break;
                                // Answer to KeepAlive: refreshes liveness and shows the connected
                                // icon.
                                case TapiActionType.incalltestack:
                                    _tTestack = DateTime.Now;
                                    SetGreenIcon(GetStringFromRecource("verbunden", _lcid), Color.Black);
                                    if (_incallClient == "outlook")
                                    {
                                        // Memory figures are logged only for the "outlook" client
                                        // in a 64-bit process with paramLog "1". Byte counts are
                                        // divided by 1048576 for MB and by 1024 for kB.
                                        if (IntPtr.Size == 8 && paramLog == "1")
                                        {
                                            Process Proc = Process.GetCurrentProcess();
                                            long Memory = Proc.PrivateMemorySize64;
                                            if (memoryUsedStart == 0) memoryUsedStart = Memory;
                                            long WorkingSet = Proc.WorkingSet64;
                                            long PagedMemorySize = Proc.PagedMemorySize64;
                                            long NonpagedSystemMemorySize = Proc.NonpagedSystemMemorySize64;
                                            long VirtualMemorySize = Proc.VirtualMemorySize64;
                                            long PeakPagedMemorySize = Proc.PeakPagedMemorySize64;
                                            long PeakWorkingSet = Proc.PeakWorkingSet64;
                                            long PeakPagedMemory = Proc.PeakPagedMemorySize64;
                                            long PeakVirtualMemorySize = Proc.PeakVirtualMemorySize64;
                                            WriteLog("Private Memory Used: " + Memory / 1048576 + " MB");
                                            WriteLog("Working Set Used: " + WorkingSet / 1048576 + " MB");
                                            WriteLog("Paged Memory Used: " + PagedMemorySize / 1048576 + " MB");
                                            WriteLog("Non Paged Memory Used: " + NonpagedSystemMemorySize / 1024 + " kB");
                                            WriteLog("Virtual Memory Used: " + VirtualMemorySize / 1048576 + " MB");
                                            WriteLog("Peak Paged Memory Used: " + PeakPagedMemorySize / 1048576 + " MB");
                                            WriteLog("Peak Working Set Used: " + PeakWorkingSet / 1048576 + " MB");
                                            WriteLog("Peak Paged Memory Used: " + PeakPagedMemory / 1048576 + " MB");
                                            WriteLog("Peak Virtual Memory Used: " + PeakVirtualMemorySize / 1048576 + " MB");
                                            WriteLog("Total Memory: " + GC.GetTotalMemory(false) / 1048576 + " MB");
                                            WriteLog("Start Private Memory Used: " + memoryUsedStart / 1048576 + " MB");

                                            var CommittedBytes = new PerformanceCounter
                                            {
                                                CounterName = "% Committed Bytes In Use",
                                                CategoryName = "Memory"
                                            };
                                            float InUse = CommittedBytes.NextValue();
                                            WriteLog("PerformanceCounter - Committed Bytes In Use: " + InUse + " %");
                                            CommittedBytes.Dispose();
                                            Proc.Dispose();
                                        }
                                    }

                                    break;
                                // The server is ready: liveness is refreshed, the timer runs and
                                // the icon turns yellow.
                                case TapiActionType.ready:
                                    _tTestack = DateTime.Now;
                                    StartSystemTimer();
                                    SetYellowIcon(string.Empty, Color.Black);
                                    break;
                                // Line error: the message text is matched against two fixed server
                                // texts to pick a localized icon message. Any other text is shown
                                // as it came.
                                case TapiActionType.tapilineerror:
                                    _tTestack = DateTime.Now;
                                    StartSystemTimer();
                                    string strmessage = res.AckMessage;
                                    if (strmessage.Contains("wurde vom TapiConnector nicht angemeldet"))
                                    {
                                        SetYellowIcon(GetStringFromRecource("C20004", _lcid) + Environment.NewLine + _tapiline, Color.Black);
                                        WriteLog(GetStringFromRecource("C20004", _lcid) + Environment.NewLine + _tapiline + Environment.NewLine, Color.DarkOrange);
                                    }
                                    else if (strmessage.Contains("nicht lizensiert"))
                                    {
                                        SetYellowIcon(GetStringFromRecource("C20005", _lcid) + Environment.NewLine + _tapiline, Color.Black);
                                        WriteLog(GetStringFromRecource("C20004", _lcid) + Environment.NewLine + _tapiline + Environment.NewLine, Color.DarkOrange);
                                    }
                                    else
                                    {
                                        SetYellowIcon(strmessage, Color.Black);
                                    }
                                    break;

                                // Fault: red icon and timer off. With the command "reconnect" this
                                // completion thread sleeps 30 seconds before reconnecting, and the
                                // return skips the new receive because SocketConnect starts its
                                // own. Otherwise the socket is closed.
                                case TapiActionType.fault:
                                    SetRedIcon(GetStringFromRecource("nicht_verbunden", _lcid), Color.Black);
                                    StopSystemTimer();
                                    if (res.Command == "reconnect")
                                    {
                                        Thread.Sleep(30000);
                                        WriteLog("Reconnect");
                                        Reconnect();
                                        return;
                                    }
                                    SocketDisconnect();
                                    break;
                                // Incoming call. The hits and popup values are stored for a later
                                // connected message, the phone-call URL is built, the popup is
                                // raised and, depending on the open mode, the phone call, an
                                // existing record or a new-record form opens in the browser.
                                case TapiActionType.incall:
                                    _tapiline = res.Line;
                                    _tTestack = DateTime.Now;
                                    string[][] foundStrArr = getFoundStringArray();

                                    globalFoundStrArr = foundStrArr;
                                    globalOpenPhoneCall = res.OpenPhonecall;
                                    // Missing or unparsable sizes parse as 0. Both are raised to a
                                    // minimum of 128 high and 256 wide, so a width of 200 becomes
                                    // 256.
                                    Int32.TryParse(res.PopupHeight, out globalPopupHeight);
                                    Int32.TryParse(res.PopupWidth, out globalPopupWidth);
                                    if (globalPopupHeight < 128)
                                    {
                                        globalPopupHeight = 128;
                                    }
                                    if (globalPopupWidth < 256)
                                    {
                                        globalPopupWidth = 256;
                                    }
                                    globalPopupTimeout = res.PopupTimeout;
                                    globalPopupPosition = res.PopupPosition;
                                    lastCallIdentity = res.CallIdentity;
                                    _openphonecallatconnect = res.PhonecallAtConnect;

                                    Openphonecallanddataset = res.PhonecallAndDataset;

                                    bool phoneCallToOpen = false;
                                    // When the phone call is to open only on connect, nothing
                                    // opens now. The connected branch later uses the stored values
                                    // instead.
                                    if (!_openphonecallatconnect && foundStrArr != null)
                                    {
                                        phoneCallToOpen = PrePrepareOpenPhonecall(res.OpenPhonecall, foundStrArr);
                                    }
                                    bool incallDataSetToOpen;
                                    if (!_openphonecallatconnect)
                                    {
                                        incallDataSetToOpen = PrePrepareOpenDataset(res.OpenPhonecall, res.PhonecallAndDataset);
                                    }
                                    else
                                    {
                                        incallDataSetToOpen = false;
                                    }
                                    WriteLog("initArgsConpleted - incallDataSetToOpen: " + incallDataSetToOpen.ToString(), Color.Blue);

                                    FoundList = res.FoundList;

                                    if (FoundList != null && FoundList.Count > 0)
                                    {
                                        var firstFound = FoundList[0];
                                        // The first hit becomes the phone call's party. Without
                                        // hits, an empty phone call carrying only the number is
                                        // built.
                                        phonecallUrl = GetPhonecallUrl(firstFound.Entity, firstFound.Id.ToString(), firstFound.Typecode.ToString(CultureInfo.InvariantCulture), firstFound.Name, res.CallerNumber, res.CallIdentity, res.PhonecallAtConnect, _tapiline);
                                        WriteLog("initArgsConpleted - phonecallUrl: " + phonecallUrl);
                                    }
                                    else
                                    {
                                        phonecallUrl = GetPhonecallUrl(null, null, null, null, res.CallerNumber, res.CallIdentity, res.PhonecallAtConnect, _tapiline);
                                        WriteLog("initArgsConpleted - phonecallUrl: " + phonecallUrl);
                                    }
                                    if (phoneCallToOpen)
                                    {
                                        WriteLog("Telefonanruf im Standard-Browser oeffnen");
                                        OpenStandardBrowser(phonecallUrl);
                                    }
                                    else
                                    {
                                        WriteLog("Telefonanruf nicht oeffnen");
                                    }

                                    // getPopupContent reads foundStrArr.Length, so a null array
                                    // throws here and ends in the outer catch of this handler.
                                    var popupContent = getPopupContent(res, foundStrArr, phoneCallToOpen, res.CallIdentity);
                                    try
                                    {
                                        var popupEventParameter = new OpenPopupEventArgs.OpenPopupEventParameter
                                        {
                                            content = popupContent,
                                            popupHeight = globalPopupHeight,
                                            popupWidth = globalPopupWidth,
                                            popupTimeout = globalPopupTimeout,
                                            popupPosition = globalPopupPosition,
                                            source = "incall",
                                            callIdentity = res.CallIdentity,
                                            calledNumber = res.CalledNumber,
                                            callerNumber = res.CallerNumber
                                        };
                                        OpenIncallPopup(popupEventParameter);
                                    }
                                    catch (Exception popupEx)
                                    {
                                        WriteErrorLog("Start PopupThread - Incall" + Environment.NewLine + popupEx.Message + Environment.NewLine + "ExceptionType: " + popupEx.GetType().Name);
                                    }

                                    // The record to open is the first contact, or else the first
                                    // account, among the hits.
                                    string targetDataSetToOpen = GetOpenDataUrl(FoundList);
                                    if (incallDataSetToOpen && !string.IsNullOrEmpty(targetDataSetToOpen))
                                    {
                                        OpenStandardBrowser(targetDataSetToOpen);
                                    }
                                    // No hits: with record opening enabled and a number given, a
                                    // new account, contact or lead form opens, chosen by
                                    // CreateNewDataSet 946410001, 946410002 or 946410003 and
                                    // prefilled with telephone1. Other values open nothing.
                                    if (FoundList == null || (FoundList != null && FoundList.Count == 0))
                                    {
                                        if (incallDataSetToOpen && !string.IsNullOrEmpty(res.DatasetPhoneNumber))
                                        {
                                            WriteLog("keine Treffer - Datensatz erstellen", Color.Blue);
                                            switch (res.CreateNewDataSet)
                                            {
                                                case 946410001:
                                                    OpenStandardBrowser(GetDataSetUrl("account", "telephone1", res.DatasetPhoneNumber));
                                                    break;
                                                case 946410002:
                                                    OpenStandardBrowser(GetDataSetUrl("contact", "telephone1", res.DatasetPhoneNumber));
                                                    break;
                                                case 946410003:
                                                    OpenStandardBrowser(GetDataSetUrl("lead", "telephone1", res.DatasetPhoneNumber));
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            WriteLog("keine Treffer - Datensatz nicht erstellen", Color.Blue);
                                        }
                                    }

                                    break;
                                // Only connected messages for incoming calls are handled here; the
                                // line is stored for every direction.
                                case TapiActionType.connected:
                                    _tapiline = res.Line;
                                    if (res.Direction == "incall")
                                    {
                                        _tTestack = DateTime.Now;
                                        WriteLog("connected von Nummer " + res.CallerNumber + " empfangen" + Environment.NewLine + "Telefonanruf erst bei Verbindungsaufbau öffnen: " +
                                            _openphonecallatconnect.ToString() + Environment.NewLine);
                                        // Acts only when this connected message belongs to the
                                        // last incall, which is recognized by equal CallIdentity.
                                        // It repeats the deferred phone-call and record steps with
                                        // the values stored from that incall.
                                        if (!string.IsNullOrEmpty(lastCallIdentity) && lastCallIdentity == res.CallIdentity)
                                        {
                                            _openphonecallatconnect = res.PhonecallAtConnect;

                                            Openphonecallanddataset = res.PhonecallAndDataset;

                                            if (_openphonecallatconnect && globalFoundStrArr != null)
                                            {
                                                WriteLog("connected empfangen: PrePrepareOpenPhonecall - OpenPhonecall: " + res.OpenPhonecall + " - Anzahl: " + globalFoundStrArr.Length + Environment.NewLine);
                                                bool incallPhoneCallToOpen = PrePrepareOpenPhonecall(globalOpenPhoneCall, globalFoundStrArr);
                                                if (FoundList != null && FoundList.Count > 0)
                                                {
                                                    var firstFound = FoundList[0];
                                                    phonecallUrl = GetPhonecallUrl(firstFound.Entity, firstFound.Id.ToString(), firstFound.Typecode.ToString(CultureInfo.InvariantCulture), firstFound.Name, res.CallerNumber, res.CallIdentity, res.PhonecallAtConnect, _tapiline);
                                                    WriteLog("initArgsConpleted - phonecallUrl: " + phonecallUrl);
                                                }
                                                else
                                                {
                                                    phonecallUrl = GetPhonecallUrl(null, null, null, null, res.CallerNumber, res.CallIdentity, res.PhonecallAtConnect, _tapiline);
                                                    WriteLog("initArgsConpleted - phonecallUrl: " + phonecallUrl);
                                                }
                                                if (incallPhoneCallToOpen)
                                                {
                                                    OpenStandardBrowser(phonecallUrl);
                                                }
                                                // Builds the popup content again, but no popup is
                                                // raised from this branch.
                                                getPopupContent(res, globalFoundStrArr, incallPhoneCallToOpen, res.CallIdentity);
                                            }
                                            bool connectedDataSetToOpen;
                                            if (_openphonecallatconnect)
                                            {
                                                connectedDataSetToOpen = PrePrepareOpenDataset(globalOpenPhoneCall, res.PhonecallAndDataset);
                                            }
                                            else
                                            {
                                                connectedDataSetToOpen = false;
                                            }
                                            WriteLog("initArgsConpleted - connectedDataSetToOpen: " + connectedDataSetToOpen.ToString(), Color.Blue);
                                            targetDataSetToOpen = GetOpenDataUrl(FoundList);
                                            if (connectedDataSetToOpen && !string.IsNullOrEmpty(targetDataSetToOpen))
                                            {
                                                OpenStandardBrowser(targetDataSetToOpen);
                                            }
                                            if (FoundList == null || (FoundList != null && FoundList.Count == 0))
                                            {
                                                if (connectedDataSetToOpen && !string.IsNullOrEmpty(res.DatasetPhoneNumber))
                                                {
                                                    WriteLog("keine Treffer - Datensatz erstellen", Color.Blue);
                                                    switch (res.CreateNewDataSet)
                                                    {
                                                        case 946410001:
                                                            OpenStandardBrowser(GetDataSetUrl("account", "telephone1", res.DatasetPhoneNumber));
                                                            break;
                                                        case 946410002:
                                                            OpenStandardBrowser(GetDataSetUrl("contact", "telephone1", res.DatasetPhoneNumber));
                                                            break;
                                                        case 946410003:
                                                            OpenStandardBrowser(GetDataSetUrl("lead", "telephone1", res.DatasetPhoneNumber));
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    WriteLog("keine Treffer - Datensatz nicht erstellen", Color.Blue);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            WriteLog("connected empfangen: Zu dieser Connected-Nachricht wurde keine Incall-Nachricht empfangen");
                                        }
                                        // Cleared so that a second connected message for the same
                                        // call does nothing.
                                        lastCallIdentity = string.Empty;
                                    }
                                    break;
                                // The server asked for new configuration: disconnect, read date
                                // settings and the record again, then reconnect. The return skips
                                // posting a receive on the closed socket, since SocketConnect
                                // starts a new loop.
                                case TapiActionType.newincallfetch:
                                    WriteLog("TapiInterface - Datensätze neu auslesen");
                                    try
                                    {
                                        SocketDisconnect();
                                        FetchDateTimeFormat();
                                        Fetch();
                                        SocketConnect("connect");
                                        return;
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteErrorLog("Fetch: " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                    }
                                    break;

                            }
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog("InitArgsCompleted - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                        }
                    }

                    // Back to the header stage after a payload.
                    _receiveLenght = true;
                    _initArgs.Dispose();

                }

                // Posts the next header receive on the current socket, which keeps the loop going
                // after each payload.
                _receiveArgs = new SocketAsyncEventArgs();
                _receiveArgs.SetBuffer(new byte[2], 0, 2);
                _receiveArgs.UserToken = e.UserToken;
                _receiveArgs.Completed += InitArgsCompleted;
                if (_outlookSocket != null)
                {
                    try
                    {
                        if (!_outlookSocket.ReceiveAsync(_receiveArgs))
                        {
                            InitArgsCompleted(null, _receiveArgs);
                        }
                    }
                    catch (SocketException ex)
                    {
                        WriteErrorLog("SocketException: InitArgs_Completed" + Environment.NewLine + "receiveLenght: false" + Environment.NewLine + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Exception: InitArgs_Completed" + Environment.NewLine + "receiveLenght: false" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                }
                #endregion
            }
            #endregion
        }
        public void OpenIncallPopupWait(OpenPopupEventArgs.OpenPopupEventParameter openPopupEventParameter)
        {
            MessageBox.Show("OpenIncallPopupWait");
        }

        /// <summary>
        /// Sends incalltest; the server's incalltestack answer refreshes _tTestack. When the send
        /// fails, for example on a closed socket, the connection is rebuilt right away.
        /// </summary>
        public void KeepAlive()
        {
            if (!SendXml(TapiActionType.incalltest, _orgname, UserId, null, _version))
            {
                WriteLog("KeepAlive - return: false - reconnect" + Environment.NewLine, Color.Red);
                Reconnect();
            }
        }
        #endregion
        #region WriteLog
        /// <summary>
        /// All log methods only raise events. Without subscribers nothing is written, and
        /// exceptions in handlers are swallowed so logging never breaks the caller.
        /// </summary>
        public void WriteLog(string msg)
        {
            WriteSocketMsg(msg, Color.Black);
        }
        public void WriteLog(string msg, Color color)
        {
            WriteSocketMsg(msg, color);
        }

        public void WriteInfoLog(string msg, Color color)
        {
            WriteSocketMsg(msg, color);
        }

        public void WriteErrorLog(string msg)
        {
            WriteSocketErrorMsg(msg, Color.Red);
        }

		/// <summary>
		/// Static variant for static code paths such as FetchDateTimeFormat's missing-value
		/// messages; it raises WriteSockErrMsg.
		/// </summary>
		public static void WriteErrLog(string msg)
		{
			WriteSocketErrMsg(msg, Color.Red);
		}

		public static void WriteStaticLog(string msg)
        {
            WriteStaticSocketMsg(msg, Color.Black);
        }

        /// <summary>
        /// Formats a block as "Error: " or "Info: ", the type on its own line, the message and a
        /// blank line. An error also sets _errorFound, which stays set.
        /// </summary>
        private void WriteLog(bool error, string type, string message)
        {
            _errorFound = error || _errorFound;
            string logText = string.Empty;
            logText += (error ? "Error: " : "Info: ");
            logText = logText + type + Environment.NewLine;
            logText = logText + message + Environment.NewLine + Environment.NewLine;
            WriteLog(logText);
        }

        /// <summary>
        /// The null check and the Invoke are separate reads of the event field; any exception from
        /// the call, including a handler's, is swallowed.
        /// </summary>
        private void WriteSocketMsg(string msg, Color color)
        {
            try
            {
                if (WriteSockMsg != null)
                {
                    WriteSockMsg.Invoke(null, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        private static void WriteStaticSocketMsg(string msg, Color color)
        {
            try
            {
                if (WriteStaticSockMsg != null)
                {
                    WriteStaticSockMsg.Invoke(null, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        private void WriteSocketErrorMsg(string msg, Color color)
        {
            try
            {
                if (WriteSockErrorMsg != null)
                {
                    WriteSockErrorMsg.Invoke(null, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        private static void WriteSocketErrMsg(string msg, Color color)
        {
            try
            {
                if (WriteSockErrMsg != null)
                {
                    WriteSockErrMsg.Invoke(null, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Icons
        /// <summary>
        /// Icon events carry this instance as the sender and the message for the tooltip or log.
        /// Exceptions from handlers are swallowed.
        /// </summary>
        private void SetRedIcon(string msg, Color color)
        {
            try
            {
                if (SetRedIco != null)
                {
                    SetRedIco.Invoke(this, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        private void SetYellowIcon(string msg, Color color)
        {
            try
            {
                if (SetYellowIco != null)
                {
                    SetYellowIco.Invoke(this, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        private void SetGreenIcon(string msg, Color color)
        {
            try
            {
                if (SetGreenIco != null)
                {
                    SetGreenIco.Invoke(this, new WriteLogEventArgs(msg, color));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only raises the event; the host decides how to show the popup, for example through
        /// OpenPopupThread.
        /// </summary>
        private void OpenIncallPopup(OpenPopupEventArgs.OpenPopupEventParameter popupEventParameter)
        {
            try
            {
                if (ShowIncallPopup != null)
                {
                    ShowIncallPopup.Invoke(this, new OpenPopupEventArgs(popupEventParameter));
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Marks the command as "reconnect" and rebuilds the socket. SocketConnect disconnects as
        /// well, so the explicit disconnect here only runs when a socket exists.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                _command = "reconnect";
                if (_outlookSocket != null)
                {
                    SocketDisconnect();
                }
                SocketConnect("reconnect");
            }
            catch (Exception e)
            {
                WriteErrorLog("Reconnect - Exception" + Environment.NewLine + e.Message);
            }
        }

        #region showTapiPopup
        /// <summary>
        /// The popup runs on its own STA thread, as WinForms dialogs require. ShowDialog then
        /// blocks that thread, not the caller.
        /// </summary>
        public void OpenPopupThread(OpenPopupEventArgs.OpenPopupEventParameter parameter)
        {
            var popupShowThread = new Thread(showTapiPopup);
            popupShowThread.SetApartmentState(ApartmentState.STA);
            popupShowThread.Start(parameter);
        }

        public void OpenProtocol(string url)
        {
            OpenStandardBrowser(url);
        }

        public void OpenDataset(string url)
        {
            OpenStandardBrowser(url);
        }
        /// <summary>
        /// Builds and shows the incall form. Size and timeout come from the event parameter, and
        /// zero sizes fall back to 256 by 128. The hit list is read again from _foundList at
        /// display time, so a newer message between raise and display shows the newer hits.
        /// </summary>
        private void showTapiPopup(object parameter)
        {
            // Start time for the two timing logs, shared with popupForm_Shown.
            global_showPopupDateTime = DateTime.Now;
            var popupEventParameter = (OpenPopupEventArgs.OpenPopupEventParameter)parameter;
            var popupHeight = 0;
            var popupWidth = 0;
            var popupTimeout = 0;
            var popupPosition = 1;

            var source = "incall";
            OpenPopupEventArgs.Content content = new OpenPopupEventArgs.Content();

            string callerNumber = string.Empty;
            string calledNumber = string.Empty;
            try
            {
                popupHeight = popupEventParameter.popupHeight;
                popupWidth = popupEventParameter.popupWidth;
                popupTimeout = popupEventParameter.popupTimeout;
                popupPosition = popupEventParameter.popupPosition;
                content = popupEventParameter.content;
                calledNumber = popupEventParameter.calledNumber;
                callerNumber = popupEventParameter.callerNumber;
                WriteLog("showTapiPopup - Parameter gelesen");
                WriteLog("showTapiPopup - Timeout: " + popupTimeout + " Sekunden");
                WriteLog("showTapiPopup - source: " + source);
            }
            catch (Exception ex)
            {
                WriteLog("showTapiPopup - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }

            #region Popup-Höhe bestimmen

            try
            {
                if (popupWidth == 0)
                {
                    WriteLog("showTapiPopup - Die Breite des Popup wurde nicht empfangen - auf Standardbreite gesetzt");
                    popupWidth = 256;
                }
                if (popupHeight == 0)
                {
                    WriteLog("showTapiPopup - Die Höhe des Popup wurde nicht empfangen - auf Standardhöhe gesetzt");
                    popupHeight = 128;
                }
            }
            catch (Exception ex)
            {
                WriteLog("showTapiPopup - Höhe und Breite bestimmen - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }

            #endregion
            var popupSource = "";
            try
            {
                System.Drawing.Icon icon = (System.Drawing.Icon)_resources.GetObject("Connected");
                var size = new System.Drawing.Size(256, 128);

                WriteLog("showTapiPopup - Icon und Size für Popup initialisiert - Incall-Client: " + _incallClient);

                popupSource = "popupForm vor der Initialisierung";
                // Only one popup stays open: the previous form is closed before a new one replaces
                // it.
                if (incallForm != null)
                {
                    WriteLog("altes Popup schließen");
                    incallForm.Close();

                }
                var foundStrArr = getFoundStringArray();
                incallForm = new IncallForm(foundStrArr, content, popupWidth, popupHeight, popupTimeout, calledNumber, callerNumber, false);
                WriteLog("Init IncallForm", Color.Blue);
                // The form's events are static, so each handler is removed before it is added.
                // That way every handler stays attached once, however many popups have been shown.
                IncallForm.OpenDataSetEvent -= IncallForm_OpenDataSetEvent;
                IncallForm.OpenPhonecallEvent -= IncallForm_OpenPhonecallEvent;
                IncallForm.WriteErrorLogEvent -= IncallForm_WriteErrorLogEvent;
                IncallForm.WriteLogEvent -= IncallForm_WriteLogEvent;
                IncallForm.OpenDataSetEvent += IncallForm_OpenDataSetEvent;
                IncallForm.OpenPhonecallEvent += IncallForm_OpenPhonecallEvent;
                IncallForm.WriteErrorLogEvent += IncallForm_WriteErrorLogEvent;
                IncallForm.WriteLogEvent += IncallForm_WriteLogEvent;
                var screen_width = Screen.GetBounds(incallForm).Width;
                var screen_height = Screen.GetBounds(incallForm).Height;


                WriteLog("Popupposition: " + popupPosition);

                // Margins of 40 px at the sides and 80 px at the bottom. On a 1920 × 1080 screen
                // with a 256 × 128 form, position 1 gives (1624, 872), 2 gives (40, 872), 3 gives
                // (40, 40) and 4 gives (1624, 40). Any other value is placed like 1.
                switch (popupPosition)
                {
                    case 1:
                        WriteLog("Tapi-Popup anzeigen - Position: rechts unten");
                        incallForm.SetCustomDesktopLocation(screen_width - incallForm.Width - 40, screen_height - incallForm.Height - 80);
                        break;

                    case 2:
                        WriteLog("Tapi-Popup anzeigen - Position: links unten");
                        incallForm.SetCustomDesktopLocation(40, screen_height - incallForm.Height - 80);
                        break;

                    case 3:
                        WriteLog("Tapi-Popup anzeigen - Position: links oben");
                        incallForm.SetCustomDesktopLocation(40, 40);
                        break;

                    case 4:
                        WriteLog("Tapi-Popup anzeigen - Position: rechts oben");
                        incallForm.SetCustomDesktopLocation(screen_width - incallForm.Width - 40, 40);
                        break;

                    default:
                        WriteLog("Tapi-Popup anzeigen - Position: rechts unten");
                        incallForm.SetCustomDesktopLocation(screen_width - incallForm.Width - 40, screen_height - incallForm.Height - 80);
                        break;
                }

                // Blocks this popup thread until the form closes, so the timing log below runs
                // only after the popup is gone.
                incallForm.ShowDialog();
            }
            catch (NullReferenceException ex)
            {
                WriteErrorLog("showTapiPopup - Popup erzeugen - NullReferenceException - " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Status: " + popupSource + Environment.NewLine + "Source: " + source);
            }
            catch (NotSupportedException ex)
            {
                WriteErrorLog("showTapiPopup - Popup erzeugen - NotSupportedException - " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Status: " + popupSource + Environment.NewLine + "Source: " + source);
            }
            catch (WebException ex)
            {
                // The message text reads ex.Response.Headers, so a WebException without a response
                // throws again inside this catch.
                WriteErrorLog("showTapiPopup - Popup erzeugen - WebException - " + ex.Message + " - ResponseHeaders: " + (ex.Response.Headers == null ? "" : ex.Response.Headers.ToString()) + Environment.NewLine + "Status: " + popupSource + Environment.NewLine + "Source: " + source);
            }
            catch (Exception ex)
            {
                WriteErrorLog("showTapiPopup - Popup erzeugen - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Status: " + popupSource + Environment.NewLine + "Source: " + source);
            }
            var initializedAfter = DateTime.Now.Subtract(global_showPopupDateTime);
            WriteInfoLog("showTapiPopup - Popup initialisiert nach " + initializedAfter.TotalMilliseconds + " Millisekunden" + Environment.NewLine, Color.Blue);
        }

        /// <summary>
        /// Brings the form to the front and logs how long it took since showTapiPopup started.
        /// </summary>
        private void popupForm_Shown(object sender, EventArgs e)
        {
            ((Form)sender).TopMost = true;
            var shownAfter = DateTime.Now.Subtract(global_showPopupDateTime);
            WriteInfoLog("popupForm_Shown nach " + shownAfter.TotalMilliseconds + " Millisekunden" + Environment.NewLine, Color.Blue);
        }

        #endregion
        #region IncallForm
        /// <summary>
        /// Forwards the form's log messages into this class's log events.
        /// </summary>
        private void IncallForm_WriteLogEvent(object sender, WriteLogEventArgs e)
        {
            WriteLog(e.Message, e.Color);
        }

        private void IncallForm_WriteErrorLogEvent(object sender, WriteLogEventArgs e)
        {
            WriteErrorLog(e.Message);
        }

        /// <summary>
        /// Opens the phone call for the hit the user picked in the popup, on a new STA thread so
        /// the form's thread is not blocked by the browser start.
        /// </summary>
        private void IncallForm_OpenPhonecallEvent(object sender, OpenPhonecallEventArgs e)
        {
            FoundDaten foundDaten = e.FoundDaten;

            _openPhonecallThread = new Thread(PrepareOpenPhonecall);
            _openPhonecallThread.SetApartmentState(ApartmentState.STA);
            _openPhonecallThread.Start(foundDaten);
        }
        #endregion
        #region GetPhonecallUrl
        /// <summary>
        /// URL of a new-record form with one field prefilled. The pair "field=number" is
        /// URL-encoded with the number already encoded inside it, so the whole pair travels as one
        /// extraqs value.
        /// </summary>
        private string GetDataSetUrl(string entitiy, string fieldname, string number)
        {
            var urlorg = new StringBuilder();
            urlorg.Append(WebAppUrl.ToString().TrimEnd('/'));
            urlorg.Append("/main.aspx?etn=" + entitiy);
            urlorg.Append("&extraqs=");
            urlorg.Append(HttpUtility.UrlEncode(fieldname + "=" + HttpUtility.UrlEncode(number)));
            urlorg.Append("&newWindow=true&pagetype=entityrecord&navbar=off");
            WriteLog("GetDataSetUrl: " + urlorg.ToString());
            return urlorg.ToString();
        }

        /// <summary>
        /// Builds the web app URL of a new phone call with type code 4210. All party details go
        /// into a semicolon list in donau_tapi. That list is URL-encoded into extraqs, and extraqs
        /// is URL-encoded again into the outer URL, so each layer keeps its own separators.
        /// </summary>
        private string GetPhonecallUrl(string entityName, string id, string typecode, string name, string number, string callIdentity, bool phonecallAtConnect, string tapiline)
        {
            string url = string.Empty;
            var parameter = new StringBuilder();
            var extraqs = new StringBuilder();
            var urlorg = new StringBuilder();

            if (name != null)
            {
                // A "+" in the name is replaced by "%20" before encoding.
                name = name.Replace("+", "%20");
            }

            // The server sends the text "empty" for a missing number, which becomes an empty
            // number here.
            if (number == "empty")
            {
                number = "";
            }
            // Only type codes 1, 2, 4 and 8 are kept. Any other code becomes null and selects the
            // branch without a party.
            if (typecode != "1" && typecode != "2" && typecode != "4" && typecode != "8")
            {
                typecode = null;
            }
            // Full branch: needs entity, id, type code, name and call identity. If one is missing,
            // an empty phone call with only number, call identity, connect flag and line is
            // opened.
            if (entityName != null && id != null && typecode != null && name != null && callIdentity != null)
            {
                parameter.Append("partyid=" + id);
                parameter.Append(";partyname=" + name);
                parameter.Append(";partytype=" + typecode);
                parameter.Append(";partyentityname=" + entityName);
                parameter.Append(";callidentity=" + callIdentity);
                parameter.Append(";phonenumber=" + number);
                parameter.Append(";direction=0");
                parameter.Append(";callidentity=" + callIdentity);
                parameter.Append(";phonecallatconnect=" + phonecallAtConnect.ToString().ToLower());
                if (!String.IsNullOrEmpty(tapiline))
                {
                    parameter.Append(";tapiline=" + tapiline);
                }
                extraqs.Append("?etc=4210&directioncode=0&phonenumber=" + number);
                extraqs.Append("&donau_tapi=");
                extraqs.Append(HttpUtility.UrlEncode(parameter.ToString()));
                urlorg.Append(WebAppUrl.ToString().TrimEnd('/'));

                urlorg.Append("/main.aspx?etc=4210");
                urlorg.Append("&extraqs=");
                urlorg.Append(HttpUtility.UrlEncode(extraqs.ToString()));
                urlorg.Append("&newWindow=true&pagetype=entityrecord&navbar=off");
                url = urlorg.ToString();

            }
            else
            {
                // The URL built here has no navbar=off, unlike the party branch.
                WriteInfoLog("GetPhonecallUrl - leeren Telefonanruf öffnen", Color.AliceBlue);

                parameter.Append("phonenumber=" + number);
                parameter.Append(";direction=0");
                parameter.Append(";callidentity=" + callIdentity);
                parameter.Append(";phonecallatconnect=" + phonecallAtConnect.ToString().ToLower());
                if (!String.IsNullOrEmpty(tapiline))
                {
                    parameter.Append(";tapiline=" + tapiline);
                }
                extraqs.Append("?etc=4210&directioncode=0&phonenumber=" + number);
                extraqs.Append("&donau_tapi=");
                extraqs.Append(HttpUtility.UrlEncode(parameter.ToString()));
                urlorg.Append(WebAppUrl.ToString().TrimEnd('/'));
                urlorg.Append("/main.aspx?etc=4210");
                urlorg.Append("&extraqs=");
                urlorg.Append(HttpUtility.UrlEncode(extraqs.ToString()));
                urlorg.Append("&newWindow=true&pagetype=entityrecord");
                url = urlorg.ToString();
            }

            WriteLog("GetPhonecallUrl - extraqs: " + HttpUtility.UrlEncode(extraqs.ToString()));
            WriteLog("GetPhonecallUrl - parameter: " + HttpUtility.UrlEncode(parameter.ToString()));

            WriteLog("GetPhonecallUrl: " + url);
            return url;
        }
        #endregion
        #region PrepareOpenPhonecall
        /// <summary>
        /// Thread entry for a hit picked in the popup. It uses the hit's own number, call identity
        /// and connect flag together with the current line.
        /// </summary>
        public void PrepareOpenPhonecall(object value)
        {
            try
            {
                var foundDaten = (FoundDaten)value;
                var phonecallUrl = GetPhonecallUrl(foundDaten.Entity, foundDaten.Id.ToString(), foundDaten.Typecode.ToString(CultureInfo.InvariantCulture), foundDaten.Name, foundDaten.CallerNumber, foundDaten.CallIdentity, foundDaten.OpenPhonecallAtConnect, _tapiline);
                OpenStandardBrowser(phonecallUrl);

            }
            catch (Exception ex)
            {
                WriteErrorLog("PrepareOpenPhonecall - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The record opens only with open mode 946410005 and the server's phone-call-and-dataset
        /// flag both set.
        /// </summary>
        private bool PrePrepareOpenDataset(int openPhonecallAttribute, bool openPhoneCallAndDataset)
        {
            if (openPhonecallAttribute == 946410005 && openPhoneCallAndDataset)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides by open mode and number of hits whether the phone call opens. 946410001 and
        /// unknown modes open with zero or one hit, 946410002 only with exactly one, 946410003 with
        /// at least one, 946410004 always and 946410005 never. getFoundStringArray builds every row
        /// with eight slots, so the length &gt; 2 tests pass whenever a row exists.
        /// </summary>
        private bool PrePrepareOpenPhonecall(int openPhonecallAttribute, string[][] foundStringArray)
        {
            try
            {
                switch (openPhonecallAttribute)
                {
                    case 946410001:
                        if (foundStringArray.Length == 1)
                        {
                            return true;
                        }
                        if (foundStringArray.Length == 0)
                        {
                            return true;
                        }
                        return false;
                    case 946410002:
                        if (foundStringArray.Length == 1 && foundStringArray[0].Length > 2)
                        {
                            return true;
                        }
                        return false;
                    case 946410003:
                        if (foundStringArray.Length != 0 && foundStringArray[0].Length > 2)
                        {
                            return true;
                        }
                        return false;
                    case 946410004:
                        return true;
                    case 946410005:
                        return false;
                    default:
                        if (foundStringArray.Length == 1)
                        {
                            return true;
                        }
                        if (foundStringArray.Length == 0)
                        {
                            return true;
                        }
                        return false;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Telefonanruf öffnen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType :" + ex.GetType().Name);
                return false;
            }
        }
        #endregion
        #region IncallForm
        /// <summary>
        /// Copies the picked record's target URL, entity and name and opens the target on a new STA
        /// thread.
        /// </summary>
        private void IncallForm_OpenDataSetEvent(object sender, OpenDatasetEventArgs e)
        {
            DatasetDaten datasetDaten = new DatasetDaten();
            datasetDaten.target = e.Target;
            datasetDaten.entity = e.Entity;
            datasetDaten.name = e.Name;
            _openDatasetThread = new Thread(OpenDataset);
            _openDatasetThread.SetApartmentState(ApartmentState.STA);
            _openDatasetThread.Start(datasetDaten);
        }
        /// <summary>
        /// Carries the picked record into the thread; OpenDataset uses only target.
        /// </summary>
        private struct DatasetDaten
        {
            public string target;
            public string entity;
            public string name;
        }
        private void OpenDataset(object targetObj)
        {
            var target = ((DatasetDaten)targetObj).target;

            WriteLog("Datensatz öffnen: " + target);
            OpenStandardBrowser(target);
        }
        #endregion
        /// <summary>
        /// On Windows NT, Process.Start with a URL leaves the browser choice to the shell. On other
        /// platforms xdg-open is started with the URL.
        /// </summary>
        private void OpenStandardBrowser(string url)
        {
            WriteLog("OpenStandardBrowser - Url:" + url);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(url);
            else Process.Start("xdg-open", url);
        }
        /// <summary>
        /// Picks the record to open from the hits. The first account is kept until a contact
        /// appears; the first contact then replaces it, and later accounts and contacts are
        /// skipped. For [account, contact C1, contact C2] or [contact C1, account] the result is
        /// C1. Other entities are ignored, and no hits give an empty string.
        /// </summary>
        private string GetOpenDataUrl(List<FoundDaten> foundList)
        {
            var value = new StringBuilder();
            string targetDataSetToOpen = string.Empty;
            if (foundList != null && foundList.Count > 0)
            {
                value.AppendLine("evtl. Datensatz öffnen");
                value.AppendLine("Anzahl der Treffer: " + foundList.Count);
                string targetAccount = string.Empty;
                string entityAccount = string.Empty;
                string nameAccount = string.Empty;
                foreach (var found in foundList)
                {
                    value.AppendLine("Entity: " + found.Entity);
                    switch (found.Entity)
                    {
                        case "account":
                            if (!string.IsNullOrEmpty(targetAccount))
                            {
                                continue;
                            }
                            targetAccount = WebAppUrl.ToString().TrimEnd('/') + "/main.aspx?etn=account&pagetype=entityrecord&navbar=off&newWindow=true&id=" + found.Id;
                            entityAccount = "Account";
                            nameAccount = found.Name;
                            break;
                        case "contact":
                            if (string.IsNullOrEmpty(entityAccount) || (!string.IsNullOrEmpty(entityAccount) && entityAccount != "Contact"))
                            {
                                targetAccount = WebAppUrl.ToString().TrimEnd('/') + "/main.aspx?etn=contact&pagetype=entityrecord&navbar=off&newWindow=true&id=" + found.Id;
                                entityAccount = "Contact";
                                nameAccount = found.Name;
                            }

                            break;
                    }
                }
                value.AppendLine("targetDataSetToOpen: " + targetAccount);
                value.AppendLine("entityDataSetToOpen: " + entityAccount);
                value.AppendLine("nameDataSetToOpen: " + nameAccount);
                targetDataSetToOpen = targetAccount;
            }
            else
            {
                value.AppendLine("kein Treffer - Datensatz nicht öffnen");
            }
            WriteLog(value.ToString(), Color.Blue);
            return targetDataSetToOpen;
        }

        #region execute call for Outlook
        /// <summary>
        /// Turns the hit list into rows of eight strings: called number, caller number, name, type
        /// code, id, parent name, parent id and entity. The list is first copied under a Monitor
        /// lock. A null _foundList throws and the method returns null.
        /// </summary>
        private string[][] getFoundStringArray()
        {
            try
            {
                FoundDaten[] foundData = new FoundDaten[_foundList.Count];
                Monitor.Enter(_foundList);
                for (int i = 0; i < _foundList.Count; i++)
                {
                    foundData[i] = _foundList[i];
                }
                Monitor.Exit(_foundList);

                var foundStrArr = new string[foundData.Length][];
                for (var i = 0; i < foundData.Length; i++)
                {
                    var foundSubStrArr = new string[8];
                    // A hit without a name still gets a row, but all eight slots stay null.
                    if (!String.IsNullOrEmpty(foundData[i].Name))
                    {
                        foundSubStrArr[0] = foundData[i].CalledNumber;
                        foundSubStrArr[1] = foundData[i].CallerNumber;
                        foundSubStrArr[2] = foundData[i].Name;
                        foundSubStrArr[3] = foundData[i].Typecode.ToString(culture.NumberFormat);
                        foundSubStrArr[4] = foundData[i].Id.ToString();
                        if (!String.IsNullOrEmpty(foundData[i].ParentName))
                        {
                            foundSubStrArr[5] = foundData[i].ParentName;
                        }
                        else
                        {
                            foundSubStrArr[5] = string.Empty;
                        }
                        if (foundData[i].ParentId != Guid.Empty)
                        {
                            foundSubStrArr[6] = foundData[i].ParentId.ToString();
                        }
                        else
                        {
                            foundSubStrArr[6] = string.Empty;
                        }
                        foundSubStrArr[7] = foundData[i].Entity;
                    }
                    foundStrArr[i] = foundSubStrArr;
                }
                // Writes a localized summary of the rows to the log.
                if (foundStrArr != null && (foundStrArr.Length != 0))
                {
                    var ret = new StringBuilder();
                    for (var i = 0; i < foundStrArr.Length; i++)
                    {
                        ret.AppendLine(GetStringFromRecource("C30002", _lcid) + foundStrArr[i][0]);
                        ret.AppendLine(GetStringFromRecource("C30003", _lcid) + foundStrArr[i][1]);
                        if (foundStrArr[i].Length > 2)
                        {
                            ret.AppendLine(GetStringFromRecource("C30004", _lcid) + foundStrArr[i][2]);
                            ret.AppendLine(GetStringFromRecource("C30005", _lcid) + foundStrArr[i][3]);
                            ret.AppendLine(GetStringFromRecource("C30006", _lcid) + foundStrArr[i][4]);
                            if (!string.IsNullOrEmpty(foundStrArr[i][5]))
                            {
                                ret.AppendLine(GetStringFromRecource("C30007", _lcid) + foundStrArr[i][5]);
                            }
                            if (!string.IsNullOrEmpty(foundStrArr[i][6]))
                            {
                                ret.AppendLine(GetStringFromRecource("C30008", _lcid) + foundStrArr[i][6]);
                            }
                        }
                        ret.AppendLine(string.Empty);

                    }
                    WriteLog(ret.ToString());
                }
                else
                {
                    WriteLog(MethodBase.GetCurrentMethod().Name + " - " + GetStringFromRecource("C30001", _lcid) + Environment.NewLine);
                }
                return foundStrArr;
            }
            catch (Exception ex)
            {
                WriteErrorLog("getFoundStringArray - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
                return null;
            }
        }
        /// <summary>
        /// Fills the popup content from the message, the row count and the user's date settings.
        /// </summary>
        private OpenPopupEventArgs.Content getPopupContent(TapiCom res, string[][] foundStrArr, bool phoneCallToOpen, string callIdentity)
        {
            OpenPopupEventArgs.Content content = new OpenPopupEventArgs.Content();
            WriteLog("getPopupUrl - Anzahl der Treffer: " + foundStrArr.Length, Color.Green);
            string access = "intern";
            // Splitting on every slash with empty parts removed turns a WebAppUrl with scheme and
            // host only into two parts. Such a URL counts as "extern" when the host starts with
            // the organization name. A URL with a path has three or more parts and stays "intern";
            // access is only logged.
            string[] adresses = WebAppUrl.ToString().Split("//".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (adresses.Length == 2)
            {
                WriteInfoLog("getPopupUrl - Host: " + adresses[1], Color.Green);
                if (adresses[1].ToLower().StartsWith(_orgname.ToLower()))
                {
                    access = "extern";

                }
            }

            WriteInfoLog("getPopupUrl - Access: " + access, Color.Green);

            WriteLog("getPopupUrl - WebAppUrl: " + (WebAppUrl == null ? "" : WebAppUrl.ToString()), Color.Green);
            WriteLog("getPopupUrl - Dateformatstring: " + Dateformatstring + " - Timeformatstring: " + Timeformatstring + " - Dateseperator: " + Dateseperator, Color.Green);
            // The date pattern's slashes become the CRM separator. With pattern "dd/MM/yyyy",
            // separator "." and time pattern "HH:mm", the format is "dd.MM.yyyy HH:mm", applied
            // with the invariant culture.
            string dateTimeString = DateTime.Now.ToString(Dateformatstring.Replace("/", Dateseperator) + " " + Timeformatstring, CultureInfo.InvariantCulture);
            WriteLog("getPopupUrl - dateTimeString: " + dateTimeString, Color.Green);

            string url_org = WebAppUrl.ToString().TrimEnd('/');
            string popupLine = res.Line;
            WriteLog("getPopupUrl - Line: " + popupLine, Color.Green);
            if (!String.IsNullOrEmpty(res.Line))
            {
                // A line of the form "prefix:name" shows only the name; a line with zero or
                // several colons is shown unchanged.
                string[] dtapiline = res.Line.Split(':');
                if (dtapiline.Length == 2)
                {
                    popupLine = dtapiline[1];
                }
            }
            WriteLog("getPopupContent - popupLine: " + popupLine, Color.Green);
            content.CalledNumber = res.CalledNumber;

            content.CallerNumber = res.CallerNumber;


            content.PopupLine = popupLine;
            content.TapiLine = res.Line;

            content.UserLanguageCode = Userlanguagecode;

            content.PopupDatetime = dateTimeString;

            content.Count = foundStrArr.Length;

            content.OpenPhonecallAndDataset = res.PhonecallAndDataset;
            content.OpenPhonecallAtConnect = res.PhonecallAtConnect;
            content.CallIdentity = callIdentity;
            content.Log = paramLog;
            return content;
        }
        #endregion
        #region Xml
        /// <summary>
        /// Parses one message. The root's first attribute names the action, matched
        /// case-insensitively against TapiActionType. Each known child element takes the text node
        /// after it. A failed number, bool or Guid parse throws into the outer catches, which log
        /// it and return the fields read so far.
        /// </summary>
        private TapiCom InitXml(XmlReader reader)
        {
            var tapiCom = new TapiCom();
            try
            {
                reader.MoveToContent();
                try
                {
                    // GetAttribute(0) throws when the root has no attributes; the catch then sets
                    // unknown.
                    string actionName = reader.GetAttribute(0);
                    if (!string.IsNullOrEmpty(actionName))
                    {
                        tapiCom.Type = (TapiActionType)Enum.Parse(typeof(TapiActionType), actionName, true);
                    }
                }
                catch
                {
                    tapiCom.Type = TapiActionType.unknown;
                }
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "command":
                            reader.Read();
                            tapiCom.Command = reader.Value;
                            break;
                        case "ackmsg":
                            reader.Read();
                            tapiCom.AckMessage = reader.Value;
                            break;
                        case "line":
                            reader.Read();
                            tapiCom.Line = reader.Value;
                            break;
                        case "direction":
                            reader.Read();
                            tapiCom.Direction = reader.Value;
                            break;
                        case "popupWidth":
                            reader.Read();
                            tapiCom.PopupWidth = reader.Value;
                            break;
                        case "popupHeight":
                            reader.Read();
                            tapiCom.PopupHeight = reader.Value;
                            break;
                        case "calledNumber":
                            reader.Read();
                            tapiCom.CalledNumber = reader.Value;
                            break;
                        case "callerNumber":
                            reader.Read();
                            tapiCom.CallerNumber = reader.Value;
                            break;
                        case "userid":
                            reader.Read();
                            tapiCom.UserId = new Guid(reader.Value);
                            break;
                        case "callIdentity":
                            reader.Read();
                            tapiCom.CallIdentity = reader.Value;
                            break;
                        case "openPhonecall":
                            reader.Read();
                            tapiCom.OpenPhonecall = int.Parse(reader.Value, culture.NumberFormat);
                            break;
                        case "popupTimeout":
                            reader.Read();
                            tapiCom.PopupTimeout = int.Parse(reader.Value, culture.NumberFormat);
                            break;
                        case "popupPosition":
                            reader.Read();
                            tapiCom.PopupPosition = int.Parse(reader.Value, culture.NumberFormat);
                            break;
                        case "openPhonecallAtConnect":
                            reader.Read();
                            tapiCom.PhonecallAtConnect = bool.Parse(reader.Value);
                            break;
                        case "openPhonecallAndDataset":
                            reader.Read();
                            tapiCom.PhonecallAndDataset = bool.Parse(reader.Value);
                            break;
                        case "organisation":
                            reader.Read();
                            tapiCom.Orgname = reader.Value;
                            break;
                        case "createNewDataSet":
                            reader.Read();
                            tapiCom.CreateNewDataSet = int.Parse(reader.Value, culture.NumberFormat);
                            break;
                        case "datasetPhoneNumber":
                            reader.Read();
                            tapiCom.DatasetPhoneNumber = reader.Value;
                            break;
                        // ReadOuterXml takes the whole founds subtree as a string and moves the
                        // main reader past it, so the inner reader can walk the entries without
                        // disturbing the outer loop.
                        case "founds":
                            tapiCom.FoundList = new List<FoundDaten>();
                            using (XmlReader foundsReader = XmlReader.Create(new StringReader(reader.ReadOuterXml())))
                            {
                                try
                                {
                                    while (foundsReader.Read())
                                    {
                                        if (foundsReader.NodeType == XmlNodeType.Element && foundsReader.Name == "found")
                                        {
                                            var foundDaten = new FoundDaten();
                                            while (foundsReader.Read())
                                            {
                                                if (foundsReader.NodeType == XmlNodeType.Element)
                                                {
                                                    try
                                                    {
                                                        switch (foundsReader.Name)
                                                        {
                                                            case "calledNumber":
                                                                foundsReader.Read();
                                                                foundDaten.CalledNumber = foundsReader.Value;
                                                                break;
                                                            case "callerNumber":
                                                                foundsReader.Read();
                                                                foundDaten.CallerNumber = foundsReader.Value;
                                                                break;
                                                            case "name":
                                                                foundsReader.Read();
                                                                foundDaten.Name = foundsReader.Value;
                                                                break;
                                                            case "id":
                                                                foundsReader.Read();
                                                                foundDaten.Id = new Guid(foundsReader.Value);
                                                                break;
                                                            case "typecode":
                                                                foundsReader.Read();
                                                                foundDaten.Typecode = int.Parse(foundsReader.Value, culture.NumberFormat);
                                                                break;
                                                            case "entity":
                                                                foundsReader.Read();
                                                                foundDaten.Entity = foundsReader.Value;
                                                                break;
                                                            case "parentid":
                                                                foundsReader.Read();
                                                                foundDaten.ParentId = new Guid(foundsReader.Value);
                                                                break;
                                                            case "parentname":
                                                                foundsReader.Read();
                                                                foundDaten.ParentName = foundsReader.Value;
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        string message = "InitXML - founds: " + ex.Message + " - ExceptionType: " + ex.GetType().Name;
                                                        WriteErrorLog(message);
                                                    }
                                                }
                                                else if (foundsReader.NodeType == XmlNodeType.EndElement && foundsReader.Name == "found")
                                                {
                                                    // FoundDaten is a struct, so each Add stores a copy.
                                                    // The copy in _foundList keeps the parent fields;
                                                    // they are cleared before the copy for the message's
                                                    // own list is added.
                                                    _foundList.Add(foundDaten);
                                                    foundDaten.ParentId = Guid.Empty;
                                                    foundDaten.ParentName = string.Empty;
                                                    tapiCom.FoundList.Add(foundDaten);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string message = "Founds - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
                                    WriteErrorLog(message);
                                }
                            }
                            break;
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                string message = "Incall: InitXML - NullReferenceException: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine;
                WriteErrorLog(message);
            }
            catch (XmlException ex)
            {
                string message = "Incall: InitXML - XmlException: " + ex.Message + " - StackTrace: " + ex.StackTrace + Environment.NewLine;
                WriteErrorLog(message);
            }
            catch (Exception ex)
            {
                string message = "Incall: InitXML - " + ex.Message + " - ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                WriteErrorLog(message);
            }
            return tapiCom;
        }

        /// <summary>
        /// Serializes a message as a tapiaction root with the action name in the name attribute. A
        /// child element is written only for each field that is set: version, client, line,
        /// organization, command and a non-empty user id. On an exception the text written so far
        /// is encoded and returned.
        /// </summary>
        private byte[] GetBytes(TapiCom obj)
        {
            var enc = new UTF8Encoding();
            var xmlBuilder = new StringBuilder();
            try
            {
                using (var writer = new XmlTextWriter(new StringWriter(xmlBuilder, CultureInfo.InvariantCulture)))
                {
                    writer.Formatting = Formatting.None;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("tapiaction");
                    writer.WriteStartAttribute("name");
                    writer.WriteString(obj.Type.ToString());
                    writer.WriteEndAttribute();
                    if (obj.Version != null)
                    {
                        writer.WriteStartElement("incallVersion");
                        writer.WriteString(obj.Version);
                        writer.WriteEndElement();
                    }
                    if (!string.IsNullOrEmpty(obj.IncallClient))
                    {
                        writer.WriteStartElement("incallClient");
                        writer.WriteString(obj.IncallClient);
                        writer.WriteEndElement();
                    }
                    if (obj.Line != null)
                    {
                        writer.WriteStartElement("line");
                        writer.WriteString(obj.Line);
                        writer.WriteEndElement();
                    }
                    if (obj.Orgname != null)
                    {
                        writer.WriteStartElement("organisation");
                        writer.WriteString(obj.Orgname);
                        writer.WriteEndElement();
                    }
                    if (obj.Command != null)
                    {
                        writer.WriteStartElement("command");
                        writer.WriteString(obj.Command);
                        writer.WriteEndElement();
                    }
                    if (obj.UserId != Guid.Empty)
                    {
                        writer.WriteStartElement("userid");
                        writer.WriteString(obj.UserId.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("GetBytes - Exception: " + Environment.NewLine + e.Message);
            }
            return enc.GetBytes(xmlBuilder.ToString());
        }

        /// <summary>
        /// Reads a two-byte big-endian length: bytes 0x00 and 0x0A give 10. A null or empty array
        /// gives 0.
        /// </summary>
        public static int MakeValueFromByte2(byte[] msg)
        {
            if (msg != null && msg.Length != 0)
            {
                return msg[0] << 8 | msg[1];
            }
            return 0;
        }

        /// <summary>
        /// Only the low 16 bits survive. 300 becomes 0x01, 0x2C, while 70000 becomes 17, 112, which
        /// reads back as 4464.
        /// </summary>
        public static byte[] MakeByte2FromInt(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Prefixes the message with its two-byte length, so a 300-byte message becomes 302 bytes
        /// starting with 0x01, 0x2C. Null input gives null, and SendXml then sends nothing.
        /// </summary>
        public static byte[] GetBytes2(byte[] msg)
        {
            if (msg != null)
            {
                byte[] result = new byte[msg.Length + 2];
                MakeByte2FromInt(msg.Length).CopyTo(result, 0);
                msg.CopyTo(result, 2);
                return result;
            }
            return null;
        }
        #endregion
        #region Disconnect
        /// <summary>
        /// Shutdown, Disconnect and Close each run in their own try, so a failure in one step does
        /// not skip the next. The socket field is set to null after Close. The red icon and the
        /// stopped timer follow even when no socket existed.
        /// </summary>
        public void SocketDisconnect()
        {
            try
            {
                if (_outlookSocket != null && _outlookSocket.Connected)
                {
                    _outlookSocket.Shutdown(SocketShutdown.Both);
                    WriteLog("SocketDisconnect - Shutdown" + Environment.NewLine);
                }

            }
            catch (Exception e)
            {
                WriteErrorLog("SocketDisconnect - Shutdown" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);

            }
            try
            {
                if (_outlookSocket != null && _outlookSocket.Connected)
                {
                    _outlookSocket.Disconnect(false);
                    WriteLog("SocketDisconnect - Disconnect" + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("SocketDisconnect - Disconnect" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);

            }
            try
            {
                if (_outlookSocket != null)
                {
                    _outlookSocket.Close();
                    _outlookSocket = null;
                    WriteLog("SocketDisconnect - Close" + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("SocketDisconnect - Close" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);

            }
            try
            {
                SetRedIcon(GetStringFromRecource("nicht_mit_TAPI_Manager_verbunden", _lcid), Color.Black);
                StopSystemTimer();
            }
            catch (Exception e)
            {
                WriteErrorLog("SocketDisconnect - SetRedIcon - StopSystemTimer" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
            }
        }
        #endregion
        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases timer, receive args and socket without SocketDisconnect, so no icon event is
        /// raised. The timer field is null afterwards, so later calls that use it throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            MessageBox.Show("Dispose");
            if (disposing)
            {
                if (sysTimer != null)
                {
                    sysTimer.Dispose();
                    sysTimer = null;
                }
                if (_initArgs != null)
                {
                    _initArgs.Dispose();
                    _initArgs = null;
                }
                if (_receiveArgs != null)
                {
                    _receiveArgs.Dispose();
                    _receiveArgs = null;
                }
                if (_outlookSocket != null)
                {
                    _outlookSocket.Close();
                    _outlookSocket = null;
                }
            }
        }

        /// <summary>
        /// The handler is copied first, so an unsubscribe between the check and the call cannot
        /// leave a null delegate.
        /// </summary>
        protected virtual void OnClearLog()
        {
            var handler = ClearLog;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion
        #region Types
        /// <summary>
        /// Splits Url into protocol and host for the credential key. A Url made of scheme, "//",
        /// host and path splits on "/" into the scheme with its colon, an empty part, the host and
        /// the rest. Protocoll is the first part without the colon; Host is the third part,
        /// including any port.
        /// </summary>
        public class DocumentProps
        {
            public string Url { get; set; }

            public string Protocoll
            {
                get
                {
                    try
                    {
                        return Url.Split('/')[0].TrimEnd(':');
                    }
                    catch
                    {
                        // A null Url throws inside the getter and falls back to "http".
                        return "http";
                    }
                }
            }

            public string Host
            {
                get
                {
                    try
                    {
                        return Url.Split('/')[2];
                    }
                    catch
                    {
                        // A null Url or one with fewer than three parts gives an empty host.
                        return string.Empty;
                    }
                }
            }
        }

        private delegate void ClosePopupCallback();

        /// <summary>
        /// One search hit from an incall message. It is a struct, so lists and arrays hold
        /// independent copies.
        /// </summary>
        public struct FoundDaten
        {
            public string CallerNumber;
            public string CalledNumber;
            public Guid Id;
            public int Typecode;
            public string Entity;
            public string Name;
            public Guid ParentId;
            public string ParentName;
            public string CallIdentity;
            public bool OpenPhonecallAtConnect;
        }

        /// <summary>
        /// Return values of InternetSetCookieEx; MAX has the same value 5 as REJECT.
        /// </summary>
        private enum InternetCookieState
        {
            COOKIE_STATE_UNKNOWN = 0,
            COOKIE_STATE_ACCEPT = 1,
            COOKIE_STATE_PROMPT = 2,
            COOKIE_STATE_LEASH = 3,
            COOKIE_STATE_DOWNGRADE = 4,
            COOKIE_STATE_REJECT = 5,
            COOKIE_STATE_MAX = 5
        }

        private delegate void OpenIncallPopupCallback(OpenPopupEventArgs.OpenPopupEventParameter popupEventParameter);

        private delegate bool SetWebBrowserCallback(string popupUrl);

        private delegate void ShowDialogPopupCallback();

        private delegate void ShowTapiPopupCallback(object parameter);

        /// <summary>
        /// Actions are sent as member names through ToString and parsed back by name, so renaming a
        /// member changes the wire format. The numeric values are not sent.
        /// </summary>
        private enum TapiActionType
        {
            unknown = 0,
            ack = 1,
            ready = 2,
            tapilineerror = 3,
            fault = 4,
            incall = 5,
            initincall = 6,
            incalltest = 7,
            incalltestack = 8,
            newincallfetch = 9,
            connected = 10
        }

        /// <summary>
        /// Fields of one message in either direction. SendXml reuses a single shared instance for
        /// outgoing messages, while InitXml returns a fresh one for each incoming message.
        /// </summary>
        private struct TapiCom
        {
            public TapiActionType Type;
            public string AckMessage;
            public string Line;
            public string Orgname;
            public string Direction;
            public Guid UserId;
            public string Command;
            public string CalledNumber;
            public string CallerNumber;
            public string CallIdentity;
            public int PopupTimeout;
            public int PopupPosition;
            public bool PhonecallAtConnect;
            public bool PhonecallAndDataset;
            public int OpenPhonecall;
            public string Version;
            public string IncallClient;
            public string PopupWidth;
            public string PopupHeight;
            public string DatasetPhoneNumber;
            public int CreateNewDataSet;
            public List<FoundDaten> FoundList;
        }
        #endregion
    }
}

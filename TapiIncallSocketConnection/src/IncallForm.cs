/*
 * Shows a small topmost tool window for one incoming call, kept off the taskbar. A bold header
 * gives the caller number, the line and the time from the Content. Below it comes one row per
 * usable found record, with a name link and a phone-call link that both carry the record's raw
 * string row in Tag. A click turns that row into event arguments and raises a static event, so a
 * single subscription receives clicks from every popup. Logging goes out through two further
 * static events. An optional timer closes the form after the given number of seconds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FoundDaten = TapiIncallSocketConnection.TapiIncallSocketConnection.FoundDaten;
namespace TapiIncallSocketConnection
{
    /// <summary>
    /// Popup bei eingehendem Anruf: Anrufer, Leitung, Zeitpunkt und die gefundenen CRM-Datensätze
    /// </summary>
    public class IncallForm : Form
    {
        public static event EventHandler<OpenDatasetEventArgs> OpenDataSetEvent;
        public static event EventHandler<OpenPhonecallEventArgs> OpenPhonecallEvent;
        public static event EventHandler<WriteLogEventArgs> WriteLogEvent;
        public static event EventHandler<WriteLogEventArgs> WriteErrorLogEvent;

        private readonly OpenPopupEventArgs.Content _content;
        private readonly Timer _closeTimer = new Timer();

        public IncallForm(string[][] foundStrArr, OpenPopupEventArgs.Content content, int popupWidth, int popupHeight, int popupTimeout, string calledNumber, string callerNumber, bool showWebPopup)
        {
            // A null content is replaced by an empty one, so the header and the click handlers
            // read null properties instead of failing.
            _content = content ?? new OpenPopupEventArgs.Content();
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.BackColor = Color.White;
            this.Text = "Eingehender Anruf";
            this.ClientSize = new Size(popupWidth, popupHeight);

            // Height 48 leaves room for the three lines joined below: caller, line and date text.
            var header = new Label { Dock = DockStyle.Top, Height = 48, Font = new Font(Font, FontStyle.Bold) };
            header.Text = "Anruf von: " + callerNumber + Environment.NewLine + "Leitung: " + _content.PopupLine + Environment.NewLine + _content.PopupDatetime;
            var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            if (foundStrArr == null || foundStrArr.Length == 0)
            {
                list.Controls.Add(new Label { Text = "Kein Datensatz gefunden", AutoSize = true });
            }
            else
            {
                foreach (var row in foundStrArr)
                {
                    // Rows are read by index: 0 called number, 1 caller number, 2 name, 3 type
                    // code, 4 id, 5 parent name, 6 parent id, 7 entity name. A row shorter than
                    // eight entries or without a name is skipped here instead of failing later in
                    // a click handler. If every row is skipped the list stays empty, because the
                    // placeholder label is added only for a null or empty array.
                    if (row == null || row.Length < 8 || string.IsNullOrEmpty(row[2]))
                    {
                        continue;
                    }
                    var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                    // With a parent the text reads "Name (Parent)", otherwise only the name. Tag
                    // keeps the whole row for the handlers.
                    var name = new LinkLabel { Text = row[2] + (string.IsNullOrEmpty(row[5]) ? "" : " (" + row[5] + ")"), AutoSize = true, Tag = row };
                    name.LinkClicked += NameLinkClicked;
                    var phonecall = new LinkLabel { Text = "Telefonanruf", AutoSize = true, Tag = row };
                    phonecall.LinkClicked += PhonecallLinkClicked;
                    line.Controls.Add(name);
                    line.Controls.Add(phonecall);
                    list.Controls.Add(line);
                }
            }
            // The Fill panel is added before the Top header, so docking places the header first
            // and the list takes only the space left below it. In the reverse order the list would
            // reach under the header.
            this.Controls.Add(list);
            this.Controls.Add(header);

            if (popupTimeout > 0)
            {
                // The timeout is given in seconds: 20 gives an interval of 20000 ms. Zero or a
                // negative value leaves the popup open until it is closed by hand.
                _closeTimer.Interval = popupTimeout * 1000;
                _closeTimer.Tick += CloseTimerTick;
                _closeTimer.Start();
            }
        }

        public void SetCustomDesktopLocation(int x, int y)
        {
            // Location is honoured at Show only with a Manual start position, so this must be
            // called before the form is shown.
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(x, y);
        }

        private void CloseTimerTick(object sender, EventArgs e)
        {
            // Stopped first so the tick cannot fire again while the form closes.
            _closeTimer.Stop();
            WriteLog("IncallForm - Popup nach Timeout geschlossen");
            Close();
        }

        private void NameLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                var row = (string[])((Control)sender).Tag;
                // Takes WebAppUrl without its trailing slash and appends main.aspx, with etn set
                // to the entity name from row 7 and id set to the record id from row 4. A base
                // ending in "/tapi/" therefore gives "/tapi/main.aspx?etn=contact&...&id=<id>".
                var target = TapiIncallSocketConnection.WebAppUrl.ToString().TrimEnd('/') + "/main.aspx?etn=" + row[7] + "&pagetype=entityrecord&navbar=off&newWindow=true&id=" + row[4];
                WriteLog("IncallForm - Datensatz öffnen: " + target);
                // The log entry is written even when no one has subscribed, in which case the
                // click opens nothing.
                OpenDataSetEvent?.Invoke(this, new OpenDatasetEventArgs(target, row[7], row[2]));
            }
            catch (Exception ex)
            {
                // Any failure in building the target is reported in red through the error event
                // instead of escaping into the WinForms click dispatch.
                WriteErrorLogEvent?.Invoke(this, new WriteLogEventArgs("IncallForm - Datensatz öffnen - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, Color.Red));
            }
        }

        private void PhonecallLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                var row = (string[])((Control)sender).Tag;
                // The type code is parsed culture-independently and the ids as Guids, so malformed
                // text throws and ends in the catch below. An empty parent id becomes Guid.Empty.
                // The call identity and the connect flag come from the popup's content, not from
                // the row.
                var foundDaten = new FoundDaten
                {
                    CalledNumber = row[0],
                    CallerNumber = row[1],
                    Name = row[2],
                    Typecode = int.Parse(row[3], CultureInfo.InvariantCulture),
                    Id = new Guid(row[4]),
                    ParentName = row[5],
                    ParentId = string.IsNullOrEmpty(row[6]) ? Guid.Empty : new Guid(row[6]),
                    Entity = row[7],
                    CallIdentity = _content.CallIdentity,
                    OpenPhonecallAtConnect = _content.OpenPhonecallAtConnect
                };
                WriteLog("IncallForm - Telefonanruf öffnen: " + row[2]);
                OpenPhonecallEvent?.Invoke(this, new OpenPhonecallEventArgs(row, foundDaten));
            }
            catch (Exception ex)
            {
                WriteErrorLogEvent?.Invoke(this, new WriteLogEventArgs("IncallForm - Telefonanruf öffnen - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, Color.Red));
            }
        }

        private void WriteLog(string msg)
        {
            // Normal entries are blue, while errors go through WriteErrorLogEvent in red.
            WriteLogEvent?.Invoke(this, new WriteLogEventArgs(msg, Color.Blue));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not part of a components container, so it is disposed here
                // explicitly.
                _closeTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

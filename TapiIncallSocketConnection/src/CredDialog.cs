/*
 * Builds a fixed-size, topmost sign-in dialog with a user name, a masked password and a remember
 * box, where Enter confirms with OK and Escape cancels. The entries stay in public fields so the
 * code that shows the dialog can read them afterwards.
 */
using System.Drawing;
using System.Windows.Forms;
namespace TapiIncallSocketConnection
{
    /// <summary>
    /// Anmeldedialog für den CRM-Server
    /// </summary>
    public class CredDialog : Form
    {
        public TextBox txtUsername;
        public TextBox txtPassword;
        public CheckBox chkRememberMe;
        private Label lblUsername;
        private Label lblPassword;
        private Button btnOk;
        private Button btnCancel;

        public CredDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblUsername = new Label { Text = "Benutzername:", Location = new Point(12, 15), AutoSize = true };
            this.txtUsername = new TextBox { Name = "txtUsername", Location = new Point(110, 12), Width = 200 };
            this.lblPassword = new Label { Text = "Kennwort:", Location = new Point(12, 45), AutoSize = true };
            this.txtPassword = new TextBox { Name = "txtPassword", Location = new Point(110, 42), Width = 200, UseSystemPasswordChar = true };
            this.chkRememberMe = new CheckBox { Name = "chkRememberMe", Text = "Anmeldedaten speichern", Location = new Point(110, 72), AutoSize = true };
            this.btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(154, 105) };
            this.btnCancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(235, 105) };
            this.Controls.AddRange(new Control[] { lblUsername, txtUsername, lblPassword, txtPassword, chkRememberMe, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(325, 140);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Text = "Anmeldung am CRM-Server";
        }
    }
}

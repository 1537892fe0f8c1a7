using System.Drawing;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace
namespace CrmTapiNotifier
{
	/// <summary>
	/// Log-Fenster: genau ein Steuerelement, die RichTextBox (FormConfig.WriteLog, SetLog, ClearLog)
	/// </summary>
	public class FormLog : Form
	{
		public FormLog()
		{
			var richTextBoxLog = new RichTextBox();
			richTextBoxLog.BackColor = Color.White;
			richTextBoxLog.ReadOnly = true;
			richTextBoxLog.TabStop = false;
			richTextBoxLog.Dock = DockStyle.Fill;
			// No field keeps this box, so other code can reach it only through Controls, for
			// example by this name.
			richTextBoxLog.Name = "TapiNotifierLog";
			this.Controls.Add(richTextBoxLog);
			this.Text = Properties.Resources.TapiIncallLog;
			this.Width = 1012;
			this.Height = 611;
			this.StartPosition = FormStartPosition.CenterScreen;
		}
	}
}

// Example host standing in for Outlook: creates the add-in TapiOutlook with the stand-in Factory, runs its lifecycle
// as VSTO's runtime does (Initialize, InitializeDataBindings, FinishInitialization: Startup), keeps the message loop
// while a plain window standing for Outlook is open, and when that window closes shuts the add-in down (Shutdown).
// Start: mono OutlookHost.exe
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace OutlookHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var services = new ServiceContainer();
            services.AddService(typeof(Microsoft.Office.Interop.Outlook.Application), new Microsoft.Office.Interop.Outlook.Application());
            var outlook = new Form { Text = "Outlook", ClientSize = new Size(640, 400) };
            outlook.Controls.Add(new Label { Text = "Outlook (Stand-in) - Add-in TapiOutlook geladen", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            IEntryPoint addIn = new TapiOutlook2016.TapiOutlook(new Factory(), services);
            outlook.Shown += (sender, e) => Run("Startup", () =>
            {
                addIn.Initialize();
                addIn.InitializeDataBindings();
                addIn.FinishInitialization();
            });
            Application.Run(outlook);
            Run("Shutdown", addIn.OnShutdown);
        }

        /// <summary>Like Outlook, an exception of the add-in is reported and does not end the host.</summary>
        private static void Run(string phase, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Add-in TapiOutlook - " + phase + ": " + ex.GetType().Name + " - " + ex.Message);
            }
        }
    }
}

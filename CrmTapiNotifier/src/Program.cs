/*
 * Runs FormConfig as the main window of a single-threaded-apartment WinForms message loop.
 */
using System;
using System.Windows.Forms;

namespace CrmTapiNotifier
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new FormConfig());
        }
    }
}

/*
 * Event data pairing a log message with a System.Drawing Color; both are set by the constructor
 * and exposed through read-only properties.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace TapiIncallSocketConnection
{
    public class WriteLogEventArgs : EventArgs
    {
        private string message;
        private Color color;
        public WriteLogEventArgs(string text, Color col)
        {
            this.message = text;
            this.color = col;
        }
        public string Message
        {
        get { return message; }
        }
        public Color Color
        {
        get { return color; }
        }
    }
}

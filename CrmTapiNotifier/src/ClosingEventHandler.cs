/*
 * Defines a delegate type for handlers receiving a sender and EventArgs.
 */
using System;
using System.Runtime.Versioning;

namespace CrmTapiNotifier
{
    /// <summary>
    /// Matches System.EventHandler's signature but is not convertible to it.
    /// </summary>
    public delegate void ClosingEventHandler(object sender, System.EventArgs e);
}

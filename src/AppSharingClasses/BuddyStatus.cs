/*
 * Declares a two-state buddy status and an event handler delegate.
 */
using System;

namespace AppSharingClasses
{
    public enum BuddyStatus
    {
        Offline,
        Online
    }

    public delegate void BuddyEventHandler(object sender, EventArgs e);
}

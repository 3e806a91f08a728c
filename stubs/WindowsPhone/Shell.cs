/*
 * Stand-in for the phone's shell (Microsoft.Phone.Shell and Microsoft.Phone.Tasks): the
 * application service with its lifetime events, and the tasks that the shell shows. What the phone
 * did (tasks shown, sounds, music) goes to PhoneShell.Log, which the emulator's screen prints.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Shell
{
    /// <summary>
    /// What the phone did since the emulator's last screen.
    /// </summary>
    internal static class PhoneShell
    {
        internal static readonly List<string> Log = new List<string>();
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
            {
                Launching(this, new LaunchingEventArgs());
            }
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
            {
                Closing(this, new ClosingEventArgs());
            }
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    using Microsoft.Phone.Shell;

    public class MarketplaceDetailTask
    {
        public void Show()
        {
            PhoneShell.Log.Add("task: Marketplace detail");
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneShell.Log.Add("task: Marketplace review");
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public void Show()
        {
            PhoneShell.Log.Add("task: e-mail to " + To + ", subject: " + Subject);
        }
    }

    public class ShareStatusTask
    {
        public string Status { get; set; }

        public void Show()
        {
            PhoneShell.Log.Add("task: share status: " + Status);
        }
    }
}

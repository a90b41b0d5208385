/*
 * Shows the latest notification message; the polling service may set it from a pool thread.
 */
using System;
using System.Windows.Controls;

namespace dravira.Controls
{
    public partial class NotificationsContentControl : UserControl
    {
        public NotificationsContentControl()
        {
            InitializeComponent();
        }

        public void SetNotificationFromAnyThread(string message)
        {
            if (Dispatcher.CheckAccess())
            {
                NotificationText.Text = message;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => NotificationText.Text = message));
            }
        }
    }
}

/*
 * Windows user-notification hook: Initialize installs an instance into
 * UserNotification.Implementation, after which warnings appear as modal message boxes with an OK
 * button and a warning icon.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;

using InstallerUtils;

namespace WinPlatformSupport
{
    [SupportedOSPlatform("windows")]
    public class UserNotificationWin : IUserNotificationImpl
    {
        internal static void Initialize()
        {
            UserNotification.Implementation = new UserNotificationWin();
        }

        public void ShowWarningMessageBox(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

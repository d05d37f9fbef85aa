using InstallerUtils;
using System.Runtime.Versioning;
using System.Windows.Forms;


namespace WinPlatformSupport
{
    /// <summary>
    /// An implementation of IUserNotificationImpl which for Windows platforms does not print to console
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class UserNotificationWin : IUserNotificationImpl
    {
        internal static void Initialize()
        {
            UserNotification.Implementation = new UserNotificationWin();
        }

        /// <summary>
        /// Opens a message box to display a warning message. 
        /// </summary>
        /// <param name="message">The message to write</param>
        public void ShowWarningMessageBox(string message, string title)
        {
            // Modal; blocks the calling thread until the user closes it.
            System.Windows.Forms.MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }


    }
}

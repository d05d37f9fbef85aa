/*
 * Forwards warning message boxes to whatever implementation is assigned to the static
 * Implementation field; while that field is null, calls do nothing.
 */
using SimpleLog;

namespace InstallerUtils
{
    public interface IUserNotificationImpl
    {
        void ShowWarningMessageBox(string message, string title);
    }

    public class UserNotification
    {
        public static IUserNotificationImpl Implementation = null;
        
        static public void ShowWarningMessageBox(string message, string title)
        {
            if(Implementation != null)
            {
                Implementation.ShowWarningMessageBox(message, title); 
            }
        }
    }
}

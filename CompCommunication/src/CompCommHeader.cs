namespace CompCommunication
{
    public class CompCommHeader
    {

        public CompCommHeader()
        {
        }

        /// <summary>
        /// Static and writable, so a change here applies process-wide.
        /// </summary>
        public static string subject = "BelneZa";
        public static string RedirSubject = "TorrarioRedirector";

        // Remote MSG COMMANDS
        public enum CompCommCommand { 
            /// <summary>
            /// Numbering starts at 1, so a default or unset value of 0 matches no named command.
            /// </summary>
            UserName = 1,   // iSpooler to Client,
            UserSession = 2,   // iSpooler to Client,
            UserSettings = 3,   // iSpooler to Client,
            UserSID = 4,   // iSpooler to Client,
            KeepAlive = 5,   // Keep alive
            UserData = 6,   // iSpooler to Client,
        };                 
    }
}

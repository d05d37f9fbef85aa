/*
 * Carries the result of a request back: the transaction id, optional zip bytes, the final exit
 * code, and an accumulating log of timestamped error entries.
 */
using SimpleLog;
using System;
using System.Text;
using System.Runtime.CompilerServices;

namespace DeviceCommManager.Brother
{
    public class ProxyRspBrotherDto
    {
        public string txId;
        public byte[] data = null;
        /// <summary>
        /// Assigning messages replaces the whole accumulated log.
        /// </summary>
        public string messages
        {
            get => messagesBuilder.ToString();
            set
            {
                messagesBuilder.Clear();
                messagesBuilder.Append(value);
            }
        }
        private readonly StringBuilder messagesBuilder = new();
        /// <summary>
        /// Stays -1 until a step records an exit code.
        /// </summary>
        public int exitCode = -1;

        public ProxyRspBrotherDto(string txId)
        {
            this.txId = txId;
        }

        public void Error(string msg, [CallerMemberName] string caller = "")
        {
            AddMessage("ERROR", msg, caller);
        }

        private void AddMessage(string level, string msg, string caller)
        {
            // Entries are separated by newlines and look like [<timestamp>][ERROR][<calling
            // member>][<msg>].
            var tagMsg = messagesBuilder.Length > 0 ? "\n" : "";
            tagMsg += $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}][{level}][{caller}][{msg}]";
            messagesBuilder.Append(tagMsg);
        }
    }
}

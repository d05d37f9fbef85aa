using System;
using System.IO;
using System.Text;

namespace WebServerServiceUtils
{
    public static class StreamUtil
    {
        /// <summary>Reads the reader to its end, but at most maxChars characters.</summary>
        public static string ReadToEnd(StreamReader reader, int maxChars)
        {
            StringBuilder text = new StringBuilder();
            char[] buffer = new char[8192];
            int read;

            // Each read asks only for the characters still allowed, so the result never exceeds
            // maxChars. For example, 10000 gives reads of 8192 and then 1808. A maxChars of 0 or
            // less reads nothing and returns "".
            while (text.Length < maxChars && (read = reader.Read(buffer, 0, Math.Min(buffer.Length, maxChars - text.Length))) > 0)
            {
                text.Append(buffer, 0, read);
            }
            return text.ToString();
        }
    }
}

/*
 * Reads an XML property list into nested .NET collections and hands back its root dict. readPlist
 * loads the file's bytes and, if they begin with "bplist", swaps them for the XML that
 * convertBinary gets from plutil. It then parses the XML with DTD handling off and unwraps the
 * plist element. readValue turns each element into a value by its tag and recurses through arrays
 * and dicts, and readDict pairs each key with the value after it. A failed conversion, an
 * exception or a root that is not a dict all end in a logged error and an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace NetworkUtils
{
    /// <summary>
    /// Reader for Apple property lists in XML form (Info.plist). Values map to: dict to
    /// Dictionary&lt;string, object&gt;, array to List&lt;object&gt;, string to string, integer to
    /// long, real to double, true/false to bool, date to DateTime (UTC), data to byte[].
    /// </summary>
    public static class Plist
    {
        /// <summary>
        /// The root dict of the plist file at path. A binary plist is converted with plutil on
        /// macOS. A file that cannot be read, or whose root is not a dict, gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> readPlist(string path)
        {
            try
            {
                byte[] content = File.ReadAllBytes(path);
                // The six ASCII bytes "bplist" mark a binary plist. A file shorter than six bytes
                // goes on to the XML parser, which throws, so the catch below returns an empty
                // dictionary.
                if (content.Length >= 6 && Encoding.ASCII.GetString(content, 0, 6) == "bplist")
                {
                    // convertBinary reads the file again through its path, so the bytes read above
                    // are discarded and plutil's XML output is parsed instead.
                    content = convertBinary(path);
                    if (content == null)
                    {
                        return new Dictionary<string, object>();
                    }
                }

                XDocument doc;
                XmlReaderSettings settings = new XmlReaderSettings();
                // The DOCTYPE points at Apple's DTD; it is neither fetched nor needed.
                settings.DtdProcessing = DtdProcessing.Ignore;
                // With no resolver, no external entity or DTD is fetched while parsing.
                settings.XmlResolver = null;
                using (MemoryStream ms = new MemoryStream(content))
                using (XmlReader reader = XmlReader.Create(ms, settings))
                {
                    doc = XDocument.Load(reader);
                }

                XElement root = doc.Root;
                // A plist root normally wraps one value, so it is replaced by its first child
                // element. Any other root element, such as a bare dict, is read as it stands.
                if (root != null && root.Name.LocalName == "plist")
                {
                    root = firstElement(root);
                }

                // The "as" cast gives null when the top value is an array, string or other
                // non-dict. Exceptions from readValue, such as an unknown tag or a bad number,
                // fall to the catch.
                Dictionary<string, object> dict = (root == null) ? null : readValue(root) as Dictionary<string, object>;
                if (dict == null)
                {
                    SimpleLog.Log.Error("Plist: No dict at the root of {0}", path);
                    return new Dictionary<string, object>();
                }
                return dict;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Plist: Not able to read {0}: {1}", path, ex.Message);
                return new Dictionary<string, object>();
            }
        }

        private static XElement firstElement(XElement parent)
        {
            // Elements() yields only element nodes, so text and comments are skipped. The result
            // is the first child element, or null when there is none.
            foreach (XElement e in parent.Elements())
            {
                return e;
            }
            return null;
        }

        private static object readValue(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "dict":
                    return readDict(element);
                case "array":
                    List<object> list = new List<object>();
                    foreach (XElement item in element.Elements())
                    {
                        list.Add(readValue(item));
                    }
                    return list;
                case "string":
                    // Value joins all descendant text and is not trimmed, so whitespace inside a
                    // string is kept. Integer, real and date values are trimmed.
                    return element.Value;
                case "integer":
                    // Parsed with the invariant culture, so " -42 " gives -42L. A value outside
                    // the long range throws OverflowException, and then the whole file reads as
                    // empty.
                    return long.Parse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                case "real":
                    return double.Parse(element.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                case "true":
                    return true;
                case "false":
                    return false;
                case "date":
                    // AssumeUniversal treats a value without a zone as UTC, and AdjustToUniversal
                    // returns it with DateTimeKind.Utc.
                    return DateTime.Parse(element.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "data":
                    StringBuilder base64 = new StringBuilder();
                    // Base64 in data elements is often split across indented lines, and
                    // FromBase64String would reject those line breaks and spaces, so all
                    // whitespace is removed first.
                    foreach (char c in element.Value)
                    {
                        if (!char.IsWhiteSpace(c))
                        {
                            base64.Append(c);
                        }
                    }
                    return Convert.FromBase64String(base64.ToString());
                default:
                    throw new FormatException("Unknown plist element <" + element.Name.LocalName + ">");
            }
        }

        /// <summary>
        /// A dict holds key elements, each followed by its value element. A repeated key keeps
        /// the last value.
        /// </summary>
        private static Dictionary<string, object> readDict(XElement element)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            string key = null;
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName == "key")
                {
                    // A second key before any value replaces the pending one, so the first key is
                    // dropped silently.
                    key = child.Value;
                    continue;
                }
                if (key == null)
                {
                    throw new FormatException("Plist dict value <" + child.Name.LocalName + "> without a key");
                }
                dict[key] = readValue(child);
                // Clearing the key makes each value need a key element of its own.
                key = null;
            }
            return dict;
        }

        /// <summary>
        /// Converts a binary plist to XML with plutil (macOS only); null when that is not
        /// possible.
        /// </summary>
        private static byte[] convertBinary(string path)
        {
            if (!OperatingSystem.IsMacOS())
            {
                SimpleLog.Log.Error("Plist: Binary plist, no converter on this OS: {0}", path);
                return null;
            }

            try
            {
                using (Process proc = new Process())
                {
                    // "-o -" makes plutil write the XML to its standard output. ArgumentList
                    // passes the path as a single argument, so no quoting is needed.
                    proc.StartInfo = new ProcessStartInfo("/usr/bin/plutil");
                    proc.StartInfo.ArgumentList.Add("-convert");
                    proc.StartInfo.ArgumentList.Add("xml1");
                    proc.StartInfo.ArgumentList.Add("-o");
                    proc.StartInfo.ArgumentList.Add("-");
                    proc.StartInfo.ArgumentList.Add(path);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // CopyTo reads until plutil closes its output, which keeps the child from
                        // blocking on a full pipe. The 10-second wait starts only after that.
                        proc.StandardOutput.BaseStream.CopyTo(ms);
                        if (!proc.WaitForExit(10000))
                        {
                            proc.Kill();
                            SimpleLog.Log.Error("Plist: plutil timed out on {0}", path);
                            return null;
                        }
                        // A non-zero exit code drops whatever output was collected, and the caller
                        // then returns an empty dictionary.
                        if (proc.ExitCode != 0)
                        {
                            SimpleLog.Log.Error("Plist: plutil failed on {0}, cc: {1}", path, proc.ExitCode);
                            return null;
                        }
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Plist: plutil failed on {0}: {1}", path, ex.Message);
                return null;
            }
        }
    }
}

/*
 * Turns a text file of IPP attribute lines into encoded IPP attribute bytes. ippParse reads the
 * file line by line. analyzeLine uses getDetails to split each line into name, type text and
 * bracketed argument text, and getArgs then encodes the argument into the attribute's value bytes
 * by type. A line whose first non-space character is '(' has no name and becomes another value of
 * the most recent named attribute. The result is a single 0x04 byte followed by each named
 * attribute's ToBytes output; lines that fail to parse are logged and dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using SimpleLog;
using PixDefault;
using System.Text;


namespace IPPSharp
{
    public class ippParser
    {
        /// <summary>
        /// Raw text parts of one line; a null name marks a line that adds a value to the previous
        /// attribute.
        /// </summary>
        private class nta
        {
            public string? name;
            public string? aType;
            public string? args;

            public nta()
            {
                this.name = null;
                this.aType = null;
                this.args = null;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or when an exception is thrown before the
        /// bytes are built; the exception message is logged at debug level.
        /// </summary>
        public static byte[]? ippParse(string fileName)
        {
            //reading ipp attributes from file
            //file must be written in extended backus-naur form (ebnf)
            //format is described in source code of IPPSharp.IPPAttribute
            //example content of file:
            /*
            requesting-user-name(nameWithoutLanguage)[user]
            printer-uri(uri)[ipp://localhost:7631/ipp/print]
            */

            string? s;
            List<IPPAttribute> attList = new List<IPPAttribute>();
            byte[]? attributes = null;
            if (!File.Exists(fileName)) return null;
            try
            {
                using StreamReader reader = new StreamReader(fileName);
                IPPAttribute? lastAttr = null;
                while ((s = reader.ReadLine()) != null)//read line from text file
                {
                    IPPAttribute? attr = analyzeLine(s);
                    if (attr != null)
                    {
                        if (attr.Name != null)
                        {
                            attList.Add(attr);
                            // Each named attribute's subAttr list starts with the attribute
                            // itself, so the list holds all its values in order and the logging
                            // loop below prints the first value too.
                            attr.subAttr = new List<IPPAttribute>();
                            attr.subAttr.Add(attr);// add again but delimiter
                            lastAttr = attr;// keep reference attribute
                        }
                        else
                        {
                            // A nameless line before any named line leaves lastAttr null. The
                            // resulting NullReferenceException ends parsing through the outer
                            // catch, and the method returns null.
                            lastAttr.subAttr.Add(attr);
                            // add same attribute as members
                        }
                    }
                }

                string listAttr = string.Empty;

                foreach (var attrLine in attList)
                {
                    foreach (var attrMember in attrLine.subAttr)
                    {
                        // Builds a debug listing of every value, one indented line each.
                        listAttr += string.Format("   {0}\n", attrMember.ToString());
                    }
                }
                Log.Debug("IppAttr:\n" + listAttr);

                // encode key/value pairs
                using (MemoryStream _m = new MemoryStream())
                {
                    // The leading byte is written before any attribute, so a file with no valid
                    // lines still yields a one-byte result.
                    _m.WriteByte(0x04);
                    foreach (var ippOut in attList)
                    {
                        byte[] _s = ippOut.ToBytes();
                        _m.Write(_s, 0, _s.Length);
                    }
                    attributes = new byte[_m.Length];
                    attributes = _m.ToArray();
                    Log.Dump("IPP Dump:", attributes, 0, attributes.Length);
                    return attributes;
                }
            }
            catch (Exception e)
            {
                Log.Debug("IPPParser: Exception, ex: {0}", e.Message);
            }
            return attributes;
        }

        /// <summary>
        /// Any exception from getDetails or getArgs, such as a malformed line or an unknown type,
        /// is logged and becomes null, so ippParse skips that line.
        /// </summary>
        private static IPPAttribute? analyzeLine(string line)
        {
            IPPAttribute? attr = null;
            nta? det = null;
            try
            {
                det = getDetails(line);

                if (det != null)
                {
                    attr = new IPPAttribute();
                    getArgs(det, attr);
                    attr.Length = attr.Value.Length;
                    attr.Name = det.name;
                }
                else
                {
                    Log.Debug("IPPParser: Wrong input line, {0}", line);
                }
            }
            catch (Exception e)
            {
                attr = null;
                Log.Error("IPPParser, exception; {0}", e.Message);
            }
            return attr;
        }

        /// <summary>
        /// Scanning stops at the first non-space character, and a blank or all-space line returns
        /// null. A named line takes its name up to the next space, so the name must be followed by
        /// a space. The type is the text between the first '(' and the first ')', and args runs
        /// from the first '[' to the end of the line. For example, "job-name
        /// (nameWithoutLanguage)[report,]" gives name "job-name", type "nameWithoutLanguage" and
        /// args "[report,]". A missing delimiter makes Substring throw.
        /// </summary>
        private static nta? getDetails(string line)
        {
            nta det = new nta();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != ' ')
                {    //just launch parsing when having met non-space
                    if (line[i] == '(')
                    {
                        det.name = null;
                        det.aType = line.Substring(i + 1, line.IndexOf(')') - i - 1);
                        det.args = line.Substring(line.IndexOf('['));
                    }
                    else
                    {
                        det.name = line.Substring(i, line.IndexOf(' ', i) - i);
                        det.aType = line.Substring(line.IndexOf('(') + 1, line.IndexOf(')') - line.IndexOf('(') - 1);
                        det.args = line.Substring(line.IndexOf('['));
                    }
                    return det;
                }
            }
            return null;
        }

        /// <summary>
        /// Encodes the argument text into attr.Value and attr.Length according to attr.Type. Parse
        /// errors propagate to analyzeLine, and an empty array is stored when a bracketed form does
        /// not match.
        /// </summary>
        private static void getArgs(nta det, IPPAttribute attr)
        {
            byte[]? pval = new byte[0];

            int commaCount = 0;
            int lastPos = 0;
            // The value is the text after the first '[' up to the last comma, so the argument must
            // end with a comma. For example, in "[a,b,]" the last comma is at index 4, so lastPos
            // is 5 and the value is Substring(1, 3) = "a,b". With no comma lastPos stays 0, the
            // length becomes negative and Substring throws.
            while ((commaCount = det.args!.IndexOf(',', commaCount)) > 0)
            {
                commaCount++;
                lastPos = commaCount;
            }

            string args2 = det.args.Substring(det.args.IndexOf('[') + 1, lastPos - 1 - (det.args.IndexOf('[') + 1));

            // Type names match without regard to case. If the text is not a member name, TryParse
            // leaves attr.Type at the enum's default value, and the switch encodes for that type
            // or throws.
            Enum.TryParse(det.aType, true, out attr.Type);

            try //to parse value and encode to byte[]
            {
                switch (attr.Type)
                {
                    case IPPAttributeType.TextWithoutLanguage:
                    case IPPAttributeType.NameWithoutLanguage:
                        pval = System.Text.Encoding.UTF8.GetBytes(args2);
                        break;
                    case IPPAttributeType.TextWithLanguage:
                    case IPPAttributeType.NameWithLanguage:
                        // Expects the value itself in brackets as "[lang:text]", split at the
                        // first colon; any other shape leaves the value empty. For example,
                        // "[en:hi]" encodes as 00 02 'e' 'n' 00 02 'h' 'i'.
                        if (args2.StartsWith("[") && args2.EndsWith("]"))
                        {
                            string txt = args2.Substring(1, (args2.Length - 2));
                            MemoryStream _m = new MemoryStream();
                            string lang = txt.Substring(0, txt.IndexOf(":"));
                            string str = txt.Substring(txt.IndexOf(":") + 1);
                            // Each part is prefixed with a two-byte big-endian length. The length
                            // counts the UTF-8 bytes of the part.
                            byte[]? a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)System.Text.Encoding.UTF8.GetByteCount(lang)));
                            _m.Write(a, 0, a.Length);
                            a = System.Text.Encoding.UTF8.GetBytes(lang);
                            _m.Write(a, 0, a.Length);
                            a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)System.Text.Encoding.UTF8.GetByteCount(str)));
                            _m.Write(a, 0, a.Length);
                            a = System.Text.Encoding.UTF8.GetBytes(str);
                            _m.Write(a, 0, a.Length);
                            pval = _m.ToArray();
                        }
                        break;
                    case IPPAttributeType.Keyword:
                    case IPPAttributeType.URI:
                    case IPPAttributeType.URIScheme:
                    case IPPAttributeType.Charset:
                    case IPPAttributeType.NaturalLanguage:
                    case IPPAttributeType.MimeMediaType:
                        // ASCII encoding turns any non-ASCII character into '?'.
                        pval = System.Text.Encoding.ASCII.GetBytes(args2);
                        break;
                    case IPPAttributeType.Boolean:
                        // BitConverter writes a bool as a single byte: 1 for true, 0 for false.
                        pval = BitConverter.GetBytes(Boolean.Parse(args2));
                        break;
                    case IPPAttributeType.Integer:
                    case IPPAttributeType.Enum:
                        // The value takes four bytes, most significant first, so 10 becomes 00 00
                        // 00 0A.
                        pval = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(Int32.Parse(args2)));
                        break;
                    case IPPAttributeType.DateTime:
                        {
                            // Expects "year-month-day hour:minute:second" separated by one space.
                            // Without a space, Substring gets length -1 and throws. A date part or
                            // time part that lacks exactly three fields is left out of the value.
                            string dateStr = args2.Substring(0, args2.IndexOf(" "));
                            string timeStr = args2.Substring(args2.IndexOf(" ") + 1);
                            MemoryStream _m = new MemoryStream();
                            var ymd = dateStr.Split('-');
                            if (ymd.Count() == 3)
                            {
                                // The year takes two bytes, most significant first; each later
                                // field is a single byte, so a value over 255 makes byte.Parse
                                // throw.
                                byte[]? a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(short.Parse(ymd[0])));
                                _m.Write(a, 0, a.Length);
                                a = [0];
                                a[0] = byte.Parse(ymd[1]);
                                _m.Write(a, 0, a.Length);
                                a[0] = byte.Parse(ymd[2]);
                                _m.Write(a, 0, a.Length);
                            }
                            ymd = timeStr.Split(':');
                            if (ymd.Count() == 3)  // while time part exist
                            {
                                byte[]? a = [0];
                                a[0] = byte.Parse(ymd[0]);
                                _m.Write(a, 0, a.Length);
                                a[0] = byte.Parse(ymd[1]);
                                _m.Write(a, 0, a.Length);
                                a[0] = byte.Parse(ymd[2]);
                                _m.Write(a, 0, a.Length);
                            }
                            // Every value ends with these four fixed bytes, whatever the input; a
                            // full date and time gives 11 bytes in all.
                            byte[] b = { 0x00, 0x2B/*+*/, 0x00, 0x00 };
                            _m.Write(b, 0, b.Length);
                            pval = _m.ToArray();
                            break;
                        }
                    case IPPAttributeType.Resolution:
                        // Expects "[x:y]". For example, "[300:600]" encodes as 00 00 01 2C, then
                        // 00 00 02 58, then the unit byte, nine bytes in all; any other shape
                        // leaves the value empty.
                        if (args2.StartsWith("[") && args2.EndsWith("]"))
                        {
                            string[] res2 = args2.Substring(1, (args2.Length - 2)).Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (res2.Count() == 2)
                            {
                                MemoryStream _m = new MemoryStream();
                                byte[] a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Int32.Parse(res2[0])));
                                _m.Write(a, 0, a.Length);
                                a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Int32.Parse(res2[1])));
                                _m.Write(a, 0, a.Length);
                                // Only the first byte of the reused array is written, so the unit
                                // takes one byte.
                                a[0] = 0x03;//units dots per inch
                                _m.Write(a, 0, 1);
                                pval = _m.ToArray();
                            }
                        }
                        break;
                    case IPPAttributeType.RangeOfInteger:
                        //example: rangeOfInteger(rangeOfInteger)[1:10]
                        if (args2.StartsWith("[") && args2.EndsWith("]"))
                        {
                            // For example, "[1:10]" encodes as 00 00 00 01 00 00 00 0A.
                            // RemoveEmptyEntries means "[1::10]" also splits into two parts.
                            string[] rng = args2.Substring(1, (args2.Length - 2)).Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (rng.Count() == 2)
                            {
                                MemoryStream _m = new MemoryStream();
                                byte[] a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Int32.Parse(rng[0])));
                                _m.Write(a, 0, a.Length);
                                a = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Int32.Parse(rng[1])));
                                _m.Write(a, 0, a.Length);
                                pval = _m.ToArray();
                            }
                        }
                        break;
                    case IPPAttributeType.OctetString:
                        pval = Encoding.ASCII.GetBytes(args2);
                        break;
                    case IPPAttributeType.BegCollection:
                    case IPPAttributeType.EndCollection:
                        // empty
                        pval = new byte[] { };
                        break;
                    case IPPAttributeType.MemberAttrName:
                        pval = Encoding.ASCII.GetBytes(args2);
                        break;
                    default:
                        // Thrown for types that have no case here; analyzeLine catches it and
                        // drops the line.
                        throw new Exception("Could not encode unknown type: " + det.name + ", " + attr.Type.ToString() + ", " + Enum.GetName(attr.Type.GetType(), attr.Type));
                }
            }
            catch (InvalidCastException)
            {
                throw new Exception("Invalid attribute type. Expected " + attr.Type.ToString() + " but was " + args2.GetType().ToString() + ".");
            }
            attr.Value = pval;
            attr.Length = pval.Length;
        }
    }
}

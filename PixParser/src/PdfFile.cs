/*
 * Reads job settings from a complete, seekable PDF by following its cross-reference data instead
 * of scanning the body. Read first builds xref from the newest section back through /Prev, then
 * fetches objects on demand through Get, Resolve and Load, which cache each parsed object and each
 * decoded object stream. Token, Literal and Hex split bytes into tokens, and ReadObject builds
 * them into longs, doubles, bools, null, strings for names and keywords, byte arrays for strings,
 * lists, dictionaries, Ref and PdfStream values. Where an entry is missing or of another type,
 * Read gets null and skips that fact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PixParser
{
    /// <summary>
    /// Reads a stored PDF through its cross-reference (tables, xref streams, object streams,
    /// incremental updates): page count from the page tree's /Count, copies and duplex from
    /// /ViewerPreferences, title from the Info dictionary, paper from the first page's MediaBox.
    /// </summary>
    internal class PdfFile
    {
        /// <summary>
        /// Stands for "n g R"; the generation is dropped, so objects are looked up by number only.
        /// </summary>
        private class Ref
        {
            public int Num;
        }

        /// <summary>
        /// A cross-reference entry: type 1 is an object at Offset in the file, type 2 the Index-th
        /// object of the object stream numbered Offset.
        /// </summary>
        private class XrefEntry
        {
            public int Type;
            public long Offset;
            public int Index;
        }

        /// <summary>
        /// Start is the file offset of the first data byte; the data itself is read only by
        /// StreamData.
        /// </summary>
        private class PdfStream
        {
            public Dictionary<string, object> Dict;
            public long Start;
        }

        private readonly Stream file;
        /// <summary>
        /// Maps object numbers to entries; TryAdd keeps the first entry written, which comes from
        /// the newest section.
        /// </summary>
        private readonly Dictionary<int, XrefEntry> xref = new Dictionary<int, XrefEntry>();
        /// <summary>
        /// Parsed objects by number, including null placeholders for objects that are still loading
        /// or were not found.
        /// </summary>
        private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        /// <summary>
        /// Each object stream is decoded once and reused for every object it holds.
        /// </summary>
        private readonly Dictionary<int, MemoryStream> objectStreams = new Dictionary<int, MemoryStream>();
        /// <summary>
        /// Comes from the first section read, which is the newest one.
        /// </summary>
        private Dictionary<string, object> trailer;

        private PdfFile(Stream file)
        {
            this.file = file;
        }

        public static void Read(Stream s, JobFacts facts)
        {
            PdfFile pdf = new PdfFile(s);
            pdf.ReadXref();
            // Dict and Get return null for a null dictionary, so a file without Root or Pages
            // simply yields no facts.
            Dictionary<string, object> root = pdf.Dict(pdf.trailer, "Root");
            Dictionary<string, object> pages = pdf.Dict(root, "Pages");
            object count = pdf.Get(pages, "Count");
            if (count is long)
            {
                facts.AddPages((int)(long)count);
            }
            Dictionary<string, object> preferences = pdf.Dict(root, "ViewerPreferences");
            object copies = pdf.Get(preferences, "NumCopies");
            if (copies is long)
            {
                facts.SetCopies((long)copies);
            }
            string duplex = pdf.Get(preferences, "Duplex") as string;
            if (duplex != null)
            {
                // Every Duplex name other than /Simplex turns duplex on; only /DuplexFlipShortEdge
                // sets Tumble.
                facts.DuplexOn = duplex != "/Simplex";
                facts.Tumble = duplex == "/DuplexFlipShortEdge";
            }
            byte[] title = pdf.Get(pdf.Dict(pdf.trailer, "Info"), "Title") as byte[];
            if (title != null && title.Length > 0)
            {
                facts.Title = TextString(title);
            }
            // MediaBox is inherited down the page tree
            List<object> box = null;
            Dictionary<string, object> node = pages;
            // Follows the first kid at each level and keeps the nearest MediaBox seen, so a box on
            // the page overrides one inherited from above; the depth cap ends the walk on trees
            // that loop.
            for (int depth = 0; node != null && depth < 32; depth++)
            {
                // When a node has no box of its own, the inherited one is kept.
                box = pdf.Get(node, "MediaBox") as List<object> ?? box;
                if ("/Page".Equals(pdf.Get(node, "Type")))
                {
                    break;
                }
                List<object> kids = pdf.Get(node, "Kids") as List<object>;
                if (kids == null || kids.Count == 0)
                {
                    break;
                }
                node = pdf.Resolve(kids[0]) as Dictionary<string, object>;
            }
            if (box != null && box.Count == 4)
            {
                // Absolute differences give positive sides even with swapped corners, e.g. [0 842
                // 595 0] gives 595 by 842.
                facts.PaperBySize(Math.Abs(Real(box[2]) - Real(box[0])), Math.Abs(Real(box[3]) - Real(box[1])));
            }
        }

        /// <summary>
        /// A PostScript/PDF literal string "(...)" with its escapes.
        /// </summary>
        public static byte[] LiteralString(string latin1)
        {
            // Latin-1 maps each char 0–255 to one byte, so Token sees the original bytes; input
            // that Token does not read as a string gives an empty array.
            MemoryStream s = new MemoryStream(Encoding.Latin1.GetBytes(latin1));
            return Token(s) as byte[] ?? Array.Empty<byte>();
        }

        private static string TextString(byte[] b)
        {
            // A byte order mark selects UTF-16BE or UTF-8 and is left out of the text; without one
            // the bytes are read as Latin-1.
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            }
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            }
            return Encoding.Latin1.GetString(b);
        }

        private static double Real(object o)
        {
            // Box entries can be long or double; any other value counts as 0.
            if (o is long)
            {
                return (long)o;
            }
            return o is double ? (double)o : 0;
        }

        private void ReadXref()
        {
            // Only the last 1024 bytes, or the whole file if shorter, are searched, and the last
            // startxref in them is used.
            long tail = Math.Max(0, file.Length - 1024);
            byte[] end = new byte[file.Length - tail];
            file.Position = tail;
            file.ReadExactly(end);
            int at = Encoding.Latin1.GetString(end).LastIndexOf("startxref");
            if (at < 0)
            {
                throw new ParserStoppedException();
            }
            // 9 is the length of "startxref", so the read starts at the offset number after it.
            file.Position = tail + at + 9;
            object offset = ReadObject(file);
            HashSet<long> seen = new HashSet<long>();
            // seen stops a /Prev or /XRefStm chain that points back to an offset already read, so
            // a looping file still ends.
            while (offset is long && seen.Add((long)offset))
            {
                Dictionary<string, object> section = ReadXrefSection((long)offset);
                if (trailer == null)
                {
                    trailer = section;
                }
                if (section.TryGetValue("XRefStm", out object stm) && stm is long && seen.Add((long)stm))
                {
                    // A hybrid file's xref stream is read straight after its table, so its entries
                    // rank above those of older sections.
                    ReadXrefSection((long)stm);
                }
                // A section without Prev sets offset to null, which ends the loop.
                section.TryGetValue("Prev", out offset);
            }
        }

        /// <summary>
        /// Newer sections are read first, so an entry already known is kept.
        /// </summary>
        private Dictionary<string, object> ReadXrefSection(long offset)
        {
            file.Position = offset;
            // A section starting with the xref keyword is a table; anything else is read as an
            // xref stream object at that offset.
            if ("xref".Equals(Token(file)))
            {
                while (true)
                {
                    object t = Token(file);
                    // The table ends at the trailer keyword or at the end of the file.
                    if (t == null || "trailer".Equals(t))
                    {
                        return ReadObject(file) as Dictionary<string, object>;
                    }
                    // Each subsection header gives the first object number and the count of
                    // entries.
                    int start = int.Parse((string)t, CultureInfo.InvariantCulture);
                    int count = int.Parse((string)Token(file), CultureInfo.InvariantCulture);
                    for (int k = 0; k < count; k++)
                    {
                        // Each entry is an offset, a generation that is skipped, and n or f; free
                        // entries get type 0, which Load treats as no object.
                        long entry = long.Parse((string)Token(file), CultureInfo.InvariantCulture);
                        Token(file);
                        xref.TryAdd(start + k, new XrefEntry { Type = "n".Equals(Token(file)) ? 1 : 0, Offset = entry });
                    }
                }
            }
            PdfStream xs = (PdfStream)ReadIndirect(file, offset);
            byte[] data = StreamData(xs);
            List<object> w = (List<object>)xs.Dict["W"];
            // Without Index, the single subsection runs from object 0 for Size entries.
            List<object> index = xs.Dict.TryGetValue("Index", out object i) ? (List<object>)i : new List<object> { 0L, xs.Dict["Size"] };
            int pos = 0;
            for (int k = 0; k + 1 < index.Count; k += 2)
            {
                long first = (long)index[k];
                long count = (long)index[k + 1];
                // The pos check stops at the end of the data even if Index promises more entries.
                for (long n = 0; n < count && pos < data.Length; n++)
                {
                    // Each row has W[0]+W[1]+W[2] big-endian bytes, and a zero-width type field
                    // means type 1, e.g. W [1 2 1] with bytes 01 00 0F 00 gives type 1, offset 15,
                    // index 0.
                    long type = (long)w[0] == 0 ? 1 : Field(data, ref pos, (long)w[0]);
                    long f2 = Field(data, ref pos, (long)w[1]);
                    long f3 = Field(data, ref pos, (long)w[2]);
                    xref.TryAdd((int)(first + n), new XrefEntry { Type = (int)type, Offset = f2, Index = (int)f3 });
                }
            }
            return xs.Dict;
        }

        private static long Field(byte[] data, ref int pos, long width)
        {
            long v = 0;
            for (int k = 0; k < width && pos < data.Length; k++)
            {
                v = (v << 8) | data[pos++];
            }
            return v;
        }

        private Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            object o = Get(d, key);
            // A stream is accepted where a dictionary is expected, and its dictionary is used.
            return o as Dictionary<string, object> ?? (o as PdfStream)?.Dict;
        }

        private object Get(Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object o) ? Resolve(o) : null;
        }

        private object Resolve(object o)
        {
            // Up to 8 references are followed in a row; a longer chain returns the Ref itself,
            // which callers' casts turn into null.
            for (int k = 0; k < 8 && o is Ref; k++)
            {
                o = Load(((Ref)o).Num);
            }
            return o;
        }

        private object Load(int num)
        {
            if (objects.TryGetValue(num, out object o))
            {
                return o;
            }
            // The null placeholder makes an object that refers back to itself while loading get
            // null instead of recursing without end.
            objects[num] = null;
            XrefEntry entry;
            if (xref.TryGetValue(num, out entry))
            {
                if (entry.Type == 1)
                {
                    o = ReadIndirect(file, entry.Offset);
                }
                else if (entry.Type == 2)
                {
                    // For type 2 entries, Offset holds the number of the object stream.
                    o = FromObjectStream((int)entry.Offset, entry.Index);
                }
            }
            objects[num] = o;
            return o;
        }

        private object FromObjectStream(int num, int index)
        {
            // The object stream is fetched through the same cache as any other object.
            PdfStream ps = Load(num) as PdfStream;
            if (ps == null)
            {
                return null;
            }
            if (!objectStreams.TryGetValue(num, out MemoryStream s))
            {
                s = new MemoryStream(StreamData(ps));
                objectStreams[num] = s;
            }
            // header: pairs of object number and offset from /First
            s.Position = 0;
            long offset = 0;
            // Reads index + 1 pairs and keeps the last offset, e.g. index 2 reads three pairs and
            // uses the third offset.
            for (int k = 0; k <= index; k++)
            {
                Token(s);
                offset = long.Parse((string)Token(s), CultureInfo.InvariantCulture);
            }
            // Offsets in the header count from /First.
            s.Position = (long)ps.Dict["First"] + offset;
            return ReadObject(s);
        }

        private object ReadIndirect(Stream s, long offset)
        {
            s.Position = offset;
            // Passes over the "num gen obj" header.
            Token(s);
            Token(s);
            Token(s);
            object o = ReadObject(s);
            Dictionary<string, object> d = o as Dictionary<string, object>;
            // A dictionary followed by the stream keyword becomes a PdfStream.
            if (d != null && "stream".Equals(Token(s)))
            {
                // CR LF, a lone LF or a lone CR after the keyword is consumed; any other byte
                // stays as the first data byte.
                int c = s.ReadByte();
                if (c == '\r')
                {
                    c = s.ReadByte();
                }
                if (c != '\n')
                {
                    s.Position--;
                }
                return new PdfStream { Dict = d, Start = s.Position };
            }
            return o;
        }

        /// <summary>
        /// Stream bytes, inflated for /FlateDecode with the PNG predictors used by xref streams.
        /// </summary>
        private byte[] StreamData(PdfStream ps)
        {
            // Length may be an indirect object, which Get resolves.
            long length = (long)Get(ps.Dict, "Length");
            byte[] data = new byte[length];
            file.Position = ps.Start;
            file.ReadExactly(data);
            object filter = Get(ps.Dict, "Filter");
            List<object> filters = filter as List<object>;
            if (filters != null)
            {
                // A one-element filter array counts as that filter; a longer array stays a list
                // and stops the parse below.
                filter = filters.Count == 1 ? filters[0] : filters;
            }
            if (filter == null)
            {
                return data;
            }
            // Only /FlateDecode is decoded; any other filter stops the parse.
            if (!"/FlateDecode".Equals(filter))
            {
                throw new ParserStoppedException();
            }
            MemoryStream inflated = new MemoryStream();
            using (ZLibStream z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                z.CopyTo(inflated);
            }
            data = inflated.ToArray();
            object parms = Get(ps.Dict, "DecodeParms");
            List<object> list = parms as List<object>;
            if (list != null)
            {
                // Only the first DecodeParms entry is used.
                parms = list.Count > 0 ? Resolve(list[0]) : null;
            }
            Dictionary<string, object> p = parms as Dictionary<string, object>;
            object predictor = Get(p, "Predictor");
            // Without a predictor, or with one below 10, the inflated bytes are returned
            // unchanged.
            if (!(predictor is long) || (long)predictor < 10)
            {
                return data;
            }
            object c = Get(p, "Columns");
            int columns = c is long ? (int)(long)c : 1;
            // Each row is one filter-type byte plus Columns bytes, and only whole rows are kept,
            // e.g. 18 bytes with Columns 5 give 3 rows and 15 output bytes.
            byte[] output = new byte[data.Length / (columns + 1) * columns];
            for (int row = 0; row < output.Length / columns; row++)
            {
                int filterType = data[row * (columns + 1)];
                for (int k = 0; k < columns; k++)
                {
                    int o = row * columns + k;
                    int v = data[row * (columns + 1) + 1 + k];
                    // Filter type 1 adds the byte to the left and type 2 the byte above; other
                    // types copy the raw byte, and the byte cast wraps each sum modulo 256.
                    if (filterType == 1 && k > 0)
                    {
                        v += output[o - 1];
                    }
                    else if (filterType == 2 && row > 0)
                    {
                        v += output[o - columns];
                    }
                    output[o] = (byte)v;
                }
            }
            return output;
        }

        private static object ReadObject(Stream s)
        {
            object t = Token(s);
            string k = t as string;
            if (k == null)
            {
                // Strings (as byte[]) and the null at the end of data are returned as they are.
                return t;
            }
            if (k == "<<")
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                string key = Token(s) as string;
                // Keys are read until >> or the end of data, and lose their leading '/', so
                // lookups use "Root" rather than "/Root".
                while (key != null && key != ">>")
                {
                    d[key.TrimStart('/')] = ReadObject(s);
                    key = Token(s) as string;
                }
                return d;
            }
            if (k == "[")
            {
                List<object> list = new List<object>();
                while (true)
                {
                    // Each element is peeked for ] and the stream rewound, so ReadObject sees the
                    // element from its first token.
                    long pos = s.Position;
                    object e = Token(s);
                    if (e == null || "]".Equals(e))
                    {
                        return list;
                    }
                    s.Position = pos;
                    list.Add(ReadObject(s));
                }
            }
            // An integer may begin a reference, so two more tokens are peeked; if they are not a
            // generation and R, the stream is rewound and the number stands alone.
            if (long.TryParse(k, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n))
            {
                // "n g R" is a reference
                long pos = s.Position;
                string g = Token(s) as string;
                long generation;
                if (g != null && long.TryParse(g, NumberStyles.None, CultureInfo.InvariantCulture, out generation) && "R".Equals(Token(s)))
                {
                    return new Ref { Num = (int)n };
                }
                s.Position = pos;
                return n;
            }
            if (double.TryParse(k, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
            {
                return real;
            }
            switch (k)
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                    return null;
            }
            // Names keep their '/', which is why values compare against "/Page" and
            // "/FlateDecode".
            return k;
        }

        private static bool IsSpace(int c)
        {
            return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
        }

        private static bool IsDelimiter(int c)
        {
            return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }

        /// <summary>
        /// Next token: strings as byte[], everything else (names with their '/', numbers,
        /// keywords, delimiters) as string; null at the end.
        /// </summary>
        private static object Token(Stream s)
        {
            int c;
            // Whitespace is skipped, and so is each comment from % to the end of its line.
            while ((c = s.ReadByte()) >= 0 && (IsSpace(c) || c == '%'))
            {
                if (c == '%')
                {
                    while ((c = s.ReadByte()) >= 0 && c != '\r' && c != '\n')
                    {
                    }
                }
            }
            switch (c)
            {
                case -1:
                    return null;
                case '(':
                    return Literal(s);
                case '<':
                    // A second '<' makes a dictionary opener; otherwise the byte is put back and a
                    // hex string is read.
                    if (s.ReadByte() == '<')
                    {
                        return "<<";
                    }
                    s.Position--;
                    return Hex(s);
                case '>':
                    // A '>' is taken as the first half of '>>', and the next byte is consumed with
                    // it.
                    s.ReadByte();
                    return ">>";
                case '[':
                case ']':
                case '{':
                case '}':
                    return ((char)c).ToString();
            }
            StringBuilder sb = new StringBuilder();
            sb.Append((char)c);
            while ((c = s.ReadByte()) >= 0 && !IsSpace(c) && !IsDelimiter(c))
            {
                sb.Append((char)c);
            }
            // The space or delimiter that ended the token is put back for the next read.
            if (c >= 0)
            {
                s.Position--;
            }
            return sb.ToString();
        }

        private static byte[] Literal(Stream s)
        {
            MemoryStream b = new MemoryStream();
            // Unescaped parentheses nest, so "(a(b)c)" gives a(b)c; escaped ones go through the
            // escape branch and leave depth unchanged.
            int depth = 1;
            int c;
            while ((c = s.ReadByte()) >= 0)
            {
                if (c == '\\')
                {
                    c = s.ReadByte();
                    // \n, \r, \t, \b and \f become their control characters.
                    int escape = "nrtbf".IndexOf((char)c);
                    if (escape >= 0)
                    {
                        c = "\n\r\t\b\f"[escape];
                    }
                    else if (c == '\r' || c == '\n')
                    {
                        // line continuation
                        if (c == '\r' && s.ReadByte() != '\n')
                        {
                            s.Position--;
                        }
                        continue;
                    }
                    else if (c >= '0' && c <= '7')
                    {
                        int v = c - '0';
                        // Up to three octal digits are read, e.g. \101 gives 65; the byte after a
                        // shorter run is put back.
                        for (int k = 0; k < 2 && (c = s.ReadByte()) >= '0' && c <= '7'; k++)
                        {
                            v = v * 8 + c - '0';
                        }
                        if (c >= 0 && (c < '0' || c > '7'))
                        {
                            s.Position--;
                        }
                        // Values above 255, such as \777, keep only their low byte.
                        c = v & 0xFF;
                    }
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && --depth == 0)
                {
                    break;
                }
                // Any other escaped character, such as \( or \\, is written as itself; a backslash
                // at the very end of the data writes nothing.
                if (c >= 0)
                {
                    b.WriteByte((byte)c);
                }
            }
            return b.ToArray();
        }

        private static byte[] Hex(Stream s)
        {
            MemoryStream b = new MemoryStream();
            int high = -1;
            int c;
            while ((c = s.ReadByte()) >= 0 && c != '>')
            {
                // Whitespace and other non-hex bytes inside the string are ignored.
                if (!char.IsAsciiHexDigit((char)c))
                {
                    continue;
                }
                // OR-ing with 0x20 lowers A–F, so both cases decode the same.
                int v = c <= '9' ? c - '0' : (c | 0x20) - 'a' + 10;
                if (high < 0)
                {
                    high = v;
                }
                else
                {
                    b.WriteByte((byte)(high * 16 + v));
                    high = -1;
                }
            }
            // An odd digit count pads the last digit with 0, e.g. <ABC> gives AB C0.
            if (high >= 0)
            {
                b.WriteByte((byte)(high * 16));
            }
            return b.ToArray();
        }
    }
}

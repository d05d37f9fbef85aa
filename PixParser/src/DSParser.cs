using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using JobInformation;
using SimpleLog;

namespace PixParser
{
    /// <summary>
    /// Streaming print-data parser: WebSrv feeds it every chunk of a job while storing it
    /// (Start, Data..., Stop) and Stop fills the JobInfo with what the data tells.
    /// PJL, PostScript, PCL and PCL XL are read on the fly with constant memory; PDF and XPS
    /// need random access, so they go to a temp file from GetTempFileNameCallback that is read
    /// and deleted at Stop.
    /// </summary>
    public class DSParser
    {
        private enum Mode { Detect, Pjl, PostScript, Pcl, PclXl, File, Done }

        private const int MaxLine = 1024;

        private static readonly byte[] Uel = Encoding.ASCII.GetBytes("\x1B%-12345X");

        // Language signatures at the start of the data or after a PJL header. The UEL (Detect)
        // is skipped; @PJL lines are read one by one.
        private static readonly (byte[] Sig, Mode Mode, JobPDL? Pdl)[] Signatures =
        {
            (Uel, Mode.Detect, null),
            (Encoding.ASCII.GetBytes("@PJL"), Mode.Pjl, null),
            (Encoding.ASCII.GetBytes("%PDF-"), Mode.File, JobPDL.PDF),
            (Encoding.ASCII.GetBytes("%!"), Mode.PostScript, JobPDL.POSTSCRIPT),
            (Encoding.ASCII.GetBytes("PK\x03\x04"), Mode.File, JobPDL.XPS),
            (Encoding.ASCII.GetBytes(") HP-PCL XL"), Mode.PclXl, JobPDL.PCLXL),
            (Encoding.ASCII.GetBytes("( HP-PCL XL"), Mode.PclXl, JobPDL.PCLXL),
            (Encoding.ASCII.GetBytes("\x1B"), Mode.Pcl, JobPDL.PCL5),
        };

        private static readonly string[] PageDeviceKeys = { "/Duplex", "/Tumble", "/NumCopies", "/#copies", "/Collate", "/ProcessColorModel", "/PageSize" };

        private static readonly byte[][] PageDeviceKeyBytes = Array.ConvertAll(PageDeviceKeys, Encoding.ASCII.GetBytes);

        private static readonly Regex PjlPair = new Regex("([A-Za-z][A-Za-z0-9]*)\\s*=\\s*(\"([^\"]*)\"?|\\S+)");

        public Func<string> GetTempFileNameCallback { get; set; }

        private Mode mode;
        private JobFacts facts;
        private string pjlLanguage;
        private byte[] detect;
        private int detectLength;
        private byte[] line;
        private int lineLength;
        private PclScanner pcl;
        private PclXlScanner pclXl;
        private JobPDL filePdl;
        private string tempFile;
        private FileStream tempStream;

        // PostScript state
        private int embedded;
        private int? dscPages;
        private int pageComments;
        private string pendingKey;
        private double pageWidth;

        public DSParser()
        {
            Start();
        }

        public void Start()
        {
            mode = Mode.Detect;
            facts = new JobFacts();
            pjlLanguage = null;
            detect = new byte[16];
            detectLength = 0;
            line = new byte[MaxLine];
            lineLength = 0;
            pcl = null;
            pclXl = null;
            tempFile = null;
            tempStream = null;
            embedded = 0;
            dscPages = null;
            pageComments = 0;
            pendingKey = null;
        }

        /// <summary>
        /// Never throws: WebSrv stops copying the job on any exception. A parser that cannot go on
        /// ends itself with ParserStoppedException and the rest of the data is ignored.
        /// </summary>
        public void Data(byte[] data, int length)
        {
            if (mode == Mode.Done)
            {
                return;
            }
            try
            {
                Run(data, 0, length);
            }
            catch (ParserStoppedException)
            {
                Log.Debug("DSParser: parser stopped, {0}", facts.Pdl);
                mode = Mode.Done;
            }
            catch (Exception e)
            {
                Log.Error("DSParser: Data failed, {0}", e.Message);
                mode = Mode.Done;
            }
        }

        public void Stop(JobInfo jobinfo)
        {
            try
            {
                if (mode == Mode.Detect && detectLength > 0)
                {
                    Decide(true);
                }
                if (mode == Mode.Pjl && lineLength > 0)
                {
                    PjlLine(TakeLine());
                }
                if (lineLength > 0 && mode == Mode.PostScript)
                {
                    EndPostScriptLine();
                }
                if (facts.Pdl == JobPDL.POSTSCRIPT)
                {
                    facts.AddPages(dscPages ?? pageComments);
                }
                pcl?.Finish(facts);
                if (tempStream != null)
                {
                    tempStream.Position = 0;
                    if (filePdl == JobPDL.PDF)
                    {
                        PdfFile.Read(tempStream, facts);
                    }
                    else
                    {
                        ReadXps(tempStream);
                    }
                }
            }
            catch (ParserStoppedException)
            {
                Log.Debug("DSParser: parser stopped, {0}", facts.Pdl);
            }
            catch (Exception e)
            {
                Log.Error("DSParser: Stop failed, {0}", e.Message);
            }
            finally
            {
                DeleteTempFile();
                mode = Mode.Done;
            }
            facts.Apply(jobinfo);
            Log.Debug("DSParser: pdl: {0}, pages: {1}, copies: {2}, duplex: {3}/{4}, color: {5}, paper: {6}, title: '{7}'",
                jobinfo.pdl, jobinfo.pageCount, jobinfo.copies, jobinfo.duplex, jobinfo.extDuplex, jobinfo.color, jobinfo.paperSize, facts.Title ?? facts.JobName);
        }

        private void Run(byte[] data, int i, int end)
        {
            while (i < end && mode != Mode.Done)
            {
                switch (mode)
                {
                    case Mode.Detect:
                        byte b = data[i++];
                        if (detectLength == 0 && (b == 0x04 || b == '\t' || b == '\r' || b == '\n' || b == ' '))
                        {
                            break;
                        }
                        detect[detectLength++] = b;
                        Decide(false);
                        break;

                    case Mode.Pjl:
                    case Mode.PostScript:
                        i = Lines(data, i, end);
                        break;

                    case Mode.Pcl:
                        i = pcl.Feed(data, i, end, facts);
                        if (pcl.Ended)
                        {
                            pcl = null;
                            mode = Mode.Detect;
                        }
                        break;

                    case Mode.PclXl:
                        i = pclXl.Feed(data, i, end, facts);
                        if (pclXl.Ended)
                        {
                            mode = Mode.Detect;
                        }
                        break;

                    case Mode.File:
                        tempStream.Write(data, i, end - i);
                        i = end;
                        break;
                }
            }
        }

        /// <summary>
        /// Picks the language from the bytes collected in Detect mode, then replays them in the
        /// chosen mode. At the end of the data (final) a partial signature no longer waits.
        /// </summary>
        private void Decide(bool final)
        {
            foreach (var s in Signatures)
            {
                int n = Math.Min(s.Sig.Length, detectLength);
                if (detect.AsSpan(0, n).SequenceEqual(s.Sig.AsSpan(0, n)) && n < s.Sig.Length && !final)
                {
                    return;
                }
            }
            byte[] replay = detect.AsSpan(0, detectLength).ToArray();
            detectLength = 0;
            foreach (var s in Signatures)
            {
                if (replay.AsSpan().StartsWith(s.Sig))
                {
                    if (s.Mode == Mode.Detect)
                    {
                        return;
                    }
                    Enter(s.Mode, s.Pdl);
                    Run(replay, 0, replay.Length);
                    return;
                }
            }
            JobPDL? language = Language(pjlLanguage);
            switch (language)
            {
                case JobPDL.POSTSCRIPT:
                    Enter(Mode.PostScript, language);
                    break;
                case JobPDL.PCL5:
                    Enter(Mode.Pcl, language);
                    break;
                case JobPDL.PDF:
                    Enter(Mode.File, language);
                    break;
                default:
                    if (facts.Pdl == null)
                    {
                        facts.Pdl = language ?? JobPDL.UNKNOWN;
                    }
                    mode = Mode.Done;
                    break;
            }
            Run(replay, 0, replay.Length);
        }

        private void Enter(Mode next, JobPDL? pdl)
        {
            mode = next;
            if (pdl != null && facts.Pdl == null)
            {
                facts.Pdl = pdl;
            }
            switch (next)
            {
                case Mode.Pcl:
                    pcl = new PclScanner();
                    break;
                case Mode.PclXl:
                    pclXl = new PclXlScanner();
                    break;
                case Mode.File:
                    if (tempStream != null || GetTempFileNameCallback == null)
                    {
                        mode = Mode.Done;
                        return;
                    }
                    filePdl = pdl.Value;
                    tempFile = GetTempFileNameCallback();
                    tempStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite);
                    break;
            }
        }

        /// <summary>
        /// Maps a PJL ENTER LANGUAGE name onto JobPDL, comparing letters and digits only
        /// (ESC/PAGE is ESC_PAGE).
        /// </summary>
        private static JobPDL? Language(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string key = Regex.Replace(name.ToUpperInvariant(), "[^A-Z0-9]", "");
            if (key == "PCL")
            {
                return JobPDL.PCL5;
            }
            foreach (JobPDL p in Enum.GetValues(typeof(JobPDL)))
            {
                if (p.ToString().Replace("_", "") == key)
                {
                    return p;
                }
            }
            return null;
        }

        private int Lines(byte[] data, int i, int end)
        {
            while (i < end)
            {
                ReadOnlySpan<byte> rest = data.AsSpan(i, end - i);
                int eol = rest.IndexOfAny((byte)'\r', (byte)'\n');
                int n = eol < 0 ? rest.Length : eol;
                int copy = Math.Min(n, MaxLine - lineLength);
                rest.Slice(0, copy).CopyTo(line.AsSpan(lineLength));
                lineLength += copy;
                i += eol < 0 ? n : n + 1;
                if (eol < 0 || lineLength == 0)
                {
                    continue;
                }
                if (mode == Mode.Pjl)
                {
                    PjlLine(TakeLine());
                    mode = Mode.Detect;
                    return i;
                }
                EndPostScriptLine();
            }
            return i;
        }

        /// <summary>
        /// Only DSC comments and lines with the setpagedevice keys are looked at.
        /// </summary>
        private void EndPostScriptLine()
        {
            ReadOnlySpan<byte> l = line.AsSpan(0, lineLength);
            if (l.StartsWith("%%"u8))
            {
                DscComment(TakeLine());
                return;
            }
            if (embedded == 0 && pendingKey == null)
            {
                foreach (byte[] key in PageDeviceKeyBytes)
                {
                    if (l.IndexOf(key) >= 0)
                    {
                        pendingKey = string.Empty;
                        break;
                    }
                }
            }
            if (embedded == 0 && pendingKey != null)
            {
                PostScriptLine(TakeLine());
            }
            lineLength = 0;
        }

        private string TakeLine()
        {
            string s = Encoding.Latin1.GetString(line, 0, lineLength);
            lineLength = 0;
            return s;
        }

        private static string Text(string latin1)
        {
            return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(latin1));
        }

        private void PjlLine(string s)
        {
            string command = s.Length > 4 ? s.Substring(4).TrimStart() : string.Empty;
            if (command.StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            foreach (Match m in PjlPair.Matches(command))
            {
                string value = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value;
                string upper = value.ToUpperInvariant();
                switch (m.Groups[1].Value.ToUpperInvariant())
                {
                    case "LANGUAGE":
                        pjlLanguage = value;
                        break;
                    case "COPIES":
                    case "QTY":
                        facts.SetCopies(value);
                        break;
                    case "DUPLEX":
                        facts.DuplexOn = upper == "ON";
                        break;
                    case "BINDING":
                        facts.Tumble = upper == "SHORTEDGE";
                        break;
                    case "PAPER":
                        facts.PaperByName(value);
                        break;
                    case "ORIENTATION":
                        facts.SetOrientation(upper == "LANDSCAPE");
                        break;
                    case "RENDERMODE":
                        facts.Color = upper == "COLOR";
                        break;
                    case "NAME":
                    case "JOBNAME":
                        if (facts.JobName == null)
                        {
                            facts.JobName = Text(value);
                        }
                        break;
                }
            }
        }

        private void PostScriptLine(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '%')
                {
                    return;
                }
                if (c == '(')
                {
                    int close = s.IndexOf(')', i);
                    i = close < 0 ? s.Length : close + 1;
                    continue;
                }
                if (char.IsWhiteSpace(c) || c == '<' || c == '>' || c == '{' || c == '}')
                {
                    i++;
                    continue;
                }
                int start = i++;
                if (c != '[' && c != ']')
                {
                    while (i < s.Length && " \t/[]<>(){}%".IndexOf(s[i]) < 0)
                    {
                        i++;
                    }
                }
                PostScriptToken(s.Substring(start, i - start));
            }
            if (Array.IndexOf(PageDeviceKeys, pendingKey) < 0)
            {
                pendingKey = null;
            }
        }

        /// <summary>
        /// setpagedevice and #copies keys; a key's value is the next token, possibly on a later
        /// line.
        /// </summary>
        private void PostScriptToken(string t)
        {
            string key = pendingKey;
            pendingKey = null;
            if (t[0] == '/')
            {
                pendingKey = t;
            }
            switch (key)
            {
                case "/Duplex":
                    facts.DuplexOn = t == "true";
                    return;
                case "/Tumble":
                    facts.Tumble = t == "true";
                    return;
                case "/NumCopies":
                case "/#copies":
                    facts.SetCopies(t);
                    return;
                case "/Collate":
                    facts.Collate = t == "true";
                    return;
                case "/ProcessColorModel":
                    facts.Color = t != "/DeviceGray";
                    return;
                case "/PageSize":
                    if (t == "[")
                    {
                        pendingKey = key;
                        pageWidth = 0;
                        return;
                    }
                    if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                    {
                        if (pageWidth == 0)
                        {
                            pageWidth = v;
                            pendingKey = key;
                        }
                        else
                        {
                            facts.PaperBySize(pageWidth, v);
                        }
                    }
                    return;
            }
        }

        private void DscComment(string s)
        {
            if (s.StartsWith("%%BeginDocument"))
            {
                embedded++;
                return;
            }
            if (s.StartsWith("%%EndDocument"))
            {
                embedded = Math.Max(0, embedded - 1);
                return;
            }
            if (embedded > 0)
            {
                return;
            }
            int colon = s.IndexOf(':');
            string key = colon < 0 ? s : s.Substring(0, colon);
            string value = colon < 0 ? string.Empty : s.Substring(colon + 1).Trim();
            string[] words = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (key)
            {
                case "%%Pages":
                    if (words.Length > 0 && int.TryParse(words[0], out int pages))
                    {
                        dscPages = pages;
                    }
                    break;
                case "%%Page":
                    pageComments++;
                    break;
                case "%%Title":
                    if (facts.Title == null && value.Length > 0)
                    {
                        facts.Title = value[0] == '(' ? Encoding.UTF8.GetString(PdfFile.LiteralString(value)) : Text(value);
                    }
                    break;
                case "%%Orientation":
                    if (words.Length > 0 && words[0] != "(atend)")
                    {
                        facts.SetOrientation(words[0] == "Landscape");
                    }
                    break;
                case "%%DocumentMedia":
                    if (words.Length > 0 && !facts.PaperByName(words[0]) && words.Length > 2)
                    {
                        facts.PaperBySize(Number(words[1]), Number(words[2]));
                    }
                    break;
                case "%%BoundingBox":
                    // Only a box the size of a known sheet says anything about the paper.
                    if (facts.Paper == null && words.Length == 4)
                    {
                        facts.PaperBySize(Number(words[2]) - Number(words[0]), Number(words[3]) - Number(words[1]));
                    }
                    break;
                case "%%Requirements":
                    foreach (string r in words)
                    {
                        if (r == "duplex" || r == "duplex(tumble)")
                        {
                            facts.DuplexOn = true;
                            facts.Tumble = r == "duplex(tumble)";
                        }
                        else if (r.StartsWith("numcopies("))
                        {
                            facts.SetCopies(r.Substring(10).TrimEnd(')'));
                        }
                        else if (r == "collate")
                        {
                            facts.Collate = true;
                        }
                        else if (r == "color")
                        {
                            facts.Color = true;
                        }
                    }
                    break;
                case "%%BeginFeature":
                    if (words.Length > 1 && words[0] == "*Duplex")
                    {
                        facts.DuplexOn = words[1] != "None";
                        facts.Tumble = words[1] == "DuplexTumble";
                    }
                    else if (words.Length > 1 && words[0] == "*PageSize")
                    {
                        facts.PaperByName(words[1]);
                    }
                    break;
            }
        }

        private static double Number(string s)
        {
            double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v);
            return v;
        }

        /// <summary>
        /// XPS: one .fpage part per page.
        /// </summary>
        private void ReadXps(Stream s)
        {
            int pages = 0;
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
                    {
                        pages++;
                    }
                }
            }
            facts.AddPages(pages);
        }

        private void DeleteTempFile()
        {
            if (tempStream == null)
            {
                return;
            }
            try
            {
                tempStream.Dispose();
                File.Delete(tempFile);
            }
            catch (Exception e)
            {
                Log.Error("DSParser: cannot delete temp file {0}, {1}", tempFile, e.Message);
            }
            tempStream = null;
        }
    }
}

/*
 * Feeds hand-built print jobs to DSParser and checks the JobInfo it fills: language, page count,
 * copies, duplex, paper size, orientation, title and colour. The jobs cover PostScript with DSC
 * comments, PDF with a classic xref plus an incremental update, PDF 1.5 with an object stream and
 * a predictor-coded xref stream, PJL-wrapped PCL XL, PCL and PostScript, and an XPS package. Parse
 * streams each job in chunks as small as one byte, so any state the parser carries between Data
 * calls is exercised at every byte boundary. PDF needs a temporary file from
 * GetTempFileNameCallback, and Parse checks that Stop has removed every one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using JobInformation;
using PixParser;
using Xunit;

namespace Tests
{
    public class DSParserTests
    {
        /// <summary>
        /// Every temporary file handed to the parser is listed so Parse can check afterwards that
        /// none is left on disk; PdfJobFillsJobInfo also counts them.
        /// </summary>
        private readonly List<string> tempFiles = new List<string>();

        // Feeds the job the way WebSrv.CopyStreamAndParse does: one reused buffer, chunk by chunk.
        private JobInfo Parse(byte[] job, int chunk, bool tempFiles = true)
        {
            // documentName is preset so the tests can tell whether the parser overwrote it.
            JobInfo ji = new JobInfo { documentName = "No documentName" };
            DSParser parser = new DSParser();
            // Without the callback the parser gets no temporary file; the "pdf-no-temp" case shows
            // that PDF is still recognised but nothing else is filled in.
            if (tempFiles)
            {
                parser.GetTempFileNameCallback = () =>
                {
                    string name = Path.GetTempFileName();
                    this.tempFiles.Add(name);
                    return name;
                };
            }
            parser.Start();
            byte[] buffer = new byte[chunk];
            MemoryStream src = new MemoryStream(job);
            int read;
            while ((read = src.Read(buffer, 0, buffer.Length)) != 0)
            {
                // read may be less than the buffer length on the last chunk, so the parser must
                // take only that many bytes.
                parser.Data(buffer, read);
                // Zeroing the reused buffer after each call means the parser must copy any bytes
                // it keeps; a reference into the buffer would later read zeros.
                Array.Clear(buffer);
            }
            parser.Stop(ji);
            // Stop must have deleted every temporary file, including those of a job that failed to
            // parse.
            Assert.All(this.tempFiles, f => Assert.False(File.Exists(f)));
            return ji;
        }

        private static byte[] Latin1(string s)
        {
            // Latin-1 maps each char from 0 to 255 to exactly one byte, so escape characters and
            // binary text become exactly those bytes, and string lengths equal byte offsets.
            return Encoding.Latin1.GetBytes(s);
        }

        /// <summary>
        /// Trap-laden DSC job: "%%Pages: (atend)" defers the count to the trailer's 3; the embedded
        /// EPS has its own Pages 1 and NumCopies 9, which must be ignored; "/Duplex false" is only
        /// a string being shown; NumCopies 2 is split over a line break; the escaped parentheses in
        /// the title must become plain ones.
        /// </summary>
        private const string PostScript =
            "%!PS-Adobe-3.0\n" +
            "%%Title: (Report \\(draft\\))\r\n" +
            "%%Pages: (atend)\n" +
            "%%DocumentMedia: A4 595 842 0 () ()\n" +
            "%%Orientation: Landscape\n" +
            "%%EndComments\n" +
            "%%BeginSetup\n" +
            "%%BeginFeature: *Duplex DuplexNoTumble\n" +
            "<</Duplex true/Tumble false>> setpagedevice\n" +
            "%%EndFeature\n" +
            "<< /NumCopies\n2 >> setpagedevice\n" +
            "%%EndSetup\n" +
            "%%Page: 1 1\n(/Duplex false) show showpage\n" +
            "%%Page: 2 2\n" +
            "%%BeginDocument: logo.eps\n%!PS-Adobe-3.0 EPSF-3.0\n%%Pages: 1\n%%Page: 1 1\n<</NumCopies 9>> pop\n%%EndDocument\n" +
            "showpage\n" +
            "%%Page: 3 3\nshowpage\n" +
            "%%Trailer\n%%Pages: 3\n%%EOF\n";

        [Theory]
        [InlineData(1)]
        [InlineData(65536)]
        public void PostScriptJobFillsJobInfo(int chunk)
        {
            // A leading 0x04 byte comes before "%!PS", and detection must still succeed, whether
            // fed one byte at a time or in one read.
            JobInfo ji = Parse(Latin1("\x04" + PostScript), chunk);

            Assert.Equal(JobPDL.POSTSCRIPT, ji.pdl);
            Assert.Equal(3, ji.pageCount);
            Assert.Equal(2, ji.copies);
            Assert.True(ji.duplex);
            // DuplexNoTumble from the setup feature gives long-edge duplex.
            Assert.Equal(printDuplex.LONG_EDGE, ji.extDuplex);
            Assert.Equal("Report (draft)", ji.documentName);
            Assert.Equal(PaperSize.A4, ji.paperSize);
            Assert.Equal("LANDSCAPE", ji.orientation);
        }

        // Classic xref table plus an incremental update that renames the document, or PDF 1.5
        // with the objects in a compressed object stream and a predictor-coded xref stream.
        private static byte[] Pdf(bool compressed)
        {
            // The catalog's ViewerPreferences give short-edge duplex and 3 copies. The root /Pages
            // says Count 5 although only two Page leaves exist, so the expected 5 comes from that
            // count. The 612 x 792 MediaBox gives LETTER.
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R /ViewerPreferences << /Duplex /DuplexFlipShortEdge /NumCopies 3 >> >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 5 /MediaBox [0 0 612 792] >>",
                "<< /Type /Pages /Parent 2 0 R /Kids [5 0 R] /Count 4 >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Page /Parent 3 0 R /Contents [] >>",
                compressed ? "<< /Title <FEFF005400690074006C006500204E2D> >>" : "<< /Title (Old title) >>",
            };
            StringBuilder pdf = new StringBuilder();
            List<long> offsets = new List<long>();
            if (!compressed)
            {
                pdf.Append("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
                for (int i = 0; i < objects.Length; i++)
                {
                    // StringBuilder lengths serve as byte offsets only because every character is
                    // written as one Latin-1 byte.
                    offsets.Add(pdf.Length);
                    pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
                }
                long xref = pdf.Length;
                // Each xref entry is 20 bytes: a ten-digit offset, a five-digit generation, a type
                // letter and CRLF.
                pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f\r\n");
                foreach (long o in offsets)
                {
                    pdf.Append($"{o:D10} 00000 n\r\n");
                }
                pdf.Append($"trailer\n<< /Size 7 /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                long update = pdf.Length;
                // The incremental update appends a new object 6, and the second xref section "6 1"
                // replaces only that entry. Its trailer's /Prev leads back to the first table, and
                // the expected "Final (v2)" shows that the latest definition wins.
                pdf.Append("6 0 obj\n<< /Title (Final \\(v2\\)) >>\nendobj\n");
                long xref2 = pdf.Length;
                pdf.Append($"xref\n0 1\n0000000000 65535 f\r\n6 1\n{update:D10} 00000 n\r\n");
                pdf.Append($"trailer\n<< /Size 7 /Root 1 0 R /Info 6 0 R /Prev {xref} >>\nstartxref\n{xref2}\n%%EOF\n");
                return Latin1(pdf.ToString());
            }
            pdf.Append("%PDF-1.5\n");
            // Object stream header: pairs of object number and offset. Each offset is the summed
            // length of the earlier objects plus one per joining newline; for example, object 2
            // starts at the length of object 1 plus 1.
            string header = string.Join(" ", objects.Select((o, i) => $"{i + 1} {objects.Take(i).Sum(x => x.Length + 1)}"));
            // /First is header.Length + 1 because a single space separates the header from the
            // first object.
            byte[] packed = Deflate(Latin1(header + " " + string.Join("\n", objects) + "\n"));
            long objStm = pdf.Length;
            // /Length is the indirect reference 9 0 R, and object 9 comes after the stream, so the
            // parser must resolve a length defined later in the file.
            pdf.Append($"7 0 obj\n<< /Type /ObjStm /N {objects.Length} /First {header.Length + 1} /Length 9 0 R /Filter /FlateDecode >>\nstream\r\n");
            pdf.Append(Encoding.Latin1.GetString(packed)).Append("\nendstream\nendobj\n");
            long length = pdf.Length;
            pdf.Append($"9 0 obj {packed.Length} endobj\n");
            long xrefStm = pdf.Length;
            // entries: type, 2-byte offset or stream, 1-byte index; PNG Up rows of 4 columns
            List<byte[]> rows = new List<byte[]> { new byte[] { 0, 0, 0, 255 } };
            for (int i = 0; i < objects.Length; i++)
            {
                // Type 2 entries: objects 1 to 6 live in object stream 7 at index i.
                rows.Add(new byte[] { 2, 0, 7, (byte)i });
            }
            foreach (long offset in new[] { objStm, xrefStm, length })
            {
                // Type 1 entries for objects 7, 8 and 9 take a two-byte big-endian offset, which
                // holds only while the file stays under 65536 bytes.
                rows.Add(new byte[] { 1, (byte)(offset >> 8), (byte)offset, 0 });
            }
            MemoryStream coded = new MemoryStream();
            byte[] previous = new byte[4];
            foreach (byte[] row in rows)
            {
                coded.WriteByte(2);
                // PNG Up coding: each byte minus the byte above it, wrapping modulo 256, starting
                // against an all-zero row. For example, row {2,0,7,0} under {0,0,0,255} is coded
                // {2,0,7,1}.
                coded.Write(row.Select((b, k) => (byte)(b - previous[k])).ToArray());
                previous = row;
            }
            byte[] xrefData = Deflate(coded.ToArray());
            pdf.Append($"8 0 obj\n<< /Type /XRef /Size 10 /W [1 2 1] /Root 1 0 R /Info 6 0 R /Length {xrefData.Length} /Filter [/FlateDecode] /DecodeParms [<< /Predictor 12 /Columns 4 >>] >>\nstream\n");
            pdf.Append(Encoding.Latin1.GetString(xrefData)).Append("\nendstream\nendobj\n");
            pdf.Append($"startxref\n{xrefStm}\n%%EOF\n");
            return Latin1(pdf.ToString());
        }

        private static byte[] Deflate(byte[] data)
        {
            MemoryStream m = new MemoryStream();
            // ZLibStream writes the zlib header and checksum that FlateDecode expects; leaveOpen
            // keeps the MemoryStream readable after the dispose flushes it.
            using (ZLibStream z = new ZLibStream(m, CompressionLevel.Optimal, true))
            {
                z.Write(data);
            }
            return m.ToArray();
        }

        [Theory]
        [InlineData(false, 3)]
        [InlineData(true, 1)]
        public void PdfJobFillsJobInfo(bool compressed, int chunk)
        {
            // The classic file is fed 3 bytes at a time and the compressed one byte by byte.
            JobInfo ji = Parse(Pdf(compressed), chunk);

            Assert.Equal(JobPDL.PDF, ji.pdl);
            Assert.Equal(5, ji.pageCount);
            Assert.Equal(3, ji.copies);
            Assert.True(ji.duplex);
            Assert.Equal(printDuplex.SHORT_EDGE, ji.extDuplex);
            Assert.Equal(compressed ? "Title \u4E2D" : "Final (v2)", ji.documentName);
            Assert.Equal(PaperSize.LETTER, ji.paperSize);
            // A PDF job takes exactly one temporary file.
            Assert.Single(tempFiles);
        }

        /// <summary>
        /// The PJL universal exit language sequence that opens and closes each PJL wrapper.
        /// </summary>
        private const string Uel = "\x1B%-12345X";

        private static byte[] PclXl()
        {
            MemoryStream x = new MemoryStream();
            x.Write(Latin1(") HP-PCL XL;2;0;Comment\n"));
            x.Write(new byte[] { 0xC0, 2, 0xF8, 0x25, 0xC0, 1, 0xF8, 0x28, 0xC0, 1, 0xF8, 0x35, 0x43 });
            x.Write(new byte[] { 0xFA, 5, 0, 0, 0, 0x44, 0x44, 0x1B, 0x44, 0x44 });
            x.Write(new byte[] { 0xC8, 0xC1, 3, 0, (byte)'a', (byte)'b', (byte)'c', 0xF8, 0x99 });
            x.Write(new byte[] { 0xC1, 3, 0, 0xF8, 0x31, 0x44 });
            x.Write(new byte[] { 0xC8, 0xC0, 2, (byte)'A', (byte)'3', 0xF8, 0x25, 0x43, 0xD1, 1, 2, 3, 4, 0x44, 0x42 });
            return x.ToArray();
        }

        [Theory]
        [InlineData("pclxl", 1)]
        [InlineData("pcl", 1)]
        [InlineData("postscript", 5)]
        public void PjlWrappedJobs(string language, int chunk)
        {
            // The PJL header asks for 4 copies, short-edge duplex, LETTER and grayscale. The
            // expected values below show that copies, duplex and paper size set by the language
            // data itself win, while the title comes from JOB NAME and grayscale turns colour off
            // for all three languages.
            string pjl = Uel + "@PJL JOB NAME=\"Quarterly\"\r\n@PJL SET COPIES=4\r\n@PJL SET DUPLEX=ON\r\n@PJL SET BINDING=SHORTEDGE\r\n" +
                "@PJL SET PAPER=LETTER\r\n@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL COMMENT \"free text\"\r\n";
            string end = Uel + "@PJL EOJ\r\n" + Uel;
            MemoryStream job = new MemoryStream();
            switch (language)
            {
                case "pclxl":
                    job.Write(Latin1(pjl + "@PJL ENTER LANGUAGE=PCLXL\r\n"));
                    job.Write(PclXl());
                    break;
                case "pcl":
                    // raster data holding a form feed byte must not count as a page
                    job.Write(Latin1(pjl + "@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "E\x1B&l26a2x0S\x1B*r1UPage one\r\n\x0C" +
                        "\x1B*b3W\x0C\x0C\x0C\x1B(s1P\x1B&l1OPage two\x0C\x1B" + "E"));
                    break;
                case "postscript":
                    // The spaces around "=" must still be accepted.
                    job.Write(Latin1(pjl + "@PJL ENTER LANGUAGE = POSTSCRIPT\r\n" + PostScript));
                    break;
            }
            // The job ends with UEL, EOJ and UEL again.
            job.Write(Latin1(end));

            JobInfo ji = Parse(job.ToArray(), chunk);

            Assert.Equal(false, ji.color);
            switch (language)
            {
                case "pclxl":
                    Assert.Equal(JobPDL.PCLXL, ji.pdl);
                    Assert.Equal(2, ji.pageCount);
                    Assert.Equal(3, ji.copies);
                    Assert.Equal(printDuplex.LONG_EDGE, ji.extDuplex);
                    Assert.Equal(PaperSize.A3, ji.paperSize);
                    Assert.Equal("LANDSCAPE", ji.orientation);
                    Assert.Equal("Quarterly", ji.documentName);
                    break;
                case "pcl":
                    Assert.Equal(JobPDL.PCL5, ji.pdl);
                    Assert.Equal(2, ji.pageCount);
                    Assert.Equal(2, ji.copies);
                    Assert.False(ji.duplex);
                    Assert.Equal(printDuplex.NONE, ji.extDuplex);
                    Assert.Equal(PaperSize.A4, ji.paperSize);
                    Assert.Equal("LANDSCAPE", ji.orientation);
                    Assert.Equal("Quarterly", ji.documentName);
                    break;
                case "postscript":
                    Assert.Equal(JobPDL.POSTSCRIPT, ji.pdl);
                    Assert.Equal(3, ji.pageCount);
                    Assert.Equal(2, ji.copies);
                    Assert.Equal(printDuplex.LONG_EDGE, ji.extDuplex);
                    Assert.Equal("Report (draft)", ji.documentName);
                    break;
            }
        }

        [Fact]
        public void XpsJobCountsFixedPages()
        {
            MemoryStream xps = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(xps, ZipArchiveMode.Create, true))
            {
                foreach (string part in new[] { "FixedDocSeq.fdseq", "Documents/1/FixedDoc.fdoc", "Documents/1/Pages/1.fpage", "Documents/1/Pages/2.fpage" })
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(part).Open()))
                    {
                        // Every part holds the same text, yet only the two .fpage parts make up
                        // the expected count of 2.
                        w.Write("<FixedPage />");
                    }
                }
            }

            JobInfo ji = Parse(xps.ToArray(), 10);

            Assert.Equal(JobPDL.XPS, ji.pdl);
            Assert.Equal(2, ji.pageCount);
        }

        [Theory]
        [InlineData("binary")]
        [InlineData("empty")]
        [InlineData("pdf-no-temp")]
        public void UnknownOrUnreadableDataLeavesJobInfoAlone(string kind)
        {
            // A bare PDF with neither xref nor trailer: recognised as PDF, but nothing else can be
            // read.
            byte[] data = Latin1("%PDF-1.7\n1 0 obj << >> endobj\n");
            JobPDL expected = JobPDL.PDF;
            if (kind == "binary")
            {
                // 5000 bytes of a repeating pattern that no job signature matches.
                data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 + 3)).ToArray();
                expected = JobPDL.UNKNOWN;
            }
            else if (kind == "empty")
            {
                // Empty input: only Start and Stop run, with no Data call in between.
                data = Array.Empty<byte>();
                expected = JobPDL.UNKNOWN;
            }

            JobInfo ji = Parse(data, 100, kind != "pdf-no-temp");

            Assert.Equal(expected, ji.pdl);
            Assert.Null(ji.pageCount);
            Assert.Null(ji.copies);
            Assert.Null(ji.duplex);
            // Unfilled fields stay null and the preset title stays as it was, for every kind.
            Assert.Equal("No documentName", ji.documentName);
        }
    }
}

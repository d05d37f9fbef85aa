/*
 * Checks the IPP wire encoding offline and then against a live printer. The first test builds a
 * response from IPPGroup and IPPAttribute values: scalars, a 1setOf, IPPConfig's media
 * collections, an attribute with no value and a keyword with two values. It encodes the response
 * with IPPResponse, checks exact bytes, reads the result back through IPPRequest via readMessage
 * and encodes the parsed groups again to the same bytes. The second test sends a job with
 * IPPClient to a local ippeveprinter, compares the spooled file byte for byte and checks the job
 * with runIpptool, which WebServerTests also calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IPPSharp;
using JobInformation;
using NetworkUtils;
using PixDefault;
using PrinterInformation;
using Xunit;

namespace Tests
{
    public class IppTests
    {
        // A response and a request share the message layout (RFC 8010 3.1.1 and 3.1.2); only the
        // meaning of bytes 2-3 differs. IPPRequest reads the groups of an encoded response once
        // those bytes name an operation.
        private static IPPRequest readMessage(byte[] message)
        {
            // The clone leaves the caller's array untouched, so the test can still compare it with
            // the second encoding at its end.
            byte[] copy = (byte[])message.Clone();
            copy[2] = 0x00;
            copy[3] = (byte)IPPOperation.GetPrinterAttributes;
            return new IPPRequest(new MemoryStream(copy));
        }

        /// <summary>
        /// Skips subAttr[0], so index i of the result is subAttr[i + 1]. For media-col-ready, index
        /// 0 is subAttr[1], the media-size member name, and index 5 is subAttr[6], the y-dimension
        /// integer.
        /// </summary>
        private static List<IPPAttributeType> tags(IPPAttribute attr)
        {
            return attr.subAttr.Skip(1).Select(s => s.Type).ToList();
        }

        [Fact]
        public void AttributesSurviveEncodingAndParsing()
        {
            PrinterInfo prt = new PrinterInfo() { name = "Queue 1", colorSupport = true, duplexSupport = true };
            // media-col-ready comes from an IPPConfig instance's values and media-col-default from
            // the static mediaColDefaultValues, so both of IPPConfig's collection sources get
            // encoded.
            IPPAttribute mediaColReady = new IPPConfig(prt, "ipp://127.0.0.1/ipp/print").values.Find(a => a.Name == "media-col-ready");
            IPPAttribute mediaColDefault = IPPConfig.mediaColDefaultValues.Find(a => a.Name == "media-col-default");

            IPPGroup printer = new IPPGroup(IPPGroupType.PrinterAttributes);
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.Integer, "queued-job-count", 7));
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.Boolean, "printer-is-accepting-jobs", true));
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.RangeOfInteger, "copies-supported", new[] { 1, 9999 }));
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "printer-name", "Drucker Ü"));
            // The first value goes in the constructor and later ones follow as IPPAttribute
            // arguments with a null name; all of them become values of the one attribute.
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.Enum, "operations-supported", IPPOperation.PrintJob,
                new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.GetJobs),
                new IPPAttribute(IPPAttributeType.Enum, null, IPPOperation.GetPrinterAttributes)));
            printer.AddAttribute(mediaColReady);
            printer.AddAttribute(mediaColDefault);
            // Only the syntax that NameToType picks is given, with no value; after parsing, the
            // attribute's type must be no-value.
            printer.AddAttribute(new IPPAttribute(IPPAttribute.NameToType("job-printer-uri"), "job-printer-uri"));
            // 4 is the orientation-requested enum that must decode as landscape after parsing.
            printer.AddAttribute(new IPPAttribute(IPPAttributeType.Enum, "orientation-requested", 4));

            // Built the way IPPReqParser lists requested attributes it cannot supply.
            IPPAttribute notFound = new IPPAttribute(IPPAttributeType.Keyword, "requested-attributes", "printer-alert");
            // Added by hand as a subAttr with an empty name, so the encoder writes it as an
            // additional value with name-length 0.
            byte[] second = Encoding.UTF8.GetBytes("marker-levels");
            notFound.subAttr.Add(new IPPAttribute(string.Empty, IPPAttributeType.Keyword, second.Length, second));

            List<IPPGroup> groups = new List<IPPGroup>()
            {
                new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>()
                {
                    new IPPAttribute(IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                    new IPPAttribute(IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us")
                }),
                printer,
                new IPPGroup(IPPGroupType.UnsupportedAttributes, new List<IPPAttribute>() { notFound }),
                new IPPGroup(IPPGroupType.EndOfAttributes)
            };
            byte[] bytes = new IPPResponse(42, IPPStatus.SuccessOK, groups).ToBytes();

            // Header: version 1.1, status successful-ok, request-id 42; the end tag closes the message.
            Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0, 0, 42, (byte)IPPGroupType.OperationAttributes }, bytes.Take(9).ToArray());
            Assert.Equal((byte)IPPGroupType.EndOfAttributes, bytes[^1]);

            // The unsupported group: tag 5, the keyword with its name, then the second value with
            // name-length 0.
            byte[] unsupported = new byte[] { 0x05, 0x44, 0x00, 0x14 }
                .Concat(Encoding.ASCII.GetBytes("requested-attributes"))
                .Concat(new byte[] { 0x00, 0x0D }).Concat(Encoding.ASCII.GetBytes("printer-alert"))
                .Concat(new byte[] { 0x44, 0x00, 0x00, 0x00, 0x0D }).Concat(Encoding.ASCII.GetBytes("marker-levels"))
                .Concat(new byte[] { 0x03 }).ToArray();
            // 0x05 opens the group and 0x44 is the keyword tag. 0x0014 is 20, the length of
            // requested-attributes, and 0x000D is 13, the length of printer-alert and of
            // marker-levels. 0x0000 is the empty name of the second value. The trailing 0x03 means
            // this group must be the last one written.
            Assert.Equal(unsupported, bytes.Skip(bytes.Length - unsupported.Length).ToArray());

            IPPRequest parsed = readMessage(bytes);
            Assert.True(parsed.IsValid);
            Assert.Equal(42, parsed.RequestID);
            // The end-of-attributes group is not listed after parsing; only the three groups with
            // attributes are.
            Assert.Equal(new[] { IPPGroupType.OperationAttributes, IPPGroupType.PrinterAttributes, IPPGroupType.UnsupportedAttributes }, parsed.Groups.Select(g => g.Type));

            List<IPPAttribute> attrs = parsed.Groups[1].Attributes;
            Assert.Equal(7, attrs.Find(a => a.Name == "queued-job-count").DecodeValue());
            Assert.Equal(true, attrs.Find(a => a.Name == "printer-is-accepting-jobs").DecodeValue());
            Assert.Equal(new[] { 1, 9999 }, (int[])attrs.Find(a => a.Name == "copies-supported").DecodeValue());
            Assert.Equal("Drucker Ü", attrs.Find(a => a.Name == "printer-name").DecodeValue());

            // 1setOf: every value, the first included, is in subAttr.
            IPPAttribute ops = attrs.Find(a => a.Name == "operations-supported");
            // Enums come back as decimal text: Print-Job is 2, Get-Jobs 10 (0x0A) and
            // Get-Printer-Attributes 11 (0x0B).
            Assert.Equal(new[] { "2", "10", "11" }, ops.subAttr.Select(s => (string)s.DecodeValue(s.Type, s.Value)));
            // CompareValue matches the text against every value in the set.
            Assert.True(ops.CompareValue("11"));
            Assert.False(ops.CompareValue("5"));

            // IPPConfig's collection: on the wire the member names carry the memberAttrName tag,
            // and the nested media-size collection sits inside its parent.
            IPPAttribute ready = attrs.Find(a => a.Name == "media-col-ready");
            Assert.Equal(IPPAttributeType.BegCollection, ready.Type);
            List<IPPAttributeType> readyTags = tags(ready);
            Assert.Equal(new[]
            {
                IPPAttributeType.MemberAttrName, IPPAttributeType.BegCollection,
                IPPAttributeType.MemberAttrName, IPPAttributeType.Integer, IPPAttributeType.MemberAttrName, IPPAttributeType.Integer,
                IPPAttributeType.EndCollection,
                IPPAttributeType.MemberAttrName, IPPAttributeType.Integer, IPPAttributeType.MemberAttrName, IPPAttributeType.Integer,
                IPPAttributeType.MemberAttrName, IPPAttributeType.Integer, IPPAttributeType.MemberAttrName, IPPAttributeType.Integer,
                IPPAttributeType.MemberAttrName, IPPAttributeType.Keyword, IPPAttributeType.MemberAttrName, IPPAttributeType.NameWithoutLanguage,
                IPPAttributeType.EndCollection
            }, readyTags);
            // 29700 is y-dimension in hundredths of a millimetre, A4's 297 mm.
            Assert.Equal("media-size", ready.subAttr[1].DecodeValue());
            Assert.Equal(29700, ready.subAttr[6].DecodeValue());
            // Collection built with memberAttrName tags goes out as built.
            Assert.Equal(mediaColDefault.subAttr.Select(s => s.Type), tags(attrs.Find(a => a.Name == "media-col-default")));

            // WebSrv reads orientation-requested as text.
            Assert.Equal("landscape", attrs.Find(a => a.Name == "orientation-requested").DecodeValue());

            // An attribute without a value whose syntax needs one is sent as no-value.
            Assert.Equal(IPPAttributeType.NoValue, attrs.Find(a => a.Name == "job-printer-uri").Type);

            IPPAttribute unsupportedAttr = parsed.Groups[2].Attributes.Single();
            // Read from raw Value bytes, so the value with the empty name is checked as plain text
            // too.
            Assert.Equal(new[] { "printer-alert", "marker-levels" }, unsupportedAttr.subAttr.Select(s => Encoding.UTF8.GetString(s.Value)));

            // Parsed attributes encode to the same bytes again.
            Assert.Equal(bytes, new IPPResponse(42, IPPStatus.SuccessfulOk, parsed.Groups).ToBytes());
        }

        [Fact]
        public void PrintJobReachesIppEverywherePrinter()
        {
            string root = Directory.CreateTempSubdirectory("ipptest-").FullName;
            using (IppEvePrinter ippPrinter = new IppEvePrinter())
            {
                int port = ippPrinter.Port;
                string spool = ippPrinter.SpoolDir;
                // ippeveprinter takes application/octet-stream documents it can identify: a PDF.
                byte[] document = Encoding.ASCII.GetBytes("%PDF-1.4\n%test document\n")
                    .Concat(Enumerable.Range(0, 200000).Select(i => (byte)(i * 7))).ToArray();
                string documentFile = Path.Combine(root, "job.bin");
                File.WriteAllBytes(documentFile, document);

                PrinterInfo printer = new PrinterInfo() { signId = "IPT", ipAddress = "127.0.0.1" };
                printer.port.protocol = printProtocol.IPP;
                printer.port.printPort = port;
                // Each setting maps to an expectation in the check below: colour off as
                // monochrome, NONE as one-sided, PORTRAIT as orientation enum 3 and A4 as
                // iso_a4_210x297mm.
                printJobParameters parms = new printJobParameters() { color = false, duplex = printDuplex.NONE, orientation = printOrientation.PORTRAIT, paperSize = PaperSize.A4 };

                DefaultValues.ErrorCodes result;
                using (FileStream readStream = new FileStream(documentFile, FileMode.Open))
                {
                    // The last argument, 2, is the copy count that the check expects as copies 2.
                    result = IPPClient.sendIPPPrintJob(printer, readStream, "ipp-test-job", "alice", parms, 2);
                }
                Assert.Equal(DefaultValues.ErrorCodes.ok, result);

                Stopwatch waited = Stopwatch.StartNew();
                IPPClient.waitForJobCompletion(printer);
                waited.Stop();
                // The stopwatch bounds the wait to two minutes, so a wait that runs long fails the
                // test instead of passing late.
                Assert.True(waited.Elapsed < TimeSpan.FromMinutes(2), "waitForJobCompletion took " + waited.Elapsed);

                string[] stored = Directory.GetFiles(spool, "*", SearchOption.AllDirectories);
                // Exactly one file in any spool subfolder, named after the job and equal to the
                // document, shows the job arrived whole and once.
                Assert.Single(stored);
                Assert.Contains("ipp-test-job", Path.GetFileName(stored[0]));
                Assert.Equal(document, File.ReadAllBytes(stored[0]));

                // The printer reports the job completed, with the job template attributes sent.
                string check = Path.Combine(root, "job.test");
                // ipptool replaces $uri with the URI it is given. job-id 1 asks for the first job
                // this printer created, and job-state 9 means completed.
                File.WriteAllText(check,
                    "{\n OPERATION Get-Job-Attributes\n GROUP operation-attributes-tag\n" +
                    " ATTR charset attributes-charset utf-8\n ATTR naturalLanguage attributes-natural-language en\n" +
                    " ATTR uri printer-uri $uri\n ATTR integer job-id 1\n STATUS successful-ok\n" +
                    " EXPECT job-state OF-TYPE enum WITH-VALUE 9\n EXPECT job-originating-user-name WITH-VALUE alice\n" +
                    " EXPECT copies OF-TYPE integer WITH-VALUE 2\n EXPECT sides WITH-VALUE one-sided\n" +
                    " EXPECT print-color-mode WITH-VALUE monochrome\n EXPECT orientation-requested OF-TYPE enum WITH-VALUE 3\n" +
                    " EXPECT media WITH-VALUE iso_a4_210x297mm\n}\n");
                runIpptool("ipp://127.0.0.1:" + port + "/ipp/print", check);
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs the ipptool test file against uri; every test in it must pass.
        /// </summary>
        internal static string runIpptool(string uri, string testFile)
        {
            ProcessStartInfo start = new ProcessStartInfo("ipptool") { UseShellExecute = false, RedirectStandardOutput = true };
            // -t asks ipptool for a test report and -v for verbose output listing received values.
            // ArgumentList passes each argument unquoted.
            foreach (string arg in new[] { "-tv", uri, testFile })
            {
                start.ArgumentList.Add(arg);
            }
            using (Process ipptool = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so ipptool cannot block
                // on a full pipe while the test waits for it.
                string output = ipptool.StandardOutput.ReadToEnd();
                ipptool.WaitForExit();
                // ipptool exits with 0 only when every test in the file passed; the output becomes
                // the failure message.
                Assert.True(ipptool.ExitCode == 0, output);
                return output;
            }
        }
    }
}

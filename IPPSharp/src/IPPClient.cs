/*
 * Speaks IPP to network printers over HTTP. Each operation builds an operation attribute group,
 * plus a job template group for Print-Job, and encodes it with IPPEncoding.WriteMessage under a
 * fresh request-id. post then sends it and turns transport failures and HTTP answers into error
 * codes, or reads the IPP status-code and reply groups. getPrinterAttributes tries a fixed list of
 * scheme, port and resource candidates and keeps the first printer attributes group it receives.
 * sendIPPPrintJob records an accepted job-id per printer signId in sentJobs, and
 * waitForJobCompletion removes that entry before polling Get-Job-Attributes, so a recorded job is
 * followed at most once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using JobInformation;
using NetworkUtils;
using PixDefault;
using PixHttpClientLib;
using PrinterInformation;
using SimpleLog;

namespace IPPSharp
{
    /// <summary>
    /// IPP client towards network printers (RFC 8011 over HTTP/HTTPS, RFC 8010): Print-Job for the
    /// spooler, Get-Job-Attributes to follow that job, Get-Printer-Attributes for device discovery.
    /// </summary>
    public static class IPPClient
    {
        /// <summary>
        /// Name under which the static constructor registers its handler settings; post creates
        /// every client with this same name so each request gets them.
        /// </summary>
        private const string httpClientName = "IPPClient";
        /// <summary>
        /// Path used for Print-Job whenever the stored printer attributes yield no
        /// printer-uri-supported path.
        /// </summary>
        private const string defaultResource = "/ipp/print";
        /// <summary>
        /// Used when the printer's printPort is not above zero, and as the port of the second and
        /// third discovery candidates.
        /// </summary>
        private const int ippDefaultPort = 631;
        // Where discovery looks for the IPP endpoint, in order: IPPS on 443 (the port callers
        // assume), then IPPS and IPP on 631, each with the resource PWG 5100.14 asks printers to
        // offer first.
        private static readonly string[] discoverySchemes = { "https", "https", "http" };
        /// <summary>
        /// discoveryPorts[i] pairs with discoverySchemes[i]: the loop runs over
        /// discoveryPorts.Length and indexes both arrays, so they must keep the same length. For
        /// example, i = 1 gives https on 631.
        /// </summary>
        private static readonly int[] discoveryPorts = { 443, ippDefaultPort, ippDefaultPort };
        /// <summary>
        /// Each scheme and port pair is tried with these three paths in order, so discovery sends
        /// at most nine requests per host.
        /// </summary>
        private static readonly string[] discoveryResources = { "/ipp/print", "/ipp", "/printer" };
        /// <summary>
        /// Kept short because discovery may send several requests to a host that does not speak IPP
        /// at all.
        /// </summary>
        private static readonly TimeSpan discoveryTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Print-Job uploads the whole document in a single request, so this limit covers the full
        /// transfer.
        /// </summary>
        private static readonly TimeSpan printTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Limit for one Get-Job-Attributes poll.
        /// </summary>
        private static readonly TimeSpan statusTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Total time waitForJobCompletion keeps polling one job.
        /// </summary>
        private static readonly TimeSpan jobWaitLimit = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Milliseconds between polls; ten minutes at 2 s gives roughly 300 polls at most.
        /// </summary>
        private const int jobPollInterval = 2000;
        /// <summary>
        /// IPP status-codes below 0x0100 are the successful-ok range. The -1 default of
        /// ippReply.status is also below this limit, which is why every caller checks result before
        /// status.
        /// </summary>
        private const int statusSuccessLimit = 0x0100;

        /// <summary>
        /// Source of request-ids. encodeRequest increments it atomically, so the first request
        /// carries 1 and concurrent senders never share an id.
        /// </summary>
        private static int lastRequestId = 0;

        // The last job sent to each printer (by signId), followed by waitForJobCompletion.
        private static readonly Dictionary<string, sentJob> sentJobs = new Dictionary<string, sentJob>();

        /// <summary>
        /// Everything waitForJobCompletion needs to reach the job again: the same HTTP endpoint and
        /// printer-uri as the Print-Job, the requesting user, and the job-id the printer assigned.
        /// </summary>
        private class sentJob
        {
            public Uri httpUri;
            public string printerUri;
            public string userName;
            public int jobId;
        }

        /// <summary>
        /// Outcome of post. status and groups are meaningful only when result is ok; after a
        /// failure they may hold defaults or a partly read reply.
        /// </summary>
        private class ippReply
        {
            public DefaultValues.ErrorCodes result = DefaultValues.ErrorCodes.FAILED;
            public int status = -1;
            public List<IPPGroup> groups = new List<IPPGroup>();
        }

        /// <summary>
        /// Runs once, before the class is first used, so every PixHttpClient.Create(httpClientName)
        /// call in post gets these handler settings.
        /// </summary>
        static IPPClient()
        {
            PixHttpClient.RegisterHttpHandlerConfigurator(httpClientName, (h) =>
            {
                // Printers sit on the local network and mostly use self-signed certificates.
                h.UseProxy = false;
                // A printer that offers only TLS versions outside this set fails the handshake,
                // which post reports as ConnectionFailed.
                h.SslOptions.EnabledSslProtocols = DefaultValues.EnabledSslProtocols;
                // Returning true accepts the certificate whatever errors the chain or name check
                // reported.
                h.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            });
        }

        /// <summary>
        /// Looks for the printer's IPP endpoint and returns its printer attributes, encoded as
        /// PrinterInfo.ippPrinterAttributes stores them (IPPPrinter.encodeIPPAttributes of the
        /// printer attributes group), or null when no endpoint answers. On success ippSupport
        /// becomes IS and ippPort the port that answered; otherwise both keep their values.
        /// </summary>
        public static string getPrinterAttributes(string vendor, IPAddress ip, ref ippSupported ippSupport, ref int ippPort)
        {
            // Each index is one scheme and port pair. The first pair whose reply carries a printer
            // attributes group ends the search, so 443 wins over 631 when both answer.
            for (int i = 0; i < discoveryPorts.Length; i++)
            {
                string scheme = discoverySchemes[i];
                int port = discoveryPorts[i];
                foreach (string resource in discoveryResources)
                {
                    // The same address in two forms: printer-uri in the request body uses the ipp
                    // or ipps scheme, while the HTTP request itself goes to http or https.
                    string printerUri = new UriBuilder(scheme == "https" ? "ipps" : "ipp", ip.ToString(), port, resource).Uri.ToString();
                    Uri httpUri = new UriBuilder(scheme, ip.ToString(), port, resource).Uri;

                    List<IPPGroup> groups = new List<IPPGroup>()
                    {
                        new IPPGroup(IPPGroupType.OperationAttributes, operationAttributes(printerUri, null))
                    };
                    // Asks for every printer attribute, not a subset.
                    groups[0].AddAttribute(new IPPAttribute(IPPAttributeType.Keyword, "requested-attributes", "all"));

                    ippReply reply = post(httpUri, requestContent(IPPOperation.GetPrinterAttributes, groups), discoveryTimeout);
                    // Only a parsed IPP body with a successful-ok status counts as an answer.
                    if (reply.result == DefaultValues.ErrorCodes.ok && reply.status < statusSuccessLimit)
                    {
                        // Only the printer attributes group is kept; operation attributes such as
                        // charset and status-message are dropped.
                        IPPGroup printerGroup = reply.groups.Find(g => g.Type == IPPGroupType.PrinterAttributes);
                        if (printerGroup != null)
                        {
                            using (MemoryStream m = new MemoryStream())
                            {
                                // Rebuilds the group as its tag byte followed by each attribute's
                                // encoding, with no end tag. printerResource later reads this back
                                // through IPPExtractAttributes.
                                m.WriteByte((byte)IPPGroupType.PrinterAttributes);
                                foreach (IPPAttribute attr in printerGroup.Attributes)
                                {
                                    byte[] b = attr.ToBytes();
                                    m.Write(b, 0, b.Length);
                                }
                                Log.Info("IPPClient: {0} printer {1} answers IPP on {2}, {3} attributes", vendor, ip, httpUri, printerGroup.Attributes.Count);
                                // The ref parameters change only here, on success; a failed
                                // discovery leaves the caller's previous values in place.
                                ippSupport = ippSupported.IS;
                                ippPort = port;
                                return IPPPrinter.encodeIPPAttributes(m.ToArray());
                            }
                        }
                    }
                    // Logged both for non-IPP answers and for IPP replies that carry no printer
                    // attributes group.
                    Log.Debug("IPPClient: no IPP printer at {0}, result: {1}, status: 0x{2:X4}", httpUri, reply.result, reply.status);
                    // A 404, a non-IPP answer or a refused status on /ipp/print still goes on to
                    // /ipp and /printer on the same port. A refused connection or a timeout moves
                    // straight to the next scheme and port pair.
                    if (reply.result == DefaultValues.ErrorCodes.ConnectionFailed || reply.result == DefaultValues.ErrorCodes.ERROR_TIMEOUT)
                    {
                        // Nothing answers on this port: the other resources need not be tried.
                        break;
                    }
                }
            }
            // Reached only after every candidate failed; null is the sole failure signal, and
            // ippSupport and ippPort stay unchanged.
            Log.Info("IPPClient: {0} printer {1} does not answer IPP", vendor, ip);
            return null;
        }

        /// <summary>
        /// Sends file as a Print-Job to the printer's IPP URI: ipp:// (HTTP) or ipps:// (HTTPS) by
        /// port.protocol, at ipAddress and port.printPort, on the resource the printer lists in
        /// printer-uri-supported (from ippPrinterAttributes), else /ipp/print. The job template
        /// attributes come from parms and copies. Returns ok on success, missingResource when the
        /// printer has no IPP endpoint there, and an error code otherwise.
        /// </summary>
        public static DefaultValues.ErrorCodes sendIPPPrintJob(PrinterInfo printer, FileStream file, string jobName, string userName, printJobParameters parms, int copies)
        {
            string printerUri;
            // Returns the HTTP address and sets printerUri to the matching ipp or ipps form for
            // the request body.
            Uri httpUri = printerUris(printer, out printerUri);

            // requesting-user-name and job-name are added only when non-empty.
            List<IPPAttribute> operation = operationAttributes(printerUri, userName);
            if (!string.IsNullOrEmpty(jobName))
            {
                operation.Add(new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "job-name", jobName));
            }
            // Operation attributes come first in an IPP request, with the job template group after
            // them.
            List<IPPGroup> groups = new List<IPPGroup>()
            {
                new IPPGroup(IPPGroupType.OperationAttributes, operation),
                new IPPGroup(IPPGroupType.JobAttributes, jobTemplateAttributes(parms, copies))
            };

            // The byte count is what will actually be sent, because ippJobContent copies from the
            // current position. For example, a 10,000-byte file at position 512 sends 9,488 bytes.
            Log.Info("IPPClient: Print-Job to {0}, job: {1}, user: {2}, copies: {3}, {4} bytes", printerUri, jobName, userName, copies, file.Length - file.Position);
            // The document is streamed from file rather than copied into memory. file must stay
            // open and seekable until post returns, since ippJobContent seeks it back to its
            // starting position before writing.
            ippReply reply = post(httpUri, new ippJobContent(encodeRequest(IPPOperation.PrintJob, groups), file), printTimeout);
            if (reply.result != DefaultValues.ErrorCodes.ok)
            {
                Log.Error("IPPClient: Print-Job to {0} failed: {1}", printerUri, reply.result);
                return reply.result;
            }
            // The transport succeeded but the printer refused the job with an IPP error status.
            if (reply.status >= statusSuccessLimit)
            {
                Log.Error("IPPClient: Print-Job to {0} refused, status: 0x{1:X4} ({2}), {3}", printerUri, reply.status, (IPPStatus)reply.status, statusMessage(reply));
                // These two statuses are reported as missingResource, the same code post gives for
                // HTTP 404 or a non-IPP answer; every other refusal becomes FAILED.
                if (reply.status == (int)IPPStatus.ClientErrorNotFound || reply.status == (int)IPPStatus.ServerErrorOperationNotSupported)
                {
                    return DefaultValues.ErrorCodes.missingResource;
                }
                return DefaultValues.ErrorCodes.FAILED;
            }

            // A reply without job-id is still accepted, but then nothing is recorded and
            // waitForJobCompletion returns at once.
            IPPAttribute jobId = reply.groups.Find(g => g.Type == IPPGroupType.JobAttributes)?.Attributes.Find(a => a.Name == "job-id");
            // The type check guards the (int) cast of DecodeValue's result.
            if (jobId != null && jobId.Type == IPPAttributeType.Integer)
            {
                sentJob job = new sentJob() { httpUri = httpUri, printerUri = printerUri, userName = userName, jobId = (int)jobId.DecodeValue() };
                // sentJobs is shared across threads and every access locks on it. A newer job to
                // the same signId replaces the older entry, so only the last job is followed.
                lock (sentJobs)
                {
                    sentJobs[printer.signId] = job;
                }
                Log.Info("IPPClient: Print-Job to {0} accepted, job-id: {1}, status: 0x{2:X4}", printerUri, job.jobId, reply.status);
            }
            else
            {
                Log.Info("IPPClient: Print-Job to {0} accepted without job-id, status: 0x{1:X4}", printerUri, reply.status);
            }
            return DefaultValues.ErrorCodes.ok;
        }

        /// <summary>
        /// Follows the job last sent to printer with Get-Job-Attributes until it is completed,
        /// canceled or aborted, the printer no longer reports it, or ten minutes have passed.
        /// </summary>
        public static void waitForJobCompletion(PrinterInfo printer)
        {
            sentJob job;
            lock (sentJobs)
            {
                // Removing the entry under the lock means a job is followed at most once. A second
                // call for the same printer, or a call with no recorded job, returns immediately.
                if (!sentJobs.Remove(printer.signId, out job))
                {
                    return;
                }
            }

            // The deadline is checked after each reply, so the wait can run past ten minutes by up
            // to one poll interval plus one request timeout.
            DateTime giveUp = DateTime.Now + jobWaitLimit;
            while (true)
            {
                // The request is rebuilt on every poll because each encoding takes a new
                // request-id.
                List<IPPAttribute> operation = operationAttributes(job.printerUri, job.userName);
                operation.Add(new IPPAttribute(IPPAttributeType.Integer, "job-id", job.jobId));
                // The unnamed nested attribute is passed as a second value of
                // requested-attributes, so only job-state and job-state-reasons are asked for.
                operation.Add(new IPPAttribute(IPPAttributeType.Keyword, "requested-attributes", "job-state",
                    new IPPAttribute(IPPAttributeType.Keyword, null, "job-state-reasons")));
                List<IPPGroup> groups = new List<IPPGroup>() { new IPPGroup(IPPGroupType.OperationAttributes, operation) };

                // Any transport failure or error status below ends the wait; a single failed poll
                // is not retried.
                ippReply reply = post(job.httpUri, requestContent(IPPOperation.JobAttributes, groups), statusTimeout);
                if (reply.result != DefaultValues.ErrorCodes.ok || reply.status >= statusSuccessLimit)
                {
                    Log.Info("IPPClient: job {0} on {1} no longer reported, result: {2}, status: 0x{3:X4}", job.jobId, job.printerUri, reply.result, reply.status);
                    return;
                }

                IPPAttribute state = reply.groups.Find(g => g.Type == IPPGroupType.JobAttributes)?.Attributes.Find(a => a.Name == "job-state");
                // job-state is an enum, read as a big-endian 32-bit integer from the raw value. A
                // missing or differently typed attribute gives 0, which lies below every state
                // tested here, so polling continues.
                int jobState = (state != null && state.Type == IPPAttributeType.Enum) ? BinaryPrimitives.ReadInt32BigEndian(state.Value) : 0;
                // In RFC 8011's numbering, canceled is 7, aborted 8 and completed 9. So processing
                // (5) keeps polling while completed (9) ends it.
                if (jobState >= (int)IPPJobState.Canceled)
                {
                    Log.Info("IPPClient: job {0} on {1} ended, job-state: {2}", job.jobId, job.printerUri, (IPPJobState)jobState);
                    return;
                }
                if (DateTime.Now >= giveUp)
                {
                    Log.Info("IPPClient: stopped waiting for job {0} on {1}, job-state: {2}", job.jobId, job.printerUri, jobState);
                    return;
                }
                // Blocks the calling thread between polls.
                Thread.Sleep(jobPollInterval);
            }
        }

        private static Uri printerUris(PrinterInfo printer, out string printerUri)
        {
            bool secure = printer.port.protocol == printProtocol.IPPEncrypted;
            int port = printer.port.printPort > 0 ? printer.port.printPort : ippDefaultPort;
            string resource = printerResource(printer, secure);
            printerUri = new UriBuilder(secure ? "ipps" : "ipp", printer.ipAddress, port, resource).Uri.ToString();
            return new UriBuilder(secure ? "https" : "http", printer.ipAddress, port, resource).Uri;
        }

        /// <summary>
        /// The path of the printer-uri-supported value with the scheme in use (else the first
        /// value) from the printer's stored attributes; /ipp/print without them.
        /// </summary>
        private static string printerResource(PrinterInfo printer, bool secure)
        {
            // Nothing was stored, for example when discovery never found IPP, so the default path
            // is used directly.
            if (string.IsNullOrEmpty(printer.ippPrinterAttributes))
            {
                return defaultResource;
            }
            try
            {
                // Decoding or parsing errors land in the catch below and fall back to the default
                // path.
                using (MemoryStream m = new MemoryStream(IPPPrinter.decodeIPPAttributes(printer.ippPrinterAttributes)))
                {
                    IPPAttribute supported = new IPPExtractAttributes(m).getExtractedAttr().Find(a => a.Name == "printer-uri-supported");
                    if (supported != null)
                    {
                        List<IPPAttribute> uris = supported.values();
                        IPPAttribute match = uris.Find(u => ((string)u.DecodeValue(u.Type, u.Value)).StartsWith(secure ? "ipps:" : "ipp:", StringComparison.OrdinalIgnoreCase)) ?? uris[0];
                        // Only the path is used; the host and port come from the stored printer,
                        // not from the advertised URI.
                        return new Uri((string)match.DecodeValue(match.Type, match.Value)).AbsolutePath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unreadable attributes are logged and printing continues on the default path.
                Log.Error("IPPClient: stored IPP attributes of printer {0} unreadable: {1}", printer.signId, ex.Message);
            }
            return defaultResource;
        }

        private static List<IPPAttribute> operationAttributes(string printerUri, string userName)
        {
            // attributes-charset, then attributes-natural-language, then the target: the order IPP
            // requires at the start of every request's operation group.
            List<IPPAttribute> attributes = new List<IPPAttribute>()
            {
                new IPPAttribute(IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                new IPPAttribute(IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us"),
                new IPPAttribute(IPPAttributeType.URI, "printer-uri", printerUri)
            };
            if (!string.IsNullOrEmpty(userName))
            {
                attributes.Add(new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "requesting-user-name", userName));
            }
            return attributes;
        }

        /// <summary>
        /// copies, sides, print-color-mode, orientation-requested and media; a setting that parms
        /// leaves open (null, AUTO, UNKNOWN) is left to the printer's default.
        /// </summary>
        private static List<IPPAttribute> jobTemplateAttributes(printJobParameters parms, int copies)
        {
            // copies is always sent, even when it is 1.
            List<IPPAttribute> attributes = new List<IPPAttribute>()
            {
                new IPPAttribute(IPPAttributeType.Integer, "copies", copies)
            };
            // Without parms only copies is sent, and every other setting is left to the printer.
            if (parms == null)
            {
                return attributes;
            }
            if (parms.duplex != null)
            {
                string sides = parms.duplex == printDuplex.LONG_EDGE ? "two-sided-long-edge" : parms.duplex == printDuplex.SHORT_EDGE ? "two-sided-short-edge" : "one-sided";
                attributes.Add(new IPPAttribute(IPPAttributeType.Keyword, "sides", sides));
            }
            if (parms.color != null)
            {
                // parms.color is a nullable bool: true gives color and false gives monochrome.
                attributes.Add(new IPPAttribute(IPPAttributeType.Keyword, "print-color-mode", parms.color == true ? "color" : "monochrome"));
            }
            if (parms.orientation == printOrientation.PORTRAIT)
            {
                // orientation-requested is an enum where 3 means portrait and 4 landscape; any
                // other orientation sends nothing.
                attributes.Add(new IPPAttribute(IPPAttributeType.Enum, "orientation-requested", 3));
            }
            else if (parms.orientation == printOrientation.LANDSCAPE)
            {
                attributes.Add(new IPPAttribute(IPPAttributeType.Enum, "orientation-requested", 4));
            }
            // A null size or a size without a PWG name yields null, and then no media attribute is
            // sent.
            string media = mediaName(parms.paperSize);
            if (media != null)
            {
                attributes.Add(new IPPAttribute(IPPAttributeType.Keyword, "media", media));
            }
            return attributes;
        }

        /// <summary>
        /// PWG 5101.1 media size names.
        /// </summary>
        private static string mediaName(PaperSize? size)
        {
            // Pairs of PaperSize members map to one shared name. A null size matches no case and
            // falls to default.
            switch (size)
            {
                case PaperSize.A0:
                case PaperSize.ISOA0:
                    return "iso_a0_841x1189mm";
                case PaperSize.A1:
                case PaperSize.ISOA1:
                    return "iso_a1_594x841mm";
                case PaperSize.A2:
                case PaperSize.ISOA2:
                    return "iso_a2_420x594mm";
                case PaperSize.A3:
                case PaperSize.ISOA3:
                    return "iso_a3_297x420mm";
                case PaperSize.A4:
                case PaperSize.ISOA4:
                    return "iso_a4_210x297mm";
                case PaperSize.A5:
                case PaperSize.ISOA5:
                    return "iso_a5_148x210mm";
                case PaperSize.A6:
                case PaperSize.ISOA6:
                    return "iso_a6_105x148mm";
                case PaperSize.B4:
                case PaperSize.ISOB4:
                    return "iso_b4_250x353mm";
                case PaperSize.B5:
                case PaperSize.ISOB5:
                    return "iso_b5_176x250mm";
                case PaperSize.JISB4:
                    return "jis_b4_257x364mm";
                case PaperSize.JISB5:
                    return "jis_b5_182x257mm";
                case PaperSize.LETTER:
                    return "na_letter_8.5x11in";
                case PaperSize.LEGAL:
                    return "na_legal_8.5x14in";
                case PaperSize.EXECUTIVE:
                case PaperSize.EXEC:
                    return "na_executive_7.25x10.5in";
                // PWG names the 5.5x8.5in size invoice and the 11x17in size ledger, so STATEMENT
                // and TABLOID map to those names.
                case PaperSize.STATEMENT:
                    return "na_invoice_5.5x8.5in";
                case PaperSize.TABLOID:
                    return "na_ledger_11x17in";
                case PaperSize.COM10:
                    return "na_number-10_4.125x9.5in";
                case PaperSize.MONARCH:
                    return "na_monarch_3.875x7.5in";
                case PaperSize.DL:
                    return "iso_dl_110x220mm";
                case PaperSize.ANSIC:
                    return "na_c_17x22in";
                case PaperSize.ANSID:
                    return "na_d_22x34in";
                case PaperSize.ANSIE:
                    return "na_e_34x44in";
                case PaperSize.ARCHC:
                    return "na_arch-c_18x24in";
                case PaperSize.ARCHD:
                    return "na_arch-d_24x36in";
                case PaperSize.ARCHE:
                    return "na_arch-e_36x48in";
                default:
                    return null;
            }
        }

        private static byte[] encodeRequest(IPPOperation operation, List<IPPGroup> groups)
        {
            // Every request is IPP version 1.1, and Interlocked.Increment keeps request-ids
            // distinct across threads.
            return IPPEncoding.WriteMessage(new Version(1, 1), (int)operation, Interlocked.Increment(ref lastRequestId), groups);
        }

        private static HttpContent requestContent(IPPOperation operation, List<IPPGroup> groups)
        {
            // Builds the whole request in memory, used for the small requests that carry no
            // document; Print-Job uses ippJobContent instead.
            ByteArrayContent content = new ByteArrayContent(encodeRequest(operation, groups));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            return content;
        }

        /// <summary>
        /// POSTs an IPP request. result is ok when an IPP response came back (status then holds its
        /// status-code), missingResource for HTTP 404 or an answer that is not application/ipp,
        /// ConnectionFailed when no (TLS) connection to the printer comes up, ERROR_TIMEOUT, or FAILED.
        /// </summary>
        private static ippReply post(Uri httpUri, HttpContent content, TimeSpan timeout)
        {
            ippReply reply = new ippReply();
            try
            {
                using (PixHttpClient client = PixHttpClient.Create(httpClientName))
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, httpUri))
                {
                    // Set per request because each caller passes its own limit.
                    client.Timeout = timeout;
                    // The message disposes its content along with itself; ippJobContent holds the
                    // document stream but does not close it.
                    message.Content = content;
                    using (HttpResponseMessage response = client.Send(message))
                    {
                        // Checked in this order: 404 first, then any other HTTP error, which keeps
                        // the FAILED default after logging, then the content type.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            reply.result = DefaultValues.ErrorCodes.missingResource;
                        }
                        else if (!response.IsSuccessStatusCode)
                        {
                            Log.Error("IPPClient: {0} answered HTTP {1}", httpUri, (int)response.StatusCode);
                        }
                        else if (response.Content.Headers.ContentType?.MediaType != "application/ipp")
                        {
                            reply.result = DefaultValues.ErrorCodes.missingResource;
                        }
                        else
                        {
                            using (Stream body = response.Content.ReadAsStream())
                            {
                                // The IPP response header is 8 bytes: version (2), status-code (2)
                                // and request-id (4). The status-code is read big-endian from
                                // offset 2.
                                byte[] header = IPPEncoding.ReadExactly(body, 8);
                                reply.status = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                                // An exception while reading the groups leaves result at FAILED
                                // through the general catch, even though status is already set.
                                IPPEncoding.ReadGroups(body, reply.groups);
                                reply.result = DefaultValues.ErrorCodes.ok;
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError || ex.HttpRequestError == HttpRequestError.NameResolutionError || ex.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                // Refused connections, unresolvable names and TLS handshake failures are all
                // grouped as ConnectionFailed, which discovery takes to mean the port is unused.
                Log.Debug("IPPClient: {0} not reachable: {1}", httpUri, ex.Message);
                reply.result = DefaultValues.ErrorCodes.ConnectionFailed;
            }
            catch (OperationCanceledException)
            {
                // HttpClient reports its own timeout as a cancellation, because
                // TaskCanceledException derives from OperationCanceledException.
                Log.Debug("IPPClient: {0} timed out", httpUri);
                reply.result = DefaultValues.ErrorCodes.ERROR_TIMEOUT;
            }
            catch (Exception ex)
            {
                // Every other failure, including a malformed reply, ends as FAILED.
                Log.Error("IPPClient: request to {0} failed: {1}", httpUri, ex.Message);
                reply.result = DefaultValues.ErrorCodes.FAILED;
            }
            return reply;
        }

        private static string statusMessage(ippReply reply)
        {
            // Used only for logging; yields an empty string when the reply has no status-message.
            IPPAttribute message = reply.groups.Find(g => g.Type == IPPGroupType.OperationAttributes)?.Attributes.Find(a => a.Name == "status-message");
            return message == null ? string.Empty : Convert.ToString(message.DecodeValue());
        }

        /// <summary>
        /// The Print-Job body: the encoded request, then the document from its current position,
        /// with a Content-Length.
        /// </summary>
        private class ippJobContent : HttpContent
        {
            private readonly byte[] header;
            private readonly Stream document;
            private readonly long start;

            /// <summary>
            /// start is taken at construction, so the body begins where the stream stood when the
            /// content was created.
            /// </summary>
            public ippJobContent(byte[] header, Stream document)
            {
                this.header = header;
                this.document = document;
                start = document.Position;
                Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            }

            /// <summary>
            /// Seeking back to start on every serialization means writing the content twice yields
            /// identical bytes.
            /// </summary>
            protected override void SerializeToStream(Stream stream, TransportContext context, CancellationToken cancellationToken)
            {
                document.Position = start;
                stream.Write(header, 0, header.Length);
                document.CopyTo(stream);
            }

            /// <summary>
            /// Asynchronous counterpart, writing the same bytes in the same order.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                document.Position = start;
                await stream.WriteAsync(header, 0, header.Length);
                await document.CopyToAsync(stream);
            }

            /// <summary>
            /// For example, a 300-byte header and a 10,000-byte file opened at 512 give 300 +
            /// 10,000 - 512 = 9,788. Returning true lets HttpClient send a Content-Length instead
            /// of using chunked encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = header.Length + document.Length - start;
                return true;
            }
        }
    }
}

/*
 * Keeps one in-memory IPP queue object per printer in a static registry keyed by the printer's
 * resource ID, and holds each queue's attributes and incoming job list. getOrCreateIPPPrinter is
 * the entry point. Under the registry lock it returns the existing queue, refreshing its printer
 * attributes when the stored hash differs, or it builds a new queue from the configured defaults
 * and registers it. Printer attributes travel as Base64 text of raw-deflated IPP bytes:
 * decodeIPPAttributes turns them back into bytes for the extractor, and encodeIPPAttributes
 * produces that form. State setters and job changes write through internalSet, so the attribute
 * list stays in step with the fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PixDefault;
using PrinterInformation;
using SimpleLog;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Buffers.Text;
using System.IO.Compression;

namespace IPPSharp
{
    /// <summary>
    /// setPrinterState writes these values as integers: Idle is 3, Processing is 4, and Invalid and
    /// Stopped are both 5.
    /// </summary>
    public enum IPPPrinterState
    {
        Idle = 3,
        Processing,
        Invalid,
        Stopped = Invalid
    }

    /// <summary>
    /// One job held in a printer's incoming list; prt points back to the owning printer and is set
    /// by addJob, not by either constructor.
    /// </summary>
    public class IPPJob
    {
        public int jobId;
        public IPPJobState state;
        public string? jobUri;
        public string? jobName;
        public string? userName;
        public string stateReason;
        public string stateMessage;
        public int copies;
        public IPPPrinter? prt;

        /// <summary>
        /// Defaults are id -1, one copy, Pending state and empty strings; stateReason and
        /// stateMessage are left null.
        /// </summary>
        public IPPJob()
        {
            this.jobId = -1;
            this.copies = 1;
            this.state = IPPJobState.Pending;
            this.jobUri = String.Empty;
            this.jobName = String.Empty;
            this.userName = String.Empty;
            this.prt = null;
        }
        public IPPJob(int _id, IPPJobState _state, string _uri, string _jobName, string _userName, int _copies)
        {
            this.jobId = _id;
            this.copies = _copies;
            this.state = _state;
            this.jobUri = _uri;
            this.jobName = _jobName;
            this.userName = _userName;
            this.prt = null;
        }

    }

    public class IPPPrinter
    {
        /// <summary>
        /// Registry of every queue created through getOrCreateIPPPrinter, keyed by
        /// DefaultValues.getResourceID(prt.ID); the methods here lock on the dictionary itself
        /// before reading or writing it.
        /// </summary>
        public static Dictionary<string, IPPPrinter> IPPPrts = new Dictionary<string, IPPPrinter>();

        /// <summary>
        /// Set once from local time when the queue object is built.
        /// </summary>
        public readonly DateTime createTime = System.DateTime.Now;
        // each job has jobUri parameter. it is just URI for each created job printByReference
        // hostname:port/prefix/jobURItemplate.Replace("{0}", jobid) => applied to uri/JobUri propperty
        public List<IPPJob> incomingJobs;
        public List<IPPJob> outgoingJobs;
        public string incomingPrinterjobURItemplate;
        public string incomingPrinterUri;
        public List<string> outgoingPrinterUris;
        public List<IPPAttribute>? printerAttributes;   // ipp attributes received from the printer
        public List<IPPAttribute>? defaultQueueAttributes;   // hardcoded ippPrinterAttributes properties for Barcode
        public IPPPrinterState printerState = IPPPrinterState.Idle;
        public string printerStateReason = @"none";
        public bool printerAcceptJob = true;
        public PrinterInformation.ippSupported ippSupport;
        /// <summary>
        /// Hash of the attribute text last decoded into printerAttributes; getOrCreateIPPPrinter
        /// decodes again only when PrinterInfo carries a different hash.
        /// </summary>
        public string ippHash;

        public IPPPrinter(PrinterInfo prt, string _printerUri)
        {
            // IPPConfig builds the default queue attributes from the printer info and URI.
            // printerAttributes starts empty, so internalSet writes to these defaults until
            // printer attributes arrive.
            IPPConfig ipp = new(prt, _printerUri);
            defaultQueueAttributes = ipp.values;
            this.printerAttributes = new List<IPPAttribute>() { };

            this.ippSupport = prt.ippSupport;
            this.ippHash = String.Empty;

            this.incomingPrinterUri = _printerUri;
            // For example, a URI ending in /ipp/print gives the template ".../ipp/print/{0}", and
            // the job id replaces {0}.
            this.incomingPrinterjobURItemplate = _printerUri + "/{0}";

            this.incomingJobs = new List<IPPJob>();
            this.outgoingPrinterUris = new List<string>();
            this.outgoingJobs = new List<IPPJob>();
        }

        /// <summary>
        /// Dictionary.Add throws if the key is already present. getOrCreateIPPPrinter only calls
        /// this after ContainsKey failed under the same lock, and the nested lock is allowed
        /// because Monitor locks are re-entrant.
        /// </summary>
        public static void addIPPPrinter(PrinterInfo prt, IPPPrinter ippPrt)
        {
            lock (IPPPrinter.IPPPrts)
            {
                IPPPrinter.IPPPrts.Add(DefaultValues.getResourceID(prt.ID), ippPrt);
            }
        }

        /// <summary>
        /// Works on the registry entry found by the printer's key rather than on this instance, and
        /// does nothing if that printer is not registered. Each incoming attribute is handled by
        /// name: printer-uri-supported becomes the outgoing URI list, printer-name is ignored, and
        /// any other name replaces a same-named entry or is appended.
        /// </summary>
        public void updateIPPAttributes(PrinterInfo prt, List<IPPAttribute> attributes)
        {
            var key = DefaultValues.getResourceID(prt.ID);
            lock (IPPPrinter.IPPPrts)
            {
                if (IPPPrinter.IPPPrts.ContainsKey(key))
                {
                    lock (IPPPrinter.IPPPrts[key].printerAttributes)
                    {
                        foreach (var attr in attributes)
                        {
                            string temp = attr.Name!;

                            switch (temp)
                            {
                                case "printer-uri-supported":
                                    // The first value comes from the attribute itself and further
                                    // values from subAttr, each decoded to text; the new list
                                    // replaces outgoingPrinterUris entirely.
                                    List<string> s = new List<string>();
                                    s.Add(attr.DecodeValue(attr.Type, attr.Value).ToString());
                                    foreach (var subAttr in attr.subAttr)
                                    {
                                        s.Add(subAttr.DecodeValue(subAttr.Type, subAttr.Value).ToString());
                                    }
                                    IPPPrinter.IPPPrts[key].outgoingPrinterUris = s;
                                    break;
                                case "printer-name":
                                    break;
                                default:
                                    // Remove then Add keeps one entry for this name, but moves the
                                    // updated attribute to the end of the list.
                                    var found = IPPPrinter.IPPPrts[key].printerAttributes.Find(a => a.Name.Equals(attr.Name));
                                    if (found != null)
                                    {
                                        IPPPrinter.IPPPrts[key].printerAttributes.Remove(found);
                                    }
                                    IPPPrinter.IPPPrts[key].printerAttributes.Add(attr);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the Base64 deflate text from PrinterInfo back to attribute bytes and rebuilds
        /// printerAttributes from them, then records the hash so the same text is not decoded
        /// again.
        /// </summary>
        private static void setIPPAttributes(PrinterInfo prt, IPPPrinter ippPrt)
        {
            lock (ippPrt.printerAttributes)
            {
                byte[] buf = IPPSharp.IPPPrinter.decodeIPPAttributes(prt.ippPrinterAttributes);
                // The extra EndOfAttributes tag after the decoded bytes marks where the attribute
                // group ends for the extractor.
                Array.Resize(ref buf, buf.Length + 1);
                buf[buf.Length - 1] = (byte)IPPGroupType.EndOfAttributes; // call close extract attr
                using (MemoryStream stream = new MemoryStream(buf))
                {
                    IPPExtractAttributes extr = new IPPExtractAttributes(stream);
                    ippPrt.printerAttributes = extr.getExtractedAttr();
                    ippPrt.ippHash = prt.ippHash;
                }
            }
        }

        public static IPPPrinter getOrCreateIPPPrinter(PrinterInfo prt)
        {
            return getOrCreateIPPPrinter(prt, null);
        }

        /// <summary>
        /// The whole lookup-or-create runs under the registry lock, so two callers for the same
        /// printer get one shared queue.
        /// </summary>
        public static IPPPrinter getOrCreateIPPPrinter(PrinterInfo prt, string? prtUri = null)
        {
            var key = DefaultValues.getResourceID(prt.ID);
            lock (IPPPrinter.IPPPrts)
            {
                if (IPPPrinter.IPPPrts.ContainsKey(key))
                {
                    IPPPrinter ippPrt = IPPPrinter.IPPPrts[key];
                    // Decode again only when attribute text exists and its hash differs from the
                    // one stored at the last decode.
                    if (!String.IsNullOrEmpty(prt.ippPrinterAttributes) && ippPrt.ippHash != prt.ippHash)
                    {
                        IPPPrinter.setIPPAttributes(prt, ippPrt);
                    }
                    // A supplied URI removes the first printer-uri-supported entry from the
                    // default attributes and appends the new one at the end.
                    if (prtUri != null)
                    {
                        var attr = ippPrt.defaultQueueAttributes.Find(a => a.Name.Equals("printer-uri-supported"));
                        if (attr != null)
                        {
                            ippPrt.defaultQueueAttributes.Remove(attr);
                        }
                        ippPrt.defaultQueueAttributes.Add(new IPPAttribute(IPPAttributeType.URI, "printer-uri-supported", prtUri));

                    }
                    return ippPrt;
                }
                else
                {
                    // createIPPPrinter with hardcoded attributes in sourceBarcode
                    IPPPrinter ippPrt = new IPPPrinter(prt, prtUri);
                    // Without attribute text the new queue answers from defaultQueueAttributes,
                    // because printerAttributes stays empty.
                    if (!String.IsNullOrEmpty(prt.ippPrinterAttributes))
                    {
                        IPPPrinter.setIPPAttributes(prt, ippPrt);
                    }
                    IPPPrinter.addIPPPrinter(prt, ippPrt);
                    return ippPrt;
                }
            }
        }

        /// <summary>
        /// Compresses with raw deflate (no zlib header) and returns Base64. leaveOpen keeps the
        /// memory stream usable, and Close must run first so the final compressed block is flushed
        /// before ToArray reads the bytes.
        /// </summary>
        public static string encodeIPPAttributes(byte[] attr)
        {
            using (var inputStream = new MemoryStream())
            {
                using (var deflateStream = new DeflateStream(inputStream, CompressionLevel.Optimal, true))
                {
                    deflateStream.Write(attr, 0, attr.Length);
                    deflateStream.Close();
                    var result = inputStream.ToArray();
                    return Convert.ToBase64String(result, 0, result.Length);
                }
            }
        }

        /// <summary>
        /// Reverses encodeIPPAttributes: Base64 decode, then raw inflate. Malformed Base64 throws
        /// FormatException, and a corrupt stream throws from the deflate reader.
        /// </summary>
        public static byte[] decodeIPPAttributes(string data)
        {
            using (var inputStream = new MemoryStream(Convert.FromBase64String(data)))
            {
                using (var outputStream = new DeflateStream(inputStream, CompressionMode.Decompress))
                {
                    using (var result = new MemoryStream())
                    {
                        outputStream.CopyTo(result);
                        return result.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces any attribute with the same name so each key appears once in the list that
        /// Get-Printer-Attributes answers from: the printer's own, else the queue's defaults.
        /// </summary>
        private void internalSet(string key, IPPAttributeType type, object value)
        {
            // For example, once setIPPAttributes has filled printerAttributes, setPrinterState
            // edits that list; while it is empty, the change goes to defaultQueueAttributes
            // instead.
            List<IPPAttribute> attributes = printerAttributes.Count > 0 ? printerAttributes : defaultQueueAttributes;
            lock (attributes)
            {
                var item = attributes.Find(a => a.Name.Equals(key));
                if (item != null)
                {
                    attributes.Remove(item);
                }
                attributes.Add(new IPPAttribute(type, key, value));
            }
        }

        public void setPrinterState(IPPPrinterState pstate)
        {
            this.printerState = pstate;
            // The enum is stored as its integer, so Processing is written as 4.
            internalSet("printer-state", IPPAttributeType.Enum, (int)pstate);
        }

        public void setPrinterStateReason(string pstate)
        {
            this.printerStateReason = pstate;
            internalSet("printer-state-reasons", IPPAttributeType.Keyword, pstate);
        }

        public void setPrinterAcceptingJob(bool acceptJob)
        {
            this.printerAcceptJob = acceptJob;
            internalSet("printer-is-accepting-jobs", IPPAttributeType.Boolean, acceptJob);
        }

        /// <summary>
        /// Counts only incomingJobs; addJob and removeJob call it while holding the incomingJobs
        /// lock.
        /// </summary>
        public void updatePrinterJobCount()
        {
            internalSet("queued-job-count", IPPAttributeType.Integer, incomingJobs.Count());
        }

        /// <summary>
        /// Job ids are not checked for duplicates. If two jobs share an id, getJob, updateJob and
        /// removeJob act on the first one added.
        /// </summary>
        public void addJob(int id, string jobUri, string jobName, string userName, int copies, IPPJobState state)
        {
            lock (incomingJobs)
            {
                var job = new IPPJob(id, state, jobUri, jobName, userName, copies);
                job.prt = this;
                this.incomingJobs.Add(job);
                updatePrinterJobCount();
            }
        }

        /// <summary>
        /// An unknown id is ignored without any error.
        /// </summary>
        public void updateJob(int id, IPPJobState state)
        {
            lock (incomingJobs)
            {
                var item = incomingJobs.Find(j => j.jobId == id);
                if (item != null)
                {
                    item.state = state;
                }
            }
        }

        /// <summary>
        /// Returns null when no job has the id; the job returned is the shared object held in the
        /// list.
        /// </summary>
        public IPPJob? getJob(int id)
        {
            IPPJob? item = null;
            lock (incomingJobs)
            {
                item = incomingJobs.Find(j => j.jobId == id);
            }
            return item;
        }

        /// <summary>
        /// The queued-job-count attribute is refreshed only when a job was actually removed.
        /// </summary>
        public void removeJob(int id)
        {
            lock (incomingJobs)
            {
                var item = incomingJobs.Find(j => j.jobId == id);
                if (item != null)
                {
                    incomingJobs.Remove(item);
                    updatePrinterJobCount();
                }
            }
        }

        /// <summary>
        /// Returns a snapshot array so callers can iterate without holding the lock; its elements
        /// are the same job objects held in the list.
        /// </summary>
        public IPPJob[] getJobList()
        {
            lock (incomingJobs)
            {
                return incomingJobs.ToArray();
            }
        }
    }
}

/*
 * Profiles printer drivers into portable configuration blobs and applies such blobs back to
 * queues. On Windows, startPrinterProfile queues a background job that installs the driver on a
 * throwaway queue and port, and can replay an initial blob onto that queue. The job then blocks
 * until PrinterProfileDone signals the user's verdict, snapshots the queue's registry subtrees,
 * user forms, attributes and DEVMODE into a driverSetupWin, and packs it as JSON, zipped, then
 * base64 inside a JSON string. The result callback gets that string before the temp queue is torn
 * down. On macOS the job reads the PPD lines of an existing CUPS queue and packs them the same
 * way. Live jobs sit in a static locked list, keyed by a sequential ID that pairs UI completion
 * with the waiting worker, while setPrinter and getPrinterDriverBLOB fetch or take a blob, unzip
 * it, check it fits the target driver and replay it onto a named queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading;
using DriverConfigurationInfo;
using ConfigurationUtils;
using NetworkUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torrario.Utilities;
using PixDefault;
using PixHttpClientLib;
using PixRegistryAccess;
using PrinterInformation;
using ServerCommunication;
using SimpleLog;
using SecureTempManagement;
using SharpCompress.Readers;
using SharpCompress.Writers;

using WindowsPrintersUtils;
using WindowsSpool;

using UnixPrint;
using static PixDefault.DefaultValues;

namespace DriverProfile
{
    /// <summary>
    /// Each instance carries one profiling job's callbacks, ID and wait handle, while the static
    /// members track all live jobs. Instances made by the static helpers for one-off reads or
    /// restores are never added to the list.
    /// </summary>
    public class DriverProfiler
    {

        /// <summary>
        /// Task identifier passed as the first argument of every progress and result callback.
        /// </summary>
        string taskID;
        /// <summary>
        /// Result callback taking task ID, outcome code and blob string; on the Windows path a
        /// failure reports an empty string, on the macOS path null.
        /// </summary>
        Func<string, DefaultValues.ErrorCodes, string, bool> taskResult;
        /// <summary>
        /// Progress callback fired at each phase; every record carries thisProfileID and the temp
        /// queue name, and that ID is what PrinterProfileDone later matches.
        /// </summary>
        Func<string, DriverConfigurationProgress, bool> taskProgress;
        /// <summary>
        /// Sequential ID taken from the static counter; PrinterProfileDone finds this instance by
        /// it.
        /// </summary>
        int thisProfileID;
        /// <summary>
        /// Verdict written by PrinterProfileDone just before it signals _awaitUI; editPrinter reads
        /// it after the wait, and false aborts the snapshot.
        /// </summary>
        bool result;
        /// <summary>
        /// Starts unsignaled so editPrinter blocks until PrinterProfileDone calls Set; being
        /// auto-reset, one Set releases one wait and then re-arms.
        /// </summary>
        AutoResetEvent _awaitUI = new AutoResetEvent(false);

        /// <summary>
        /// P/Invoke declarations for the winspool document-properties call and the kernel32 global
        /// memory calls.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        [SupportedOSPlatform("windows")]
        static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pDeviceName, IntPtr pDevModeOutput, ref IntPtr pDevModeInput, int fMode);

        [DllImport("kernel32.dll")]
        [SupportedOSPlatform("windows")]
        static extern bool GlobalFree(IntPtr hMem);
        [DllImport("kernel32.dll")]
        [SupportedOSPlatform("windows")]
        static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        [SupportedOSPlatform("windows")]
        static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Last issued profile ID; the pre-increment in startPrinterProfile gives the first job ID
        /// 1.
        /// </summary>
        static int profileID = 0;
        /// <summary>
        /// Live profiling jobs, so a completion arriving by ID can reach its worker; every access
        /// in this class takes lock(profiles) on the list itself.
        /// </summary>
        static List<DriverProfiler> profiles = new List<DriverProfiler>();
        /// <summary>
        /// Shared pool that every profiling worker started here runs on.
        /// </summary>
        static PixThreadPool driverProfilerThreadPool = new PixThreadPool("DrvPrfWrk");

        /// <summary>
        /// Registers a new profiler, then starts its platform work on the pool and returns at once;
        /// the outcome arrives only through _result. Registration comes before the worker starts so
        /// a completion from the UI can always find the job. On an OS that is neither Windows nor
        /// macOS the worker does nothing and no callback fires.
        /// </summary>
        public static void startPrinterProfile(string driverName, string driverPath, string downloadUrl, string version, bool allowAutoConfiguration, byte[] initConfig, PrinterInfo prt, string queueResId, string _taskId, Func<string, DriverConfigurationProgress, bool> _progress, Func<string, DefaultValues.ErrorCodes, string, bool> _result)
        {
            DriverProfiler profiler = new DriverProfiler();

            profiler.thisProfileID = ++profileID;
            lock (profiles)
            {
                profiles.Add(profiler);
            }

            // downloadUrl may be null, empty or the text NULL; makePrinter treats all three as a
            // driver taken from the local store.
            var testDrv = new DriverInfoDP(driverName, downloadUrl, driverPath, version, allowAutoConfiguration);

            // Callbacks and task ID are set before RunWorkerAsync, so the worker never runs with
            // them unset.
            profiler.taskResult = _result;
            profiler.taskProgress = _progress;
            profiler.taskID = _taskId;

            var worker = new PixBackgroundWorker(driverProfilerThreadPool);
            

            worker.DoWork += (sender, eventArgs) =>
            {
                // The two checks are independent and at most one of them can match on a given OS.
                if (OperatingSystem.IsWindows())
                {
                    profiler.doWorkWin(prt, queueResId, testDrv, initConfig);
                }

                if (OperatingSystem.IsMacOS())
                {
                    profiler.doWorkMac(prt, queueResId, testDrv, initConfig);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Completion hook for the configuration UI: stores its verdict on the matching job and
        /// wakes the worker blocked in editPrinter. An unknown ID, or one whose job already
        /// finished and left the list, is ignored.
        /// </summary>
        public static void PrinterProfileDone(DriverConfigurationUIDone args)
        {
            DriverProfiler dp = null;
            lock (profiles)
            {
                dp = profiles.Find((p => { return p.thisProfileID == args.profileID; }));
            }
            if (dp == null)
            {
                return;
            }

            // The verdict must be written before Set so the woken worker reads the new value.
            dp.result = args.result;
            dp._awaitUI.Set();            
        }

        /// <summary>
        /// Builds the blob from the CUPS queue whose ID is derived from the printer's sign ID and
        /// the queue resource ID, reports it, then unregisters the job. A null blob or an exception
        /// is reported as DRIVER_PROFILE_FAILED with a null blob.
        /// </summary>
        [SupportedOSPlatform("macos")]
        void doWorkMac(PrinterInfo prt, string queueResId, DriverInfoDP driver, byte[] drvSetup)
        {
            DefaultValues.ErrorCodes cc = DefaultValues.ErrorCodes.SUCCESS;
            string BLOB = null;

            try
            {
                BLOB = getMacConfiguration(UnixPrint.Cups.makeCupsID(prt.signId, queueResId)); 
                if (BLOB == null)
                {
                    cc = DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                }
            }
            catch (Exception ex)
            {
                cc = DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
            }

            // The result callback is optional on this path; when it is absent the outcome is
            // dropped and the job is still unregistered.
            if (taskResult != null)
            {
                taskResult(taskID, cc, BLOB);
            }
            lock(profiles)
            {
                profiles.Remove(this);
            }
        }

        /// <summary>
        /// Reads the queue's PPD as lines, wraps them with the CUPS ID in a driverSetupMac and
        /// returns the packed JSON string, or null on any error.
        /// </summary>
        [SupportedOSPlatform("macos")]
        string getMacConfiguration(string cupsID)
        {
            driverSetupMac setup = null;
            string BLOB = null;
            try
            {
                SimpleLog.Log.Debug("DriverProfiler(M): MacSetup, prt: {0}", cupsID);
                string[] ppd = null;
                ppd = Cups.getCupsPPD(cupsID);

                setup = new driverSetupMac(cupsID, ppd);
                BLOB = compressMacSetup(setup);
                // If compressMacSetup returned null, BLOB.Count() throws here; the catch logs it
                // and the method still returns null.
                SimpleLog.Log.Debug("DriverProfiler(M): MacSetup, prt: {0}, BLOB: {1}", cupsID, BLOB.Count());
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfiler(M): MacSetup, ex: {0}", ex.Message);
            }

            return BLOB;
        }

        /// <summary>
        /// Static entry that takes a CUPS ID directly and uses a throwaway instance that is never
        /// registered in profiles.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static string getMacPrinterConfiguration(string name)
        {
            DriverProfiler profiler = new DriverProfiler();
            return profiler.getMacConfiguration(name);
        }

        /// <summary>
        /// Inverse of getMacConfiguration for raw blob bytes: null or empty input, a failed unzip
        /// or a failed JSON parse all give null, otherwise the stored PPD lines.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public string[] getPrinterPPD(byte[] BLOB)
        {
            driverSetupMac setup = null;

            try
            {
                if (BLOB == null || BLOB.Count() == 0)
                {
                    Log.Error("DriverProfile(M): getPrinterPPD No BLOB");
                    return null;
                }

                setup = deCompressMacSetup(BLOB);
                if (setup == null)
                {
                    Log.Error("DriverProfile(M): getPrinterPPD, deCompress of BLOB failed");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile(M): Error in getPrinterPPD: {0}", ex.Message);
                return null;
            }

            return setup.ppd;
        }

        /// <summary>
        /// Unzips, then parses the UTF-8 JSON; a null from deCompress makes GetString throw, which
        /// is caught, so the method returns null.
        /// </summary>
        [SupportedOSPlatform("macos")]
        driverSetupMac deCompressMacSetup(byte[] compressedSetup)
        {
            driverSetupMac result = null;
            try
            {
                byte[] drvData = deCompress(compressedSetup);

                result = JsonConvert.DeserializeObject<driverSetupMac>(Encoding.UTF8.GetString(drvData));
            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile(M): Zip Reader failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Serializes the setup to JSON and zips it through compress; the result is a JSON string
        /// literal holding base64, or null if anything throws.
        /// </summary>
        [SupportedOSPlatform("macos")]
        string compressMacSetup(driverSetupMac newSetup)
        {
            string result = null;

            try
            {
                string drvSetup = JsonConvert.SerializeObject(newSetup);

                if (!string.IsNullOrEmpty(drvSetup))
                {
                    result = compress(drvSetup);
                }

            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile(M): Zip Writer failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Full Windows profiling run on a temporary queue: ignore-list it, install driver, port
        /// and queue, optionally preload the initial blob, wait for the user in editPrinter, then
        /// snapshot and compress. The finally block runs on every exit, including the early
        /// returns, so a failure still reports its code with an empty BLOB and the queue and port
        /// are still removed.
        /// </summary>
        [SupportedOSPlatform("windows")]
        void doWorkWin(PrinterInfo prt, string queueResId, DriverInfoDP driver, byte[] drvSetup)
        {
            DefaultValues.ErrorCodes cc = DefaultValues.ErrorCodes.SUCCESS;
            string BLOB = String.Empty;
            // Example: a random name abcd1234.xyz loses its .xyz part and is upper-cased to
            // ABCD1234, giving queue PRINTER_TMPABCD1234 and port PORT_ABCD1234.
            string uniqueTempPrinter = Path.GetRandomFileName();
            uniqueTempPrinter = uniqueTempPrinter.Replace(Path.GetExtension(uniqueTempPrinter), "").ToUpper();
            string tempPrinterName = "PRINTER_TMP" + uniqueTempPrinter;
            string tempPortName = "PORT_" + uniqueTempPrinter; 

            try
            {
                // Put on the ignore list before the queue exists and taken off only after the
                // queue is deleted in finally.
                PrinterInfoUtils.AddQueueToIgnoreList(tempPrinterName);
                driverSetupWin setup = null;

                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.CREATE_PRINTER, this.thisProfileID, tempPrinterName, true, false));
                // makePrinter fetches and installs the driver, creates the port and queue; any
                // non-success returns here, and finally still reports the code and tries to remove
                // queue and port.
                cc = makePrinter(prt, tempPrinterName, tempPortName, driver);
                if (cc != DefaultValues.ErrorCodes.SUCCESS)
                {
                    Log.Error("DriverProfile: Error in creating temp printer: {0}", cc);
                    return;
                }

                try 
                {
                    // An absent or empty initial config skips preloading, so the snapshot starts
                    // from the freshly installed queue's settings.
                    if (drvSetup != null && drvSetup.Count() > 0)
                    {
                        setup = deCompressSetup(drvSetup);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("DriverProfile: Error in driver setup, {0}", ex.Message);
                    cc = DefaultValues.ErrorCodes.INVALID_PARAMETER;
                }

                if (setup != null)
                {
                    // A blob recorded for another driver name, path or version is refused with
                    // INVALID_PARAMETER before anything is written to the queue.
                    if (!testSetup(setup, driver))
                    {
                        cc = DefaultValues.ErrorCodes.INVALID_PARAMETER;
                        return;
                    }

                    // The spooler restart happens only when setPrinter reports success.
                    if (setPrinter(tempPrinterName, setup))
                    {
                        //Printer spooler restart is needed here for attributes etc. to make effect
                        InstallerUtilities.RestartSpooler();
                    }
                }

                driverSetupWin result = null;
                // This progress record is the only one whose last flag is true; it marks the phase
                // in which editPrinter then blocks on the user's verdict.
                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.DRIVER_CONFIGURATION_TASK, this.thisProfileID, tempPrinterName, true, true));
                // Blocks until PrinterProfileDone; a negative verdict returns an empty setup with
                // DRIVER_PROFILE_FAILED, which is reported as is.
                result = editPrinter(tempPrinterName, driver, out cc);
                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.REMOVE_PRINTER, this.thisProfileID, tempPrinterName, true, false));
                // cc from editPrinter decides the outcome; a null result would be mapped to
                // INVALID_PARAMETER.
                if (cc != DefaultValues.ErrorCodes.SUCCESS || result == null)
                {
                    if (result == null)
                    {
                        cc = DefaultValues.ErrorCodes.INVALID_PARAMETER;
                    }
                    return;
                }
                
                // Turns the snapshot into the JSON base64 string that finally hands to taskResult.
                BLOB = compressSetup(result);
            }
            finally
            {
                // The result is reported and the job unregistered before cleanup, so the caller
                // does not wait for the pause and the queue deletion below.
                taskResult(this.taskID, cc, BLOB);
                lock (profiles)
                {
                    profiles.Remove(this);
                }

                // Five-second pause before the temp queue and port are deleted; deletion and the
                // ignore-list removal happen after the caller already has its result.
                Thread.Sleep(5000);
                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.DELETE_PRINTER, this.thisProfileID, tempPrinterName, false, false));
                RemovePrinter(tempPrinterName, tempPortName);
                PrinterInfoUtils.RemoveQueueFromIgnoreList(tempPrinterName);
            }
            return;
        }

        /// <summary>
        /// Applies raw blob bytes, the zipped JSON that compress base64-encodes, to an existing
        /// queue after checking they were made for prtDrv. Returns false on empty input, unzip or
        /// JSON failure, driver mismatch or exception; otherwise the result of setPrinter(name,
        /// setup).
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool setPrinter(string printerName, DriverInfo prtDrv, byte[] BLOB)
        {
            driverSetupWin setup = null;
            bool result = false;
            try
            {
                if (BLOB == null || BLOB.Count() == 0)
                {
                    SimpleLog.Log.Error("DriverProfile: No BLOB");
                    return false;
                }

                setup = deCompressSetup(BLOB);
                if (setup == null)
                {
                    SimpleLog.Log.Error("DriverProfile: setPrinter, deCompress of BLOB failed");
                    return false;
                }

                // testSetup never reads downloadUrl, so null is passed for it.
                var drvInfo = new DriverInfoDP(prtDrv.name, null, prtDrv.driverpath, prtDrv.version, prtDrv.allowAutoConfiguration);

                if (!testSetup(setup, drvInfo))
                {
                    SimpleLog.Log.Error("DriverProfile: setPrinter, testSetup of BLOB failed");
                    return false;
                }

                result = setPrinter(printerName, setup);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Error in setprinter: {0}", ex.Message);
            }
            SimpleLog.Log.Error("DriverProfile: setPrinter returns: {0}", result.ToString());
            return result;
        }

        /// <summary>
        /// Decides whether a stored setup belongs to the given driver: names must match exactly and
        /// case-sensitively, both paths must be non-empty, and the stored path must equal or end
        /// with the given one. Example: stored C:\drv\x\abc.inf and given x\abc.inf pass the path
        /// test through EndsWith.
        /// </summary>
        [SupportedOSPlatform("windows")]
        bool testSetup(driverSetupWin setup, DriverInfoDP drvInfo)
        {
            if (setup.drvInfo.driverName == null || drvInfo.driverName == null || !setup.drvInfo.driverName.Equals(drvInfo.driverName))
            {
                return false;
            }

            if (String.IsNullOrEmpty(drvInfo.driverpath) || String.IsNullOrEmpty(setup.drvInfo.driverpath))
            {
                return false;
            }

            if (!setup.drvInfo.driverpath.Equals(drvInfo.driverpath) && !setup.drvInfo.driverpath.EndsWith(drvInfo.driverpath))
            {
                return false;
            }

            // Case-sensitive prefix test on the file name only: given path C:\drv\prnabc.inf skips
            // the version comparison, while Prnabc.inf or abc.inf must match versions exactly,
            // with null on either side failing.
            if (!Path.GetFileName(drvInfo.driverpath).StartsWith("prn"))  //Version msust be ignored for prn--- drivers
            {
                if (setup.drvInfo.version == null || drvInfo.version == null || !setup.drvInfo.version.Equals(drvInfo.version))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Downloads the stored configuration for a driver and returns its bytes; null when there
        /// is no URL, the status is not 200, the JSON lacks a configuration, or anything throws.
        /// </summary>
        public byte[] getPrinterDriverBLOB(DriverInfo prtDrv)
        {
            byte[] result = null;

            ServerComm.srvResponse response = null;

            if (!string.IsNullOrEmpty(prtDrv.config.driverConfigUrl))
            {
                try
                {
                    response = ServerComm.srvComm(prtDrv.config.driverConfigUrl, false, false, string.Empty, string.Empty, true, "GET");
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        DriverConfigStr drvConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<DriverConfigStr>(response.JSON);
                        if (drvConfig != null && drvConfig.configuration != null)
                        {
                            // configuration may arrive as a JSON string literal or as bare base64;
                            // the bare form is wrapped in quotes so Newtonsoft reads it as a
                            // base64 byte array. Example: abcd becomes "abcd" and decodes to three
                            // bytes.
                            if (drvConfig.configuration.StartsWith("\""))
                            {
                                result = Newtonsoft.Json.JsonConvert.DeserializeObject<byte[]>(drvConfig.configuration);
                            }
                            else
                            {
                                result = Newtonsoft.Json.JsonConvert.DeserializeObject<byte[]>("\"" + drvConfig.configuration + "\"");
                            }
                        }
                        else
                        {
                            Log.Error("DriverProfiler: Could not get BLOB(Config) from: {0}, JSON: {1}", prtDrv.config.driverConfigUrl, response.JSON);
                        }

                    }
                }
                catch (Exception e)
                {
                    Log.Error("DriverProfiler: Could not get BLOB from: {0}, error: {1}, JSON: {2}", prtDrv.config.driverConfigUrl, e.Message, response != null?response.JSON:"null");
                }
            }

            return result;

        }

        /// <summary>
        /// Extracts archive entries from memory into one temp file and returns that file's bytes.
        /// Every entry is written to the same path, so for the single-entry archives compress
        /// writes the result is that entry's content. A failure on one entry is only logged at
        /// debug level; a failure opening the archive or reading the file returns null.
        /// </summary>
        byte[] deCompress(byte[] drvData)
        {
            byte[] result = null;

            try
            {
                string tmpFile = SecureTempManager.GetTempFileName();

                using (var stream = new MemoryStream(drvData))
                {
                  using (var reader = SharpCompress.Readers.ReaderFactory.Open(stream))
                  {
                     while (reader.MoveToNextEntry())
                     {
                        try
                        {
                            reader.WriteEntryTo(tmpFile);
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("DriverProfile: Zip Reader failed.");
                        }
                     }
                  }
                }
                result = File.ReadAllBytes(tmpFile);
                File.Delete(tmpFile);

            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile: Zip Reader failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Unzips, then parses the UTF-8 JSON into driverSetupWin; null when the unzip gives
        /// nothing or parsing throws.
        /// </summary>
        [SupportedOSPlatform("windows")]
        driverSetupWin deCompressSetup(byte[] compressedSetup)
        {
            driverSetupWin result = null;
            try
            {
                byte[] drvData = deCompress(compressedSetup);

                if (drvData != null)
                {
                    result = JsonConvert.DeserializeObject<driverSetupWin>(Encoding.UTF8.GetString(drvData));
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Zip Reader failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Zips the UTF-8 text as one deflate entry with an empty name into a temp file, reads the
        /// archive back and JSON-serializes the bytes, which Newtonsoft writes as a quoted base64
        /// string. That quoted form is the one getPrinterDriverBLOB accepts as it is.
        /// </summary>
        string compress(string drvData)
        {
            string result = null;

            try
            {

                byte[] rawData = Encoding.UTF8.GetBytes(drvData);
                string tmpFile = SecureTempManager.GetTempFileName();
                byte[] binData;

                using (var stream = new MemoryStream(rawData))
                {
                    using (var outStream = File.OpenWrite(tmpFile))
                    {
                        using (var writer = SharpCompress.Writers.WriterFactory.Open(outStream, SharpCompress.Common.ArchiveType.Zip, SharpCompress.Common.CompressionType.Deflate))
                        {
                            try
                            {
                                // A write failure is only logged at debug level; the archive file
                                // is still read back and returned.
                                writer.Write("",stream);
                            }
                            catch (Exception ex)
                            {
                                Log.Debug("DriverProfile: Zip Writer failed");
                            }
                        }
                    }
                }

                // The writer and both streams are disposed by this point, so the archive on disk
                // is complete before it is read.
                binData = File.ReadAllBytes(tmpFile);
                File.Delete(tmpFile);

                result = JsonConvert.SerializeObject(binData);

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Zip Writer failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Same packing as compressMacSetup for a Windows snapshot; null if serialization or
        /// zipping throws.
        /// </summary>
        [SupportedOSPlatform("windows")]
        string compressSetup(driverSetupWin newSetup)
        {
            string result = null;

            try
            {
                string drvSetup = JsonConvert.SerializeObject(newSetup);

                if (!string.IsNullOrEmpty(drvSetup))
                {
                    result = compress(drvSetup);
                }
                
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Zip Writer failed. {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Gets the driver package by download or from the local store, installs the driver,
        /// creates a TCP port and a queue on it, then sets its security and attributes. Returns
        /// SUCCESS or the code of the first failing step; the extract folder is deleted on every
        /// exit, while downloaded packages stay in the cache for later runs.
        /// </summary>
        [SupportedOSPlatform("windows")]
        DefaultValues.ErrorCodes makePrinter(PrinterInfo prt, string printerName, string portName, DriverInfoDP drvInfo)
        {
            // Persistent download cache under the secure temp path, laid out by URL path; a file
            // already found here is reused without downloading.
            String driverCacheLocation = Path.Combine(SecureTempManager.GetTempPath(), "Torrario-drivercache");
            // Per-run extraction folder, created only on the download path and removed in finally.
            String ExtractTempDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            bool localOnly = true;
            string infPath = null;

            if (String.IsNullOrEmpty(drvInfo.driverpath) || String.IsNullOrEmpty(drvInfo.driverName))
            {
                SimpleLog.Log.Error("DriverProfile: FilePath invalid: " + drvInfo.driverpath + " Name: " + drvInfo.driverName);
                return DefaultValues.ErrorCodes.INVALID_PARAMETER;
            }

            try
            {
                string downloadedFilePath, newName;
                string fileName = Path.GetFileName(drvInfo.driverpath);

                string driverName = drvInfo.driverName;
                string driverVersion = drvInfo.version;
                string outInfPath;

                List<string> tempFilesList = new List<string>();

                // Download driver
                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.DOWNLOAD_DRIVER, this.thisProfileID, printerName, true, false));

                // downloadUrl may list several URLs separated by semicolons; each package is
                // fetched, then all are extracted into one folder.
                if (!String.IsNullOrEmpty(drvInfo.downloadUrl) && !drvInfo.downloadUrl.Equals("NULL"))
                {
                    bool downloadOk = false;

                    //This driver is download from cloud or server
                    foreach (string url in drvInfo.downloadUrl.Split(';'))
                    {
                        // Example: a URL whose path is /drivers/a/pkg.zip maps to
                        // drivers\a\pkg.zip under the cache folder.
                        Uri drvURL = new Uri(url);
                        string localpath = drvURL.AbsolutePath;
                        localpath = localpath.Replace(@"/", @"\");
                        if (localpath.StartsWith(@"\"))
                        {
                            localpath = localpath.Substring(1);
                        }

                        downloadedFilePath = Path.Combine(driverCacheLocation, localpath);
                        Directory.CreateDirectory(Path.GetDirectoryName(downloadedFilePath));

                        // Up to three tries per URL; a file already in the cache counts as success
                        // without downloading.
                        for (int i = 0; i < 3; i++)
                        {
                            if (!File.Exists(downloadedFilePath))
                            {
                                SimpleLog.Log.Info("DriverProfile: Download driver {0} from '{1}'", driverName, url);
                                try
                                {
                                    using (PixHttpClient httpClient = PixHttpClient.Create("Default"))
                                    {
                                        Uri downloadUrl = new Uri(url);
                                        // The download lands under a .tmp name and is moved into
                                        // place only when complete, so the File.Exists cache check
                                        // never accepts a partial file.
                                        httpClient.DownloadFile(downloadUrl, downloadedFilePath + ".tmp");
                                        File.Move(downloadedFilePath + ".tmp", downloadedFilePath);
                                        tempFilesList.Add(downloadedFilePath);
                                        downloadOk = true;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SimpleLog.Log.Error("DriverProfile: Failed to download driver {0} with from {1} : {2}", drvInfo.driverpath, drvInfo.downloadUrl, ex.Message);
                                    downloadOk = false;
                                    continue;
                                }
                            }
                            else
                            {
                                downloadOk = true;
                                tempFilesList.Add(downloadedFilePath);
                                break;
                            }
                        }
                    }

                    // downloadOk is overwritten for each URL, so this checks the outcome of the
                    // last URL in the list.
                    if (!downloadOk)
                    {
                        SimpleLog.Log.Error("DriverProfile: Failed to download driver for printer {0}", drvInfo.driverName);
                        return DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                    }


                    //Temporary directory to extract the driver package
                    Directory.CreateDirectory(ExtractTempDirPath);
                    foreach (string file in tempFilesList)
                    {
                        SimpleLog.Log.Info("DriverProfile: Extract driver {0} to temp folder", file);
                        try
                        {
                            // An empty return means the archive could not be unpacked and aborts
                            // with DRIVER_ERR; an exception also deletes the cached package so a
                            // later run downloads it again.
                            newName = ExtractToTemp(file, ExtractTempDirPath);

                            if (String.IsNullOrEmpty(newName))
                            {
                                return DefaultValues.ErrorCodes.DRIVER_ERR;
                            }
                        }
                        catch (Exception ex)
                        {
                            SimpleLog.Log.Error("DriverProfile: Failed to extract driver {0}: {1}", file, ex);
                            File.Delete(file);
                            return DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                        }
                    }

                    SimpleLog.Log.Info("DriverProfile: Driver extracted to temp folder {0} ", ExtractTempDirPath);
                    localOnly = false;
                    // Locates the INF in the extracted tree by package file name and driver name;
                    // its out value replaces driverName for the install step.
                    infPath = InstallerUtilities.FindInfPath(ExtractTempDirPath, Path.GetFileName(fileName), driverName, out outInfPath);
                    driverName = outInfPath;

                }
                else
                {
                    localOnly = true;
                    // Store path: finds the INF among installed drivers by file name, version and
                    // name, and the install stays local-only.
                    infPath = InstallerUtilities.FindInfPathStore(fileName, driverVersion, driverName, out outInfPath);
                    driverName = outInfPath;
                }

                //Verify install of inf
                if (String.IsNullOrEmpty(infPath))
                {
                    SimpleLog.Log.Error("DriverProfile: Install: find driver inf {0} failed", fileName);
                    return DefaultValues.ErrorCodes.DRIVER_INSTALL_ERR;
                }


                // Install driver
                taskProgress(this.taskID, new DriverConfigurationProgress(DriverConfigTaskActivity.INSTALL_PRINTER_DRIVER, this.thisProfileID, printerName, true, false));

                SimpleLog.Log.Info("DriverProfile: Install driver {0} from inf file {1}", driverName, infPath);


                try
                {
                    string oMFGModel;
                    // 300 is passed as the timeout; the call returns the INF path to use and,
                    // through oMFGModel, the model name the queue is then created with.
                    infPath = WindowsPrinters.InstallPrinterDriverFromInfAPI(infPath, driverVersion, driverName, false, 300, localOnly, out oMFGModel);
                    driverName = oMFGModel;
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("DriverProfile: Failed to install printer driver '{0}': {1}", printerName, ex.Message);
                    return DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                }

                InstallerUtilities.RestartSpoolerIfNeeded();

                SimpleLog.Log.Info("DriverProfile: Install Printer {0} with driver {1} from inf file {2}", printerName, driverName, infPath);

                try
                {
                    // The port targets the printer's IP only when printer info exists and
                    // auto-configuration is allowed; otherwise it points at the loopback address.
                    if (WindowsPrinters.CreateTCPMonPort(portName, (prt == null || drvInfo.allowAutoConfiguration == false) ? "127.0.0.1" : prt.ipAddress) == false)
                    {
                        SimpleLog.Log.Error("DriverProfile: Install Printer {0} with driver {1} failed (TCPport)", printerName, driverName);
                        return DefaultValues.ErrorCodes.INVALID_PARAMETER;
                    }

                    // A non-zero code retries once on LPT1: before giving up with DRIVER_ERR; in
                    // that case the TCP port just created is left unused until RemovePrinter
                    // deletes it.
                    int cc = WindowsPrinters.InstallPrinterFromInfPrintUI(printerName, infPath, driverName, portName, "", 300);
                    if (cc != 0)
                    {
                        SimpleLog.Log.Debug("DriverProfile: Install Printer {0} with port {1} failed: cc: {2}", printerName, portName, cc);

                        cc = WindowsPrinters.InstallPrinterFromInfPrintUI(printerName, infPath, driverName, "LPT1:", "", 300);
                        if (cc != 0)
                        {
                            SimpleLog.Log.Error("DriverProfile: Install Printer {0} with port {1} failed", printerName, "LPT1");
                            return DefaultValues.ErrorCodes.DRIVER_ERR;
                        }
                        else
                        {
                            SimpleLog.Log.Debug("DriverProfile: Install Printer {0} with port {1}", printerName, "LPT1");
                        }
                    }


                    // Security and the fixed Attributes value are written before the spooler
                    // restart below.
                    WindowsPrinters.setPrinterSecurity(printerName);
                    setPrinterAttributes(printerName);

                    InstallerUtilities.RestartSpooler();
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("DriverProfile: Failed to install printer '{0}': {1}", printerName, ex);
                    return DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Exception during install of {0}", printerName);
                SimpleLog.Log.Error("DriverProfile: Exception: ", ex);
                return DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
            }
            finally
            {
                SimpleLog.Log.Debug("DriverProfile: Delete driver cache");

                try
                {
                    if (!string.IsNullOrEmpty(ExtractTempDirPath) && Directory.Exists(ExtractTempDirPath))
                    {
                        Directory.Delete(ExtractTempDirPath, true);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Warning("DriverProfile: Failed to clean up driver temp: {0}", ex);
                }
            }

            return DefaultValues.ErrorCodes.SUCCESS;
        }



        /// <summary>
        /// Deletes the queue, then the port's subkey under the Standard TCP/IP monitor. Errors,
        /// including a missing port subkey, are logged and swallowed, so this cleanup does not
        /// throw out of doWorkWin's finally.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public void RemovePrinter(string printerName, string portName)
        {
            try
            {
                //Remove the printer
                WinSpool.DeletePrinter(printerName, isLocal: false, 30);

                //Remove the port
                RegistryKey key = null;
                key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports", true);
                if (key == null) return;
                key.DeleteSubKey(portName);
                key.Close();
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Exception during uninstall of printer {0}", printerName);
                SimpleLog.Log.Error("Exception: ", ex);
            }
        }


        /// <summary>
        /// Unpacks an archive into tmpdir, creating a random folder under the secure temp path when
        /// none is given. Returns the folder, or an empty string when decompression reports
        /// failure.
        /// </summary>
        public string ExtractToTemp(string zipFile, string tmpdir = null)
        {
            if (tmpdir == null)
            {
                tmpdir = Path.Combine(SecureTempManager.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tmpdir);
            }

            if (!Decompression.Decompress.decompress(zipFile, tmpdir))
            {
                return string.Empty;
            }
        
            return tmpdir;

        }   


        /// <summary>
        /// Captures every subkey of the queue's key except the five listed, compared lower-cased,
        /// as subkey name to flattened entry list. Subkeys that flatten to nothing are left out,
        /// and a missing queue key gives an empty map.
        /// </summary>
        [SupportedOSPlatform("windows")]
        Dictionary<string, List<regEntry>> traversePrinter(string printerName)
        {
            var extra = new Dictionary<string, List<regEntry>>();
            RegistryKey subKey = null;
            try
            {
                subKey = Registry.LocalMachine.OpenSubKey(makeRegPath(printerName, null), true);
                if (subKey == null) return extra;

                string[] dirs = subKey.GetSubKeyNames(); 
                foreach (string dir in dirs)
                {
                    string testDir = dir.ToLower();
                    switch (testDir)
                    {
                        case "dsdriver":
                        case "printerdriverdata":
                        case "httpdata":
                        case "pnpdata":
                        case "dsspooler":
                            break;
                        default:
                            SimpleLog.Log.Debug("DriverProfile: Adding extra registry: {0}", dir);
                            var extraList = GetSubKeys(makeRegPath(printerName, dir));
                            if (extraList != null && extraList.Count() > 0)
                            {
                                extra.Add(dir, extraList);
                            }
                            break;
                    }
                }
            }
            finally
            {
                if (subKey != null) subKey.Close();
            }

            return extra;
        }

        /// <summary>
        /// Replays traversePrinter's map onto a queue, creating its key if needed. Names containing
        /// a backslash are skipped so each map key addresses exactly one direct child of the queue
        /// key.
        /// </summary>
        [SupportedOSPlatform("windows")]
        void restorePrinter(string printerName, Dictionary<string, List<regEntry>> extra)
        {
            RegistryKey subKey = null;
            try
            {
                string regPath = makeRegPath(printerName, null);
                subKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                if (subKey == null)
                {
                    subKey = Registry.LocalMachine.CreateSubKey(regPath);
                }

                foreach (var rs in extra)
                {
                    if (rs.Key != null && rs.Key.Contains('\\'))
                    {
                        SimpleLog.Log.Error("DriverProfile: Skipping invalid extra registry name: {0}", rs.Key);
                        continue;
                    }
                    SimpleLog.Log.Debug("DriverProfile: Restoring extra registry: {0}", rs.Key);
                    var path = makeRegPath(printerName, rs.Key);
                    setSubKeys(path, rs.Value);
                }
            }
            finally
            {
                if (subKey != null) subKey.Close();
            }
        }

        /// <summary>
        /// Example: ("Q1", "DsDriver") gives
        /// SYSTEM\CurrentControlSet\Control\Print\Printers\Q1\DsDriver; a null or empty dirName
        /// gives the queue's own key.
        /// </summary>
        private string makeRegPath(string printerName, string dirName)
        {
            if (!string.IsNullOrEmpty(dirName))
            {
                return "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerName + "\\" + dirName;
            }
            else
            {
                return "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerName;
            }
        }

        /// <summary>
        /// Flattens the key at this HKLM path; a missing key yields an empty list, not null.
        /// </summary>
        private List<regEntry> GetSubKeys(string regist)
        {
            List<regEntry> result = new List<regEntry>();

            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(regist, true);

            if (subKey != null)
            {
                result = getSubKeysRecurs(subKey);
                subKey.Close();
            }
            else
                SimpleLog.Log.Debug("DriverProfile: can't open registry: {0}", regist);

            return result;
        }


        /// <summary>
        /// Depth-first flattening: each subkey becomes Dir_down with its name, then its own
        /// flattened contents, then Dir_up, and the key's values follow all its subkeys. Example: a
        /// key with value y and subkey A holding value x gives [Dir_down A, x, Dir_up, y].
        /// setSubKeys replays exactly this order.
        /// </summary>
        List<regEntry> getSubKeysRecurs(RegistryKey subKey)
        {
            List<regEntry> result = new List<regEntry>();


            string[] rsvl = subKey.GetSubKeyNames();
            foreach (string valueName in rsvl)
            {
                regEntry rsubdir = new regEntry();
                rsubdir.name = valueName;
                rsubdir.type = regType.Dir_down;
                rsubdir.value = null;
                result.Add(rsubdir);

                var nextKey = subKey.OpenSubKey(valueName, true);

                var subSubKey = getSubKeysRecurs(nextKey);

                nextKey.Close();

                foreach (var ssk in subSubKey)
                {
                    result.Add(ssk);
                }

                rsubdir = new regEntry();
                rsubdir.name = string.Empty;
                rsubdir.type = regType.Dir_up;
                rsubdir.value = null;
                result.Add(rsubdir);
            }

            string[] rsv = subKey.GetValueNames();
            foreach (string valueName in rsv)
            {
                regEntry r = new regEntry();
                r.name = valueName;
                // Maps the registry value kind onto regType, whose numbers equal
                // RegistryValueKind's; any other kind becomes Unknown.
                switch (subKey.GetValueKind(valueName))
                {
                    case RegistryValueKind.Binary:
                        r.type = regType.Binary;
                        break;
                    case RegistryValueKind.DWord:
                        r.type = regType.DWord;
                        break;
                    case RegistryValueKind.ExpandString:
                        r.type = regType.ExpandString;
                        break;
                    case RegistryValueKind.MultiString:
                        r.type = regType.MultiString;
                        break;
                    case RegistryValueKind.QWord:
                        r.type = regType.QWord;
                        break;
                    case RegistryValueKind.String:
                        r.type = regType.String;
                        break;
                    case RegistryValueKind.Unknown:
                    default:
                        r.type = regType.Unknown;
                        break;
                }
                // Raw value as the registry API returns it; after a JSON round trip binary and
                // multi-string values come back as a base64 string and a JArray, which setSubKeys
                // converts back.
                r.value = subKey.GetValue(valueName);
                result.Add(r);
            }
            return result;
        }

        /// <summary>
        /// Replays a flattened list under the HKLM path regist, creating missing keys: Dir_down
        /// descends into a child, Dir_up returns to the parent, other entries are written as values
        /// into the current key. Example: under base B, [Dir_down A, x, Dir_up, y] writes x into
        /// B\A and y into B. The first exception stops the replay; earlier writes stay and the
        /// failure is only logged.
        /// </summary>
        void setSubKeys(string regist, List<regEntry> entries)
        {
            // Kept so Dir_up can refuse to climb above the starting key.
            string baseRegist = regist;
            RegistryKey subKey = null;
            subKey = Registry.LocalMachine.OpenSubKey(regist, true);
            if (subKey == null)
            {
                subKey = Registry.LocalMachine.CreateSubKey(regist);
            }

            if (subKey != null)
            {
                subKey.Close();
            }

            try
            {
                subKey = Registry.LocalMachine.OpenSubKey(regist, true);

                foreach (var ent in entries)
                {
                    //Set registryPath
                    switch (ent.type)
                    {
                        case regType.Dir_down:
                            {
                                // One name per Dir_down keeps the bookkeeping balanced: Dir_up
                                // strips exactly one path segment, so an empty name or one with
                                // backslashes would leave it off by levels.
                                if (string.IsNullOrEmpty(ent.name) || ent.name.Contains('\\'))
                                {
                                    throw new ArgumentException("Invalid registry key name: " + ent.name);
                                }
                                regist = regist + "\\" + ent.name;
                                subKey.Close();
                                subKey = null;
                                subKey = Registry.LocalMachine.OpenSubKey(regist, true);
                                if (subKey == null)
                                {
                                    subKey = Registry.LocalMachine.CreateSubKey(regist);
                                }
                            }
                            continue;
                        case regType.Dir_up:
                            {
                                // Once regist is back at the base length, another Dir_up would
                                // leave the subtree, so the replay stops.
                                if (regist.Length <= baseRegist.Length)
                                {
                                    throw new InvalidOperationException("Registry entry leaves base key: " + baseRegist);
                                }
                                int i = regist.LastIndexOf(@"\");
                                regist = regist.Substring(0, i);
                                subKey.Close();
                                subKey = null;
                                subKey = Registry.LocalMachine.OpenSubKey(regist, true);
                            }
                            continue;
                    }

                    RegistryValueKind valType;
                    switch (ent.type)
                    {
                        case regType.Binary:
                            valType = RegistryValueKind.Binary;
                            // Binary values that passed through JSON arrive as base64 strings and
                            // are turned back into bytes.
                            if (ent.value.GetType() == typeof(string))
                                ent.value = Convert.FromBase64String((string)ent.value);
                            break;
                        case regType.DWord:
                            valType = RegistryValueKind.DWord;
                            break;
                        case regType.ExpandString:
                            valType = RegistryValueKind.ExpandString;
                            break;
                        case regType.MultiString:
                            valType = RegistryValueKind.MultiString;
                            // A JSON round trip leaves multi-strings as a JArray of JValue items;
                            // they are rebuilt as a string array.
                            if (ent.value != null && ent.value.GetType() != typeof(string[]))
                            {
                                //Convert from json multisz                               
                                List<string> temp = new List<string>();
                                foreach (JValue js in (JArray)ent.value)
                                {
                                    temp.Add((string)js);
                                }
                                ent.value = temp.ToArray();
                            }
                            
                            break;
                        case regType.QWord:
                            valType = RegistryValueKind.QWord;
                            break;
                        case regType.String:
                            valType = RegistryValueKind.String;
                            break;
                        case regType.Unknown:
                            valType = RegistryValueKind.Unknown;
                            break;
                        default:
                            valType = RegistryValueKind.Binary;
                            break;

                    }

                    // Empty-named entries are skipped, so a key's default value is never written
                    // back; null values are skipped too.
                    if (!string.IsNullOrEmpty(ent.name) && ent.value != null)
                    {
                        subKey.SetValue(ent.name, ent.value, valType);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile: exception in setSubKeys: path: {0}, ex: {1}", regist, ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }

        /// <summary>
        /// Keeps only forms whose Flags equal the user-defined flag exactly, so other forms stay
        /// out of the snapshot.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private List<WinSpool.FORM_INFO_1> getUserForms(string prtName)
        {
            WinSpool.FORM_INFO_1[] forms = WinSpool.EnumForms(prtName);
            List<WinSpool.FORM_INFO_1> result = new List<WinSpool.FORM_INFO_1>();
            foreach (var form in forms)
            {
                if (form.Flags == (int)WinSpool.FormFlags.UserDef)
                {
                    result.Add(form);
                    SimpleLog.Log.Debug("DriverProfile: Form: {0}", form.pName);
                }
            }
            return result;
        }

        /// <summary>
        /// Overwrites the queue's Attributes DWORD with 2560 (0x0A00), dropping every earlier bit;
        /// false when the key is missing or the write throws.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool setPrinterAttributes(string printerName)
        {
            bool result = true;
            RegistryKey subKey = null;
            try
            {
                string regPath = makeRegPath(printerName, null);
                subKey = Registry.LocalMachine.OpenSubKey(regPath, true);

                if (subKey == null)
                {
                    Log.Error("DriverProfile: Not able to patch printer in registry: {0}", regPath);
                    return false;
                }

                subKey.SetValue("Attributes", 2560, RegistryValueKind.DWord);


            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile: exception in setPrinterAttributes, {0}", ex.Message);
                result = false;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes a snapshot to a queue in fixed order: PrinterDriverData, DsDriver when present,
        /// then the extra map or, when that is empty, the two fallback lists, then user forms,
        /// Attributes and DEVMODE. Returns false only if an exception reaches this method;
        /// setSubKeys logs its own failures, so a partial registry replay can still return true.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool setPrinter(string printerName, driverSetupWin setup)
        {
            bool result = true;
            try
            {
                string localregPath = makeRegPath(printerName, "PrinterDriverData");

                setSubKeys(localregPath, setup.result);

                if (setup.resultDsDriver != null && setup.resultDsDriver.Count() > 0)
                {
                    localregPath = makeRegPath(printerName, "DsDriver");
                    setSubKeys(localregPath, setup.resultDsDriver);
                }


                // extra and the two fallback lists are alternatives: when extra is non-empty the
                // fallback lists are not applied.
                if (setup.extra != null && setup.extra.Count() > 0)
                {
                    restorePrinter(printerName, setup.extra);
                }
                else
                {
                    if (setup.resultHPPresetRoot != null && setup.resultHPPresetRoot.Count() > 0)
                    {
                        localregPath = makeRegPath(printerName, "HPPresetRoot");
                        setSubKeys(localregPath, setup.resultHPPresetRoot);
                    }

                    if (setup.queueProperties != null && setup.queueProperties.Count() > 0)
                    {
                        localregPath = makeRegPath(printerName, "QueueProperties");
                        setSubKeys(localregPath, setup.queueProperties);
                    }
                }

                if (setup.resultForms != null && setup.resultForms.Count() > 0)
                {
                    WinSpool.setForms(printerName, setup.resultForms);
                }

                //Handle attributes
                RegistryKey subKey = null;
                try
                {
                    subKey = Registry.LocalMachine.OpenSubKey(makeRegPath(printerName, null), true);
                    if (subKey != null)
                    {
                        // Only bit 4096 comes from the snapshot and bit 2048 is always cleared;
                        // other bits keep the target's value. Example: current 2560 with 4096 set
                        // in the snapshot gives 2560|4096 = 6656, then clearing 2048 gives 4608.
                        int attr = (int) subKey.GetValue("Attributes", 0);

                        if ((setup.Attributes & 4096) != 0)
                        {
                            attr |= 4096;
                        }

                        attr &= ~2048;

                        subKey.SetValue("Attributes", attr, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("DriverProfile: exception in set Attributes, ex: {0}", ex.Message);
                }
                finally
                {
                    if (subKey != null) subKey.Close();
                }

                //Handle special case for PrinterInfo in devMode
                char[] testName = new char[32];
                for (int i = 0; i < testName.Length; i++) { testName[i] = '\0'; }
                // The first 64 bytes of devMode are replaced by the target queue name as UTF-16 in
                // a 32-character buffer; at most 30 characters are copied, so at least two
                // trailing nulls remain. Example: a 14-character name fills bytes 0 to 27 and
                // zeros the rest. A devMode shorter than 64 bytes makes CopyTo throw and
                // setPrinter return false.
                printerName.CopyTo(0, testName, 0, Math.Min(printerName.Length, testName.Length - 2));
                UnicodeEncoding.Unicode.GetBytes(testName).CopyTo(setup.devMode, 0);

                WinSpool.setAllDEVMODE(printerName, setup.devMode);

            }
            catch (Exception ex)
            {
                Log.Error("DriverProfile: exception in setPrinter, {0}", ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Snapshots a queue's driver state into a driverSetupWin for driver. With doWait it blocks
        /// on _awaitUI until PrinterProfileDone, and a negative verdict gives
        /// DRIVER_PROFILE_FAILED. It returns a non-null object on every path, on failure holding
        /// whatever was gathered before, so callers must check cc.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public driverSetupWin editPrinter(string printerName, DriverInfoDP driver, out DefaultValues.ErrorCodes cc, bool doWait = true)
        {
            driverSetupWin result = new driverSetupWin(driver);

            try
            {
                if (doWait)
                {
                    _awaitUI.WaitOne();
                    if (!this.result)
                    {
                        cc = DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
                        return result;
                    }
                }

                string localregPath;

                ///Obtain key settings:
                /// PrinterDriverData, DsDriver,
                localregPath = makeRegPath(printerName, "PrinterDriverData");
                result.result = GetSubKeys(localregPath);

                localregPath = makeRegPath(printerName, "DsDriver");
                result.resultDsDriver = GetSubKeys(localregPath);

                // PrinterDriverData and DsDriver are captured just above, so traversePrinter
                // leaves them out along with three other subkeys.
                result.extra = traversePrinter(printerName);

                result.resultForms = getUserForms(printerName);

                SimpleLog.Log.Debug("DriverProfile: Found: [{0}, {1}, {2}, {3}] keys", result.result.Count(), result.resultDsDriver.Count(), result.extra.Count(), result.resultForms.Count());

                RegistryKey subKey = null;
                try
                {
                    // Opened read-only; a missing key keeps the constructor's 0, and an absent
                    // value reads as 0.
                    subKey = Registry.LocalMachine.OpenSubKey(makeRegPath(printerName, null), false);
                    if (subKey != null)
                    {
                        result.Attributes = (int)subKey.GetValue("Attributes", 0);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("DriverProfile: exception in get Attributes, ex: {0}", ex.Message);
                }
                finally
                {
                    if (subKey != null) subKey.Close();
                }

                // DEVMODE as stored for the queue in the registry; setPrinter patches its leading
                // name field before writing it back.
                result.devMode = WinSpool.getRegistryDEVMODE(printerName);

                cc = DefaultValues.ErrorCodes.SUCCESS;

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DriverProfile: Exception during edit, {0}", ex.Message);
                cc = DefaultValues.ErrorCodes.DRIVER_PROFILE_FAILED;
            }

            return result;
        }

        /// <summary>
        /// Blob for an existing CUPS queue built from the queue's printer sign ID and resource ID;
        /// any exception gives null.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static string getPrinterConfigurationTaskMac(string qName, QueueInfo queue)
        {
            string result = null;;
            try
            {
                DriverProfiler profiler = new DriverProfiler();
                result = profiler.getMacConfiguration(UnixPrint.Cups.makeCupsID(queue.printer.signId, queue.resId));  
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Prefers the driver of the installed queue named qName over the one recorded in queue,
        /// then snapshots without waiting for the UI.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static string getPrinterConfigurationTaskWin(string qName, QueueInfo queue)
        {
            DriverInfo driver = queue.driverInfo;
            var q = PrinterInfoUtils.getInstalledQueues().Find(q => q.name == qName);
            if (q != null && q.driverInfo != null)
            {
                driver = q.driverInfo;
            }

            return DriverProfiler.getPrinterConfiguration(qName, driver.name, driver.driverpath, driver.version);
        }

        /// <summary>
        /// Picks the platform path; any other OS throws PlatformNotSupportedException.
        /// </summary>
        public static string getPrinterConfigurationTask(string qName, QueueInfo queue)
        {
            if (OperatingSystem.IsMacOS())
            {
                return getPrinterConfigurationTaskMac(qName, queue);
            }

            if (OperatingSystem.IsWindows())
            {
                return getPrinterConfigurationTaskWin(qName, queue);
            }

            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Snapshots an existing queue without waiting for the UI and packs it; cc is not
        /// consulted, so a failed snapshot still yields a blob of whatever editPrinter gathered.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static string getPrinterConfiguration(string queueName, string drvName, string drvPath, string drvVersion)
        {
            DriverProfiler dp = new DriverProfiler();
            DriverInfoDP di = new DriverInfoDP(drvName, String.Empty, drvPath, drvVersion, false);
            DefaultValues.ErrorCodes cc;

            driverSetupWin result = dp.editPrinter(queueName, di, out cc, false);
            return dp.compressSetup(result);
        }

        /// <summary>
        /// Kinds for flattened registry entries; the non-negative members carry RegistryValueKind's
        /// numbers, and the two negative ones are directory markers that cannot clash with them.
        /// </summary>
        public enum regType
        {
            Dir_down = -3,
            Dir_up = -2,
            Unknown = 0,
            String = 1,
            ExpandString = 2,
            Binary = 3,
            DWord = 4,
            MultiString = 7,
            QWord = 11,
        }

        /// <summary>
        /// One flattened item: a value with name, kind and data, or a Dir_down or Dir_up marker
        /// with a null value; Dir_up has an empty name.
        /// </summary>
        public class regEntry
        {
            public string name;
            public regType type;
            public object value;
        }

        /// <summary>
        /// JSON-serialized Windows snapshot inside a blob: driver identity checked by testSetup,
        /// DEVMODE bytes, flattened registry lists, user forms, extra subkeys and the Attributes
        /// DWORD.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public class driverSetupWin
        {
            public DriverInfoDP drvInfo;
            public byte[] devMode;
            public List<regEntry> result = new List<regEntry>();
            public List<regEntry> resultDsDriver = new List<regEntry>();
            public List<regEntry> resultHPPresetRoot = new List<regEntry>();
            public List<regEntry> queueProperties = new List<regEntry>();
            public List<WinSpool.FORM_INFO_1> resultForms = new List<WinSpool.FORM_INFO_1>();
            public Dictionary<string, List<regEntry>> extra = new Dictionary<string, List<regEntry>>();
            public int Attributes;
            public driverSetupWin(DriverInfoDP driver)
            {
                this.drvInfo = driver;
                // devMode starts empty; editPrinter fills it from the registry when the snapshot
                // gets that far.
                this.devMode = new byte[0];
                this.result = new List<regEntry>();
                this.resultDsDriver = new List<regEntry>();
                this.resultHPPresetRoot = new List<regEntry>();
                this.queueProperties = new List<regEntry>();
                this.resultForms = new List<WinSpool.FORM_INFO_1>();
                this.extra = new Dictionary<string, List<regEntry>>();
                Attributes = 0;
            }
        }

        /// <summary>
        /// Driver identity used to install a driver and to match blobs in testSetup; downloadUrl is
        /// read only by makePrinter.
        /// </summary>
        public class DriverInfoDP
        {
            public string driverName { get; set; }
            public string downloadUrl { get; set; }
            public string driverpath { get; set; }
            public string version { get; set; }
            public bool allowAutoConfiguration { get; set; }

            public DriverInfoDP()
            {

            }

            public DriverInfoDP(string name, string downloadUrl, string driverpath, string version, bool allowAutoConfiguration)
            {
                this.driverName = name;
                this.downloadUrl = downloadUrl;
                this.driverpath = driverpath;
                this.version = version;
                this.allowAutoConfiguration = allowAutoConfiguration;
            }
        }

        /// <summary>
        /// macOS blob payload: the CUPS queue ID and its PPD file split into lines.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public class driverSetupMac
        {
            public string cupsId;
            public string[] ppd;      // lines in file
            public driverSetupMac(string _cupsId, string[] _ppd)
            {
                cupsId = _cupsId;
                ppd = _ppd;
            }
        }

    }

}

/*
 * Wraps the Windows print spooler API for printer queues: listing, adding, deleting and switching
 * queues online or offline, reading driver and port details, reading and writing queue security,
 * default DEVMODE and forms, and sending a RAW job from a stream. Methods that work on a queue
 * open a handle for just that call and close it before returning. Native calls of variable size go
 * through getBuffer or enumerate, which call once for the size and again into an HGlobal buffer
 * the caller frees. Fields inside those buffers are patched at offsets taken from the marshalled
 * layouts. Failures either throw Win32Exception or are logged and turned into null, empty or
 * default results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using PixStreamCrypt;
using SimpleLog;

namespace WindowsSpool
{
    /// <summary>
    /// The Windows spooler (winspool.drv): queues, forms, DEVMODE, security and RAW printing.
    /// Calls the callers wrap in try/catch throw Win32Exception on failure; the others log.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static partial class WinSpool
    {
        /// <summary>
        /// The queue name is appended to this path under HKEY_LOCAL_MACHINE, so the trailing
        /// backslash is needed to form the subkey.
        /// </summary>
        private const string PrintersKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\";

        /// <summary>
        /// Security written when setPrinterSecurity gets no SDDL: the DACL Windows gives a new
        /// printer (Everyone and app packages print, creator owner manages own documents,
        /// administrators manage all).
        /// </summary>
        private const string DefaultPrinterSddl = "D:(A;OIIO;GA;;;CO)(A;OIIO;GA;;;AC)(A;;SWRC;;;WD)(A;CIIO;GX;;;WD)(A;;SWRC;;;AC)(A;CIIO;GX;;;AC)(A;;LCSWDTSDRCWDWO;;;BA)(A;OICIIO;GA;;;BA)";

        /// <summary>
        /// Byte offsets of fields inside a marshalled PRINTER_INFO_2W, computed once from the
        /// declared layout so they follow the process's pointer size; used to patch a GetPrinter
        /// buffer in place instead of marshalling the whole structure.
        /// </summary>
        private static readonly int OffsetDevMode = Marshal.OffsetOf<PRINTER_INFO_2W>(nameof(PRINTER_INFO_2W.pDevMode)).ToInt32();
        private static readonly int OffsetSecurity = Marshal.OffsetOf<PRINTER_INFO_2W>(nameof(PRINTER_INFO_2W.pSecurityDescriptor)).ToInt32();
        private static readonly int OffsetAttributes = Marshal.OffsetOf<PRINTER_INFO_2W>(nameof(PRINTER_INFO_2W.Attributes)).ToInt32();
        /// <summary>
        /// Offsets inside a JOB_INFO_2W buffer, used by setJobNotify to change the notify name and
        /// position before SetJob.
        /// </summary>
        private static readonly int OffsetNotifyName = Marshal.OffsetOf<JOB_INFO_2W>(nameof(JOB_INFO_2W.pNotifyName)).ToInt32();
        private static readonly int OffsetPosition = Marshal.OffsetOf<JOB_INFO_2W>(nameof(JOB_INFO_2W.Position)).ToInt32();

        /// <summary>
        /// Lets enumerate drive any native Enum* function through a lambda: buffer and size in,
        /// bytes needed and entry count out.
        /// </summary>
        private delegate bool EnumCall(IntPtr buffer, int size, out int needed, out int returned);
        /// <summary>
        /// Same for Get* functions that return one variable-size block, driven by getBuffer.
        /// </summary>
        private delegate bool GetCall(IntPtr buffer, int size, out int needed);

        #region Queues

        /// <summary>
        /// Lists the printers: the local ones for an empty name, else those of the named server.
        /// buffer receives the memory behind the result (pDevMode and pSecurityDescriptor point
        /// into it); the caller frees it with Marshal.FreeHGlobal.
        /// </summary>
        public static PRINTER_INFO_2W[] EnumPrinters(int level, string name, out IntPtr buffer)
        {
            // An empty or null name lists the local queues with no server; any other name is
            // passed to the spooler as the server to enumerate.
            int flags = string.IsNullOrEmpty(name) ? PRINTER_ENUM_LOCAL : PRINTER_ENUM_NAME;
            string server = string.IsNullOrEmpty(name) ? null : name;
            // The entries are always read as PRINTER_INFO_2W whatever level says, so level has to
            // be 2 for them to match the buffer.
            return enumerate<PRINTER_INFO_2W>((IntPtr b, int s, out int n, out int r) => EnumPrintersNative(flags, server, level, b, s, out n, out r), out buffer);
        }

        public static void AddPrinter(PRINTER_INFO_2W printerInfo)
        {
            // Level 2 means printerInfo is read as PRINTER_INFO_2; the returned handle only proves
            // success and is closed at once.
            IntPtr hPrinter = AddPrinterNative(null, 2, ref printerInfo);
            if (hPrinter == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The handle is not used further, only released so the new queue is not held open.
            ClosePrinter(hPrinter);
            Log.Info("WinSpool: Added printer {0}, port: {1}", printerInfo.pPrinterName, printerInfo.pPortName);
        }

        /// <summary>
        /// Deletes a queue, or with isLocal false a "\\server\printer" connection, then waits up to
        /// timeout seconds for the spooler to remove it (a queue with jobs is only marked).
        /// </summary>
        public static void DeletePrinter(string printerName, bool isLocal, int timeout)
        {
            // Only a non-local name starting with two backslashes is a connection; any other name,
            // local or not, is deleted as a queue through a handle opened with full access.
            if (!isLocal && printerName.StartsWith("\\\\"))
            {
                if (!DeletePrinterConnection(printerName))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            else
            {
                // Throws when the queue cannot be opened, so a missing printer reaches the caller
                // as Win32Exception before any delete.
                IntPtr hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
                try
                {
                    if (!DeletePrinterNative(hPrinter))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    ClosePrinter(hPrinter);
                }
            }

            // Polls once a second while the queue can still be opened; timeout 0 skips the wait.
            // Example: timeout 5 and a queue with pending jobs gives at most five one-second
            // sleeps, and the method then returns without error even if the queue is still there.
            for (int n = 0; n < timeout && isPrinterInstalled(printerName); n++)
            {
                Thread.Sleep(1000);
            }
            Log.Info("WinSpool: Deleted printer {0}", printerName);
        }

        /// <summary>
        /// True when the name can be opened for use; any open failure, whatever its cause, reads as
        /// not installed, and the handle is closed at once.
        /// </summary>
        public static bool isPrinterInstalled(string printerName)
        {
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            defaults.DesiredAccess = PRINTER_ACCESS_USE;
            IntPtr hPrinter;
            if (!OpenPrinter(printerName, out hPrinter, ref defaults))
            {
                return false;
            }
            ClosePrinter(hPrinter);
            return true;
        }

        public static bool isDriverInstalled(string driverName)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Null server and environment ask the local spooler for drivers of the current
                // environment at level 1, which carries only the name.
                DRIVER_INFO_1W[] drivers = enumerate<DRIVER_INFO_1W>((IntPtr b, int s, out int n, out int r) => EnumPrinterDrivers(null, null, 1, b, s, out n, out r), out buffer);
                // Names are compared ignoring case; PtrToStructure has already copied them into
                // managed strings, so freeing the buffer in finally does not affect the result.
                return drivers.Any(d => string.Equals(d.pName, driverName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Any failure, including an enumeration error, is logged and reported as not
                // installed.
                Log.Error("WinSpool: isDriverInstalled {0}, ex: {1}", driverName, ex.Message);
                return false;
            }
            finally
            {
                freeBuffer(buffer);
            }
        }

        /// <summary>
        /// Sets the queue online (clears "Use printer offline") or offline.
        /// </summary>
        public static void setPrinter(string printerName, bool online)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr info = IntPtr.Zero;
            try
            {
                hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
                info = getPrinterInfo(hPrinter, 2);
                // Reads the Attributes field in place from the level 2 buffer rather than
                // marshalling the structure, so the rest of the buffer is written back untouched.
                int attributes = Marshal.ReadInt32(info, OffsetAttributes);
                // Online clears the work-offline bit and offline sets it; every other attribute
                // bit is kept.
                int newAttributes = online ? attributes & ~PRINTER_ATTRIBUTE_WORK_OFFLINE : attributes | PRINTER_ATTRIBUTE_WORK_OFFLINE;
                // When the bit already has the wanted state nothing is written to the spooler and
                // nothing is logged.
                if (newAttributes != attributes)
                {
                    Marshal.WriteInt32(info, OffsetAttributes, newAttributes);
                    // IntPtr.Zero keeps the DEVMODE already in the buffer.
                    setPrinterInfo2(hPrinter, info, IntPtr.Zero);
                    Log.Debug("WinSpool: Printer {0} set {1}", printerName, online ? "online" : "offline");
                }
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: setPrinter {0}, online: {1}, ex: {2}", printerName, online, ex.Message);
            }
            finally
            {
                freeBuffer(info);
                closePrinter(hPrinter);
            }
        }

        /// <summary>
        /// The address a Standard TCP/IP port sends to (its IP address, else its host name), read
        /// through the port monitor; empty for other ports. An empty server is the local spooler.
        /// </summary>
        public static string getIPAddress(string serverName, string portName)
        {
            // Builds the name the spooler opens as a port monitor handle. Example: server "srv",
            // port "P1" gives "\\srv,XcvPort P1"; an empty server gives ",XcvPort P1" for the
            // local spooler.
            string xcvName = string.IsNullOrEmpty(serverName) ? "," : (serverName.StartsWith("\\\\") ? serverName : "\\\\" + serverName) + ",";
            xcvName += "XcvPort " + portName;

            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            // XcvData on this handle is called with administer access on the server; a failed open
            // returns an empty string instead of throwing.
            defaults.DesiredAccess = SERVER_ACCESS_ADMINISTER;
            IntPtr hXcv;
            if (!OpenPrinter(xcvName, out hXcv, ref defaults))
            {
                return string.Empty;
            }
            try
            {
                // A port configured by host name has no IP address value, so the host name is
                // asked for only when the first query comes back empty.
                string address = xcvQuery(hXcv, "IPAddress");
                if (string.IsNullOrEmpty(address))
                {
                    address = xcvQuery(hXcv, "HostAddress");
                }
                return address;
            }
            finally
            {
                ClosePrinter(hXcv);
            }
        }

        /// <summary>
        /// The queue's driver: manufacturer, name, hardware ID and the PDL it sends (PCLXL, PCL5,
        /// POSTSCRIPT or XPS, as the SNMP probe names them; null when the driver does not tell).
        /// All stay null when the driver cannot be read.
        /// </summary>
        public static void getPrinterDrvMfg(string printerName, out string mfg, out string driver, out string hardwareID, out string pdl)
        {
            mfg = null;
            driver = null;
            hardwareID = null;
            pdl = null;
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                hPrinter = openPrinter(printerName, PRINTER_ACCESS_USE);
                // Level 8 is read so the manufacturer, hardware ID, data file and driver
                // attributes are all available from one call.
                buffer = getBuffer((IntPtr b, int s, out int n) => GetPrinterDriver(hPrinter, null, 8, b, s, out n));
                DRIVER_INFO_8W info = Marshal.PtrToStructure<DRIVER_INFO_8W>(buffer);
                mfg = info.pszMfgName;
                driver = info.pName;
                hardwareID = info.pszHardwareID;
                // The PDL is derived from the name, data file and attributes only; nothing is
                // asked of the printer itself.
                pdl = driverPDL(info);
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: getPrinterDrvMfg {0}, ex: {1}", printerName, ex.Message);
            }
            finally
            {
                freeBuffer(buffer);
                closePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins, on the upper-cased driver name. Examples:
        /// "Office Laser PCL 6" gives PCLXL, "Office Laser PCL5e" gives PCL5, "Office Laser PS"
        /// ends with " PS" and gives POSTSCRIPT. A name containing both PCL and PS gives a PCL
        /// result, and the XPS flag is looked at only when no name or data-file rule matched.
        /// </summary>
        private static string driverPDL(DRIVER_INFO_8W info)
        {
            string name = (info.pName ?? string.Empty).ToUpperInvariant();
            if (name.Contains("PCL6") || name.Contains("PCL 6") || name.Contains("PCL-6") || name.Contains("PCL XL") || name.Contains("PCLXL"))
            {
                return "PCLXL";
            }
            // Reached only when none of the PCL 6 spellings matched, so any other PCL name counts
            // as PCL5.
            if (name.Contains("PCL"))
            {
                return "PCL5";
            }
            // The name tests need spaces around PS so a word merely containing those letters does
            // not match; a data file ending in .ppd also marks a PostScript driver.
            if (name.Contains("POSTSCRIPT") || name.EndsWith(" PS") || name.Contains(" PS ") ||
                (info.pDataFile != null && info.pDataFile.EndsWith(".ppd", StringComparison.OrdinalIgnoreCase)))
            {
                return "POSTSCRIPT";
            }
            if ((info.dwPrinterDriverAttributes & PRINTER_DRIVER_XPS) != 0)
            {
                return "XPS";
            }
            return null;
        }

        #endregion

        #region Security

        /// <summary>
        /// The queue's DACL as SDDL ("D:(...)..."); null when it cannot be read.
        /// </summary>
        public static string getPrinterSecurity(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr info = IntPtr.Zero;
            try
            {
                // Read access is enough to fetch level 3, which holds the security descriptor.
                hPrinter = openPrinter(printerName, PRINTER_READ);
                // A level 3 buffer starts with the descriptor pointer, so reading at offset 0
                // below gets it.
                info = getPrinterInfo(hPrinter, 3);
                IntPtr sddl;
                int length;
                // Only the DACL is asked for, so the string holds just the "D:" part, with no
                // owner, group or SACL.
                if (!ConvertSecurityDescriptorToStringSecurityDescriptor(Marshal.ReadIntPtr(info), SDDL_REVISION_1, DACL_SECURITY_INFORMATION, out sddl, out length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // The string is copied into a managed string before the native one is released
                // with LocalFree, as the conversion API requires.
                string result = Marshal.PtrToStringUni(sddl);
                LocalFree(sddl);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: getPrinterSecurity {0}, ex: {1}", printerName, ex.Message);
                return null;
            }
            finally
            {
                freeBuffer(info);
                closePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Writes the DACL given as SDDL, or the Windows default for a new printer when sddl is null.
        /// </summary>
        public static void setPrinterSecurity(string printerName, string sddl)
        {
            // A null sddl writes the default; an empty string is not replaced and goes to the
            // conversion as it is.
            if (sddl == null)
            {
                sddl = DefaultPrinterSddl;
            }
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr descriptor = IntPtr.Zero;
            // This pointer-sized block is the entire PRINTER_INFO_3 passed to SetPrinter.
            IntPtr info = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int size;
                // The SDDL is converted before the queue is opened, so a malformed string fails
                // without opening a handle; the error is logged, not thrown.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, out descriptor, out size))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Writing a DACL needs full access on the queue.
                hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
                // PRINTER_INFO_3 holds only the descriptor pointer
                Marshal.WriteIntPtr(info, descriptor);
                if (!SetPrinter(hPrinter, 3, info, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                Log.Debug("WinSpool: setPrinterSecurity {0}: {1}", printerName, sddl);
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: setPrinterSecurity {0}, ex: {1}", printerName, ex.Message);
            }
            finally
            {
                // Freed in any case, while the converted descriptor goes back with LocalFree only
                // when the conversion produced one.
                Marshal.FreeHGlobal(info);
                if (descriptor != IntPtr.Zero)
                {
                    LocalFree(descriptor);
                }
                closePrinter(hPrinter);
            }
        }

        #endregion

        #region DEVMODE and forms

        /// <summary>
        /// The queue's default DEVMODE (public and driver part) as the spooler keeps it in the
        /// registry; empty when there is none.
        /// </summary>
        public static byte[] getRegistryDEVMODE(string printerName)
        {
            // The key is opened read-only; a missing key for the name gives null here and ends in
            // the empty-array return.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PrintersKey + printerName, false))
            {
                // The value must be a binary value; any other type makes the as-cast yield null
                // and is treated as no DEVMODE.
                byte[] devMode = key == null ? null : key.GetValue("Default DevMode") as byte[];
                if (devMode == null)
                {
                    Log.Error("WinSpool: No Default DevMode for {0}", printerName);
                    return new byte[0];
                }
                return devMode;
            }
        }

        /// <summary>
        /// Makes a whole DEVMODE (public and driver part) the queue's default.
        /// </summary>
        public static void setAllDEVMODE(string printerName, byte[] devMode)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr info = IntPtr.Zero;
            // devMode must not be null; its length is used as it stands, with no check that it is
            // a valid DEVMODE.
            IntPtr dm = Marshal.AllocHGlobal(devMode.Length);
            try
            {
                Marshal.Copy(devMode, 0, dm, devMode.Length);
                hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
                // The current level 2 settings are read so everything except the DEVMODE is
                // written back unchanged.
                info = getPrinterInfo(hPrinter, 2);
                // The native copy of devMode must stay allocated until SetPrinter returns, which
                // is why dm is freed only in finally. Errors here are not caught and reach the
                // caller.
                setPrinterInfo2(hPrinter, info, dm);
                Log.Debug("WinSpool: setAllDEVMODE {0}, {1} bytes", printerName, devMode.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(dm);
                freeBuffer(info);
                closePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Sets the queue's default colour (mono or colour) and duplex (long edge or simplex),
        /// keeping its other defaults.
        /// </summary>
        public static void setDEVMODE(string printerName, bool mono, bool duplex)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr info = IntPtr.Zero;
            IntPtr dm = IntPtr.Zero;
            try
            {
                hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
                info = getPrinterInfo(hPrinter, 2);
                // With no buffers and mode 0 the call returns the full DEVMODE size, public and
                // driver part, which the buffer below is sized to.
                int size = DocumentProperties(IntPtr.Zero, hPrinter, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                dm = Marshal.AllocHGlobal(size);
                // The queue's current default DEVMODE pointer, read from the level 2 buffer; it
                // may be null.
                IntPtr current = Marshal.ReadIntPtr(info, OffsetDevMode);
                // With no stored DEVMODE the driver's own default is fetched; otherwise the stored
                // one is passed in so dm starts from the queue's current settings.
                if (DocumentProperties(IntPtr.Zero, hPrinter, printerName, dm, current, current == IntPtr.Zero ? DM_OUT_BUFFER : DM_IN_BUFFER | DM_OUT_BUFFER) < 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                short color = mono ? DMCOLOR_MONOCHROME : DMCOLOR_COLOR;
                short duplexMode = duplex ? DMDUP_VERTICAL : DMDUP_SIMPLEX;
                // When both fields already match, the method returns here with nothing written;
                // finally still frees the buffers and closes the handle.
                if (Marshal.ReadInt16(dm, DEVMODE_COLOR) == color && Marshal.ReadInt16(dm, DEVMODE_DUPLEX) == duplexMode)
                {
                    return;
                }
                // Setting the DM_COLOR and DM_DUPLEX bits in dmFields marks both fields as valid
                // so the driver applies them.
                Marshal.WriteInt32(dm, DEVMODE_FIELDS, Marshal.ReadInt32(dm, DEVMODE_FIELDS) | DM_COLOR | DM_DUPLEX);
                Marshal.WriteInt16(dm, DEVMODE_COLOR, color);
                Marshal.WriteInt16(dm, DEVMODE_DUPLEX, duplexMode);
                // The driver merges the change into its private part
                if (DocumentProperties(IntPtr.Zero, hPrinter, printerName, dm, dm, DM_IN_BUFFER | DM_OUT_BUFFER) < 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // dm now carries the merged settings and becomes the queue default; the security
                // descriptor in info is left out.
                setPrinterInfo2(hPrinter, info, dm);
                Log.Debug("WinSpool: setDEVMODE {0}, mono: {1}, duplex: {2}", printerName, mono, duplex);
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: setDEVMODE {0}, ex: {1}", printerName, ex.Message);
            }
            finally
            {
                // dm came from AllocHGlobal, so freeBuffer, which uses FreeHGlobal, matches it.
                freeBuffer(dm);
                freeBuffer(info);
                closePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Opened outside the try, so a failed open throws before there is a handle or buffer to
        /// release.
        /// </summary>
        public static FORM_INFO_1[] EnumForms(string printerName)
        {
            IntPtr hPrinter = openPrinter(printerName, PRINTER_ACCESS_USE);
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The form names are copied into managed strings while the structures are read, so
                // the buffer can be freed before the array is used.
                return enumerate<FORM_INFO_1>((IntPtr b, int s, out int n, out int r) => EnumFormsNative(hPrinter, 1, b, s, out n, out r), out buffer);
            }
            finally
            {
                freeBuffer(buffer);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Adds the forms to the print server the queue belongs to; a form that exists is updated.
        /// </summary>
        public static void setForms(string printerName, List<FORM_INFO_1> forms)
        {
            // Full access on the queue is needed to add or change forms.
            IntPtr hPrinter = openPrinter(printerName, PRINTER_ALL_ACCESS);
            try
            {
                foreach (FORM_INFO_1 f in forms)
                {
                    // Copied into a local because a foreach variable cannot be passed by ref.
                    FORM_INFO_1 form = f;
                    // AddForm is tried first; when it fails, for example because the form already
                    // exists, SetForm overwrites it.
                    if (AddForm(hPrinter, 1, ref form))
                    {
                        Log.Debug("WinSpool: Form added: {0}", form.pName);
                        continue;
                    }
                    // Saved now because SetForm replaces the last error value.
                    int addError = Marshal.GetLastWin32Error();
                    if (SetForm(hPrinter, form.pName, 1, ref form))
                    {
                        Log.Debug("WinSpool: Form updated: {0}", form.pName);
                        continue;
                    }
                    // A form that neither call accepts is only logged and the loop moves on, so
                    // the method does not report partial failure.
                    Log.Error("WinSpool: Form {0} not set, AddForm: {1}, SetForm: {2}", form.pName, addError, Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }

        #endregion

        #region RAW printing

        /// <summary>
        /// Sends the stream as one RAW job named docName to the queue; userName is the user the
        /// spooler notifies about the job. Returns the job as the spooler holds it at the end of
        /// spooling (Size = bytes spooled).
        /// </summary>
        public static JOB_INFO_2W PrintRAW(string printerName, string docName, string userName, PixDecryptorStream stream)
        {
            JOB_INFO_2W jobInfo = new JOB_INFO_2W();
            IntPtr hPrinter = openPrinter(printerName, PRINTER_ACCESS_USE);
            // Data is copied from the stream in blocks of up to 64 KiB.
            byte[] data = new byte[65536];
            // Pinned so its address stays fixed while WritePrinter reads from it through pointer
            // arithmetic; released in the outer finally.
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                DOC_INFO_1 docInfo = new DOC_INFO_1();
                docInfo.pDocName = docName;
                docInfo.pDatatype = "RAW";
                // The job ID is 0 on failure; the "RAW" datatype tells the spooler to pass the
                // bytes to the port without rendering.
                int jobId = StartDocPrinter(hPrinter, 1, ref docInfo);
                if (jobId == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    // A failure to set the notify name is only logged and does not stop the job.
                    setJobNotify(hPrinter, jobId, userName);
                    if (!StartPagePrinter(hPrinter))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    int read;
                    // Reading stops when the stream returns 0; a stream with no data still
                    // produces one empty page and job.
                    while ((read = stream.Read(data, 0, data.Length)) > 0)
                    {
                        int offset = 0;
                        while (offset < read)
                        {
                            int written;
                            // WritePrinter may accept fewer bytes than offered; the rest is resent
                            // from the new offset. Example: 65536 read and 40000 written gives
                            // offset 40000, and the next call writes 25536 bytes from there. A
                            // write of 0 bytes is treated as failure so the loop cannot spin
                            // forever.
                            if (!WritePrinter(hPrinter, pin.AddrOfPinnedObject() + offset, read - offset, out written) || written == 0)
                            {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            offset += written;
                        }
                    }
                    // The job is read before EndDocPrinter, while the handle still refers to it; a
                    // failed read gives a default JOB_INFO_2W with Size 0.
                    EndPagePrinter(hPrinter);
                    jobInfo = getJob(hPrinter, jobId);
                }
                catch
                {
                    // Any failure after the job started, including from the stream, deletes the
                    // partly spooled job before the exception is rethrown.
                    AbortPrinter(hPrinter);
                    throw;
                }
                // Runs only on success and closes the document so the spooler can print it.
                EndDocPrinter(hPrinter);
                Log.Debug("WinSpool: PrintRAW {0}, job: {1}, {2} bytes", printerName, jobId, jobInfo.Size);
            }
            finally
            {
                pin.Free();
                ClosePrinter(hPrinter);
            }
            return jobInfo;
        }

        /// <summary>
        /// JOB_INFO_2 of the job; its pointer fields refer to freed memory.
        /// </summary>
        private static JOB_INFO_2W getJob(IntPtr hPrinter, int jobId)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = getBuffer((IntPtr b, int s, out int n) => GetJob(hPrinter, jobId, 2, b, s, out n));
                return Marshal.PtrToStructure<JOB_INFO_2W>(buffer);
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: GetJob {0}, ex: {1}", jobId, ex.Message);
                return new JOB_INFO_2W();
            }
            finally
            {
                freeBuffer(buffer);
            }
        }

        /// <summary>
        /// With no user name the job keeps the notify name the spooler gave it.
        /// </summary>
        private static void setJobNotify(IntPtr hPrinter, int jobId, string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return;
            }
            IntPtr buffer = IntPtr.Zero;
            IntPtr name = Marshal.StringToHGlobalUni(userName);
            try
            {
                buffer = getBuffer((IntPtr b, int s, out int n) => GetJob(hPrinter, jobId, 2, b, s, out n));
                // The level 2 buffer from GetJob is reused so every other job field is written
                // back as read; only the notify name pointer is replaced with the native copy of
                // userName.
                Marshal.WriteIntPtr(buffer, OffsetNotifyName, name);
                // JOB_POSITION_UNSPECIFIED: leave the job where it is
                Marshal.WriteInt32(buffer, OffsetPosition, 0);
                // The name string must stay allocated until SetJob returns, so it is freed only in
                // finally.
                if (!SetJob(hPrinter, jobId, 2, buffer, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                Log.Error("WinSpool: Job {0}, notify {1} not set, ex: {2}", jobId, userName, ex.Message);
            }
            finally
            {
                freeBuffer(buffer);
                Marshal.FreeHGlobal(name);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Throws Win32Exception when the queue cannot be opened with the requested access, so
        /// callers never receive a zero handle from here.
        /// </summary>
        private static IntPtr openPrinter(string printerName, int access)
        {
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            defaults.DesiredAccess = access;
            IntPtr hPrinter;
            if (!OpenPrinter(printerName, out hPrinter, ref defaults))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return hPrinter;
        }

        /// <summary>
        /// Lets finally blocks close unconditionally even when the open threw and the handle is
        /// still zero.
        /// </summary>
        private static void closePrinter(IntPtr hPrinter)
        {
            if (hPrinter != IntPtr.Zero)
            {
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Same for buffers that were never allocated; these buffers all come from AllocHGlobal.
        /// </summary>
        private static void freeBuffer(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The caller owns the returned buffer and frees it with freeBuffer.
        /// </summary>
        private static IntPtr getPrinterInfo(IntPtr hPrinter, int level)
        {
            return getBuffer((IntPtr b, int s, out int n) => GetPrinter(hPrinter, level, b, s, out n));
        }

        /// <summary>
        /// Writes a PRINTER_INFO_2 read by GetPrinter back, with a new DEVMODE when devMode is
        /// set and without touching the security (null descriptor).
        /// </summary>
        private static void setPrinterInfo2(IntPtr hPrinter, IntPtr info, IntPtr devMode)
        {
            // IntPtr.Zero leaves the DEVMODE pointer GetPrinter put in the buffer.
            if (devMode != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(info, OffsetDevMode, devMode);
            }
            // The descriptor pointer from GetPrinter is cleared so SetPrinter at level 2 leaves
            // the queue's security as it is.
            Marshal.WriteIntPtr(info, OffsetSecurity, IntPtr.Zero);
            if (!SetPrinter(hPrinter, 2, info, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Runs a Get* call twice (size, then data) into a buffer the caller frees.
        /// </summary>
        private static IntPtr getBuffer(GetCall call)
        {
            int needed;
            // The first call's result is ignored; only the size it reports matters.
            call(IntPtr.Zero, 0, out needed);
            // A zero size means the call failed for a reason other than a small buffer, so its
            // error is thrown.
            if (needed <= 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            // The buffer is released here on failure so the caller only ever frees a buffer that
            // was returned.
            if (!call(buffer, needed, out needed))
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                throw new Win32Exception(error);
            }
            return buffer;
        }

        /// <summary>
        /// Runs an Enum* call twice (size, then data) and reads the array of T; buffer receives
        /// the memory the caller frees (IntPtr.Zero when there is nothing).
        /// </summary>
        private static T[] enumerate<T>(EnumCall call, out IntPtr buffer)
        {
            buffer = IntPtr.Zero;
            int needed;
            int returned;
            // The sizing call is expected to fail with ERROR_INSUFFICIENT_BUFFER; any other error
            // is thrown, while success with nothing to return falls through to the size check.
            if (!call(IntPtr.Zero, 0, out needed, out returned) && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // A need of 0 means no entries: an empty array is returned and buffer stays
            // IntPtr.Zero.
            if (needed <= 0)
            {
                return new T[0];
            }
            buffer = Marshal.AllocHGlobal(needed);
            if (!call(buffer, needed, out needed, out returned))
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
                throw new Win32Exception(error);
            }
            T[] result = new T[returned];
            // Entries lie back to back at the start of the buffer, each the marshalled size of T,
            // while the strings they point to lie later in the same buffer.
            int size = Marshal.SizeOf<T>();
            for (int i = 0; i < returned; i++)
            {
                // Example: with 3 entries of 40 bytes, entries are read at offsets 0, 40 and 80.
                result[i] = Marshal.PtrToStructure<T>(buffer + i * size);
            }
            return result;
        }

        private static string xcvQuery(IntPtr hXcv, string dataName)
        {
            // 512 bytes hold up to 256 UTF-16 characters including the terminator; the size needed
            // is not used to retry.
            int size = 512;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroing the first character makes a successful call that writes nothing read
                // back as an empty string.
                Marshal.WriteInt16(buffer, 0, 0);
                int needed;
                int status;
                // Both the call result and the status returned by the monitor must show success;
                // anything else gives an empty string.
                if (!XcvData(hXcv, dataName, IntPtr.Zero, 0, buffer, size, out needed, out status) || status != 0)
                {
                    return string.Empty;
                }
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion
    }
}

/*
 * Collects the driver files behind each local CUPS print queue, fingerprints them and hands them
 * to a server in two stages. getDrivers reads each queue's PPD through analyzePPD. That writes the
 * PPD and copies each referenced filter file or bundle into a fresh temp directory that mirrors
 * the absolute paths, and getHashMac then reduces the tree to one SHA-256 over its sorted relative
 * file names. getUploadDrivers posts the resulting keys as JSON. sendDriver rebuilds the same
 * list, picks the key matching a server request, zips its tree with a __Files__ manifest, PUTs the
 * zip and posts a ppdInfo record to a finish URL. getUploadDrivers and sendDriver delete every
 * temp tree in their key list before returning.
 */
using System;
using System.Collections.Generic;
using PrinterInformation;
using SimpleLog;
using System.IO;
using UnixPrint;
using SecureTempManagement;
using System.Diagnostics;
using SharpCompress.Writers;
using SharpCompress.Common;
using System.Linq;
using System.Net;
using InstallerUtils;
using ServerCommunication;
using System.Security.Cryptography;
using ConfigurationUtils;
using Newtonsoft.Json;
using System.Runtime.Versioning;
using System.Text;
using PixDefault;
using NetworkUtils;

namespace UploadDrivers
{
	using static PixDefault.DefaultValues;
	
    /// <summary>
    /// One driver found on a queue. Only os, driverpath, version and sha256Hash go into the JSON
    /// sent to the server; the JsonIgnore fields stay local so sendDriver can zip tmpDir and
    /// getDriverInfo can build the finish record.
    /// </summary>
    public class driverKey
     {
        public string os;
        public string driverpath;
        public string version;
        /// <summary>
        /// Uppercase hex of the tree fingerprint from getHashMac; getDrivers never stores a key
        /// whose value is empty.
        /// </summary>
        public string sha256Hash;

        [JsonIgnore] public string name;
        [JsonIgnore] public string manufacturer;
        [JsonIgnore] public string ieee1284;
        [JsonIgnore] public bool isSigned;
        [JsonIgnore] public string[] ppd;
        /// <summary>
        /// Temp root that mirrors the absolute paths of the copied driver files; DeleteDriverTemp
        /// removes it once the caller is done.
        /// </summary>
        [JsonIgnore] public string tmpDir;
        [JsonIgnore] public string ppdFileName;
     }

     /// <summary>
     /// Request body posted by getUploadDrivers: the driver keys plus the two-letter code of the
     /// installed UI culture, such as en.
     /// </summary>
     public class uploadDrivers {
        public List<driverKey> driverkeys;
        public string language;

        public uploadDrivers()
        {
            driverkeys = new List<driverKey>();
            language = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        }
     }

    [SupportedOSPlatform("macos")]
    public class UploadDriverMacNew
    {
        /// <summary>
        /// Body of the finish POST in uploadDriversX, filled from a driverKey by getDriverInfo;
        /// getDriverInfo overwrites the default for signed but keeps the language set here.
        /// </summary>
        public class ppdInfo
        {
            public string os;
            public string vendor;
            public string driverpath;
            public string language;
            public string version;
            public bool signed;
            public List<dvrInfo> devices;

            public ppdInfo()
            {
                devices = new List<dvrInfo>();
                signed = true;
                language = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            }
        }

        /// <summary>
        /// A device entry in ppdInfo; getDriverInfo always adds exactly one, with zero or one IEEE
        /// 1284 id.
        /// </summary>
        public class dvrInfo
        {
            public string name;
            public List<string> ieee1284Ids;

            public dvrInfo()
            {
                ieee1284Ids = new List<string>();
            }
        }

        private static char dirSep = '/';
        private static string p0 = "Library";
        private static string p1 = "Printers";
        /// <summary>
        /// Evaluates to /Library/Printers/; analyzePPD uses it to spot paths in PPD lines, and
        /// findUpPath checks p0 and p1 as the first two path segments.
        /// </summary>
        private static string libPath = dirSep + p0 + dirSep + p1 + dirSep;
        /// <summary>
        /// Evaluates to /usr/libexec/cups/filter/, the prefix analyzeFilterLine puts in front of a
        /// bare filter name.
        /// </summary>
        private static string filterPath = dirSep + "usr" + dirSep + "libexec" + dirSep + "cups" + dirSep + "filter" + dirSep ;

        /// <summary>
        /// Returns the fingerprint of a temp tree as uppercase hex, two characters per byte, so 64
        /// characters for SHA-256; an empty string makes getDrivers drop the key.
        /// </summary>
        private static string getHashMac(string driverPPD)
        {
            string sha256Hash = string.Empty;
            fileInfoSha256 driverDir = makeSha256(driverPPD);
            // Windows version have a ppdDir sha256 hash. Mac doesn't
            
            // Convert the hash byte array to a string
            if ( driverDir != null) {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < driverDir.sha256.Length; i++)
                {
                    builder.Append(driverDir.sha256[i].ToString("X2"));
                }
                sha256Hash = builder.ToString();
            } else {
                Log.Debug(String.Format("UploadDriverMac: Skipping driver. drv: {0}", driverPPD));
            }
            return sha256Hash;
        }

        /// <summary>
        /// Copies a directory into the temp root at the path it has on disk: with tmpPath /tmp/x
        /// and sourceDir /Library/Printers/Canon/Filter the target is
        /// /tmp/x/Library/Printers/Canon/Filter. The leading slash is stripped because Path.Combine
        /// returns a rooted second argument unchanged, which would drop tmpPath.
        /// </summary>
        private static void copyDir(string tmpPath, string sourceDir)
        {
            string psd;
            if (sourceDir[0] == dirSep) {
                psd = sourceDir.Substring(1);
            } else {
                psd = sourceDir;
            }
            string targetDir = Path.Combine(tmpPath,psd);
            DirectoryInfo diSource = new DirectoryInfo(sourceDir);
            DirectoryInfo diTarget = new DirectoryInfo(targetDir);

            InstallerUtilities.CopyAll(diSource, diTarget, null);
        }

        /// <summary>
        /// Mirrors one file into the temp root the same way copyDir does, creating its parent
        /// directories first.
        /// </summary>
        private static void copyFile(string tmpPath, string sourceFile)
        {
            string psf;
            if (sourceFile[0] == dirSep) {
                psf = sourceFile.Substring(1);
            } else {
                psf = sourceFile;
            }

            string targetFile = Path.Combine(tmpPath,psf);
            string targetPath = Path.GetDirectoryName(targetFile);
            Directory.CreateDirectory(targetPath);
            
            FileInfo sfi = new FileInfo(sourceFile);
            if (sfi.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) {
                // It is a symlink
                string symLink = macFileAccess.readlink(sfi.FullName);
                symLink = symLink.Replace("/", "#");
                string symFileName = "$#$" + sfi.Name + "$#$" + symLink;
                string symFullName = Path.Combine(targetPath, symFileName);
                // An existing marker is left as it is, so copying the same link again creates
                // nothing new.
                if (!File.Exists(symFullName)) {
                    ushort stat = macFileAccess.getStat(sfi.FullName);
                    File.Create(symFullName);
                    macFileAccess.setStat(symFullName, stat); 
                }
            } else {
                // Regular files overwrite any earlier copy at the same target.
                File.Copy(sourceFile,targetFile,true);
            }

        }

        /// <summary>
        /// Runs codesign -v on a path and returns true only when it exits with code 0 within 60
        /// seconds. stderr is read fully before waiting. Any exception yields false, including
        /// reading ExitCode of a process still running after the timeout.
        /// </summary>
        private static bool testDir(string dir)
        {
            bool r = true;
            try
            {
                string fileName = "codesign";
                string arguments = String.Format("-v \"{0}\"",dir);
                using (var process = new Process()) {
                    process.StartInfo = new ProcessStartInfo(fileName, arguments);
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Verb = "runas";
                    Log.Debug(String.Format("UploadDriverMac: Analyzing {0}",dir));
                    process.Start();
                    string op;
                    if ((op = process.StandardError.ReadToEnd()) != null) {
                        Log.Debug(String.Format("UploadDriverMac: Ouput from validate: {0}",op));
                    }
                    process.WaitForExit(60000);
                    int cc = process.ExitCode;
                    if (cc != 0) {
                        Log.Debug(string.Format("UploadDriverMac: codesign failed. cc: {0}, path: {1}", cc, dir));
                        r = false;
                    }
                }
            } catch (Exception exc) {
                Log.Error(String.Format("UploadDriverMac: Exception {0} in validating {1}",exc.Message,dir));
                r = false;
            }
            return r;
        }

        /// <summary>
        /// Extracts the value of a PPD line after its first colon. Typographic and look-alike
        /// double quotes first become ASCII quotes; a value longer than two characters that starts
        /// and ends with a quote is cut to the text between the first and last quote. Example:
        /// *FileVersion:  “2.15.0” gives 2.15.0, while a value of exactly two quotes keeps them. A
        /// line without a colon is returned whole, minus leading spaces.
        /// </summary>
        private static string getValue(string line)
        {
            string tmpString = line.Substring(line.IndexOf(":") + 1).TrimStart();
            tmpString = tmpString.Replace('ʺ','"').Replace('̎','"').Replace('“','"').Replace('”','"').Replace('„','"').Replace('″','"').Replace('＂','"');
            if (tmpString.Length > 2) {
                if (tmpString[0] == '\"' && tmpString.TrimEnd().EndsWith("\"")) {
                    tmpString = tmpString.Substring(1, (tmpString.LastIndexOf("\"") - 1));
                    // Remove quotes and everything after
                }
            }
            return tmpString;
        }

        /// <summary>
        /// Turns a version string into digits and dots only by replacing every other character with
        /// its decimal character code, so 2.15b becomes 2.1598.
        /// </summary>
        private static string removeLetters(string ver) {
            // We can only have numbers and .
            string tmp = string.Empty;
            foreach (char c in ver) {
                if ((c >= '0' && c <= '9') || c == '.') {
                    tmp += c;
                } else {
                    tmp += (int)c;
                }
            }
            return tmp;
        }

        /// <summary>
        /// For a file inside an app-style bundle under /Library/Printers/&lt;manufacturer&gt;,
        /// returns the bundle directory so the whole bundle gets copied; otherwise returns an empty
        /// string. The first segments must be Library and Printers (case-sensitive) and then the
        /// manufacturer (case-insensitive), and the file must sit in Contents/MacOS. Example:
        /// /Library/Printers/Canon/Pstoraster/pstoraster.bundle/Contents/MacOS/pstoraster yields
        /// /Library/Printers/Canon/Pstoraster/pstoraster.bundle.
        /// </summary>
        private static string findUpPath(string path, string manufacturer) {
            // ex: MyPrinters.app/Contents/MacOS/ which be an executable
            string[] parts = path.Split(dirSep, StringSplitOptions.RemoveEmptyEntries);
            int l = parts.Length;
            // We have at least 4
            if (l < 4) return string.Empty;
            // Expected it start with:  /Library/Printers/Manufacturer
            if (parts[0].Equals(p0)) {
                if (parts[1].Equals(p1)) {
                    if (parts[2].Equals(manufacturer,StringComparison.OrdinalIgnoreCase)) {
                        // Path starts with /Library/Printers/<Manufacturer>
                        if (parts[l-2].Equals("MacOS") && parts[l-3].Equals("Contents")) {
                            // Just use same method as the driver installer
                            return path.Substring(0,path.IndexOf(dirSep+"Contents"));
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Adds the program named by the last space-separated token of a *cupsFilter or
        /// *cupsPreFilter line to lines, without duplicates. Tokens under /Library/Printers/ are
        /// skipped because analyzePPD already collects every line containing that path. A bare name
        /// goes under filterPath, and a - token adds nothing. Example: a last token rastertofoo"
        /// becomes /usr/libexec/cups/filter/rastertofoo once the trailing quote is cut.
        /// </summary>
        private static void analyzeFilterLine(string line, List<string> lines)
        {
            string xtra = string.Empty;
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line with a single token names no filter program and adds nothing.
            if (parts.Count() > 1) {
                if (!parts.Last().StartsWith(libPath)) {
                    if (!parts.Last().StartsWith("/")) {
                        if (!parts.Last().TrimEnd('\"').Equals("-")) {
                            // Just a file name in filter directory ex: /usr/libexec/cups/filter/
                            xtra = filterPath + parts.Last();
                        }
                    } else {
                        // Use full path
                        xtra = parts.Last();
                    }
                }
            }
            if (!string.IsNullOrEmpty(xtra)) {
                if (xtra.EndsWith("\"")) xtra = xtra.Substring(0,xtra.Length-1);
                if (!lines.Contains(xtra)) {
                    lines.Add(xtra);
                }
            }
        }

        /// <summary>
        /// Scans one queue's PPD, fills info and builds its temp tree under tmpDir. Returns false
        /// when the PPD is empty or no manufacturer can be found, leaving the caller to delete
        /// tmpDir.
        /// </summary>
        private static bool analyzePPD(PrinterDetails prt, string tmpDir, driverKey info)
        {
            //             driverpath = Mfg/<Name>/<ipp-version>/Contents/Resources/<ID.PPD>
            //             vendor = *Manufacturer = <vendor/brand of product>
            //             
            // ex:         *cupsManualCopies:  False
            //             *ModelNumber:       121
            //             *APPrinterModel:        "Canon iR1025/1023 UFR II Ver2.24"
            //             It seems to only contain /Library/Printers/<Manufacturer> path
            //             *cupsFilter:            "application/vnd.cups-raster 10 /Library/Printers/Canon/Pstoraster/pstoraster.bundle/Contents/MacOS/pstoraster"
            //             *ManualFeedTrayDuplex:  ManualFeed/LCT Front & Back
            //             *cupsFilter2:           "application/vnd.cups-raster 0 /usr/libexec/cups/filter/rastertopdf"
            //             *cupsFilter2:           "application/vnd.cups-raster 0 /usr/libexec/cups/filter/pwgtopdf"
            //             *CNE6854-02Y_UCF:       "/Library/Printers/Canon/Filter/"
            //             *FileVersion:           "2.15.0"
            // Needed: Latest version number found
            //         List of path to be included
            //         path to directory of executable

            if (prt.ppd.Count() == 0) {
                Log.Error("UploadDriverMac: PPD empty");
                return false;
            }
            List<string> ppdPaths = new List<string>();
            string manufacturer = string.Empty;
            string linePath;
            // Keys are tested independently, so one line can feed several fields, and a later line
            // with the same key overwrites the earlier value.
            foreach (string line in prt.ppd) {
                // The text of any line from /Library/Printers/ onward, with every quote removed,
                // becomes a path to copy, and its third segment becomes a provisional
                // manufacturer. Example: "/Library/Printers/Canon/Filter/" adds
                // /Library/Printers/Canon/Filter/ and sets Canon.
                if (line.Contains(libPath)) {
                    linePath = line.Substring(line.IndexOf(libPath));
                    Log.Debug(string.Format("UploadDriverMac: found line: {0}",linePath));
                    string[] parts = linePath.Split(dirSep,StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 2) {
                        if (info.manufacturer != parts[2]) {
                            // via filter, we take the one we find
                            Log.Debug(String.Format("UploadDriverMac: Manufacturer set to: {0}",parts[2]));
                            info.manufacturer = parts[2];
                        }
                    }
                    ppdPaths.Add(linePath.Replace("\"","")); 
                }
                
                if (line.Contains("*FileVersion:")) {
                    info.version = getValue(line);
                    info.version = removeLetters(info.version);
                }
                if (line.Contains("*1284DeviceID:")) {
                    info.ieee1284 = getValue(line);
                }
                if (line.Contains("*ModelName:")) {
                    info.name = getValue(line);
                }
                if (line.Contains("*PCFileName:")) {
                    info.ppdFileName = getValue(line);
                }
                if (line.Contains("*Manufacturer:")) {
                    manufacturer = getValue(line); // This is *Manufacturer
                }
                // *cupsFilter2 lines do not contain the text *cupsFilter: and are only picked up
                // by the /Library/Printers/ check above.
                if (line.Contains("*cupsFilter:")) {
                    analyzeFilterLine(line,ppdPaths);
                }
                if (line.Contains("*cupsPreFilter:")) {
                    analyzeFilterLine(line,ppdPaths);
                }
            }

            
            if (!string.IsNullOrEmpty(manufacturer)) {
                // It seems *Manufacturer is the only correct
                info.manufacturer = manufacturer;
            }

            // No reason to continue if we don't have a manufacturer
            if (string.IsNullOrEmpty(info.manufacturer)) {
                Log.Debug("UploadDriverMac: No manufacturer found, skipping");
                return false;
            }

            // The PPD is stored under a fixed PPDs/Contents/Resources folder, named after
            // *ModelName plus .PPD, or after *PCFileName when there is no model name.
            if (string.IsNullOrEmpty(info.name)) {
                info.driverpath = "/Library/Printers/PPDs/Contents/Resources/" + info.ppdFileName;
            } else {
                info.driverpath = "/Library/Printers/PPDs/Contents/Resources/" + info.name + ".PPD";
            }
            info.os = prt.driverInfo.operatingSystem;
            info.ppd  = prt.ppd;
            info.tmpDir = tmpDir;
            // Every key built here reports signed as true.
            info.isSigned = true;
            // The ppd is always added
            string tmpDirFile = info.driverpath.Substring(1);
            string tmpFullPath = Path.Combine(tmpDir,tmpDirFile);
            Directory.CreateDirectory(Path.GetDirectoryName(tmpFullPath));
            File.WriteAllLines(tmpFullPath, info.ppd);
            // Each collected path is copied if it exists. A directory is copied whole, and a file
            // is copied either as its enclosing bundle (see findUpPath) or alone; missing paths
            // are only logged.
            foreach (string ppdPath in ppdPaths) {
                if (Directory.Exists(ppdPath)) {
                    copyDir(tmpDir, ppdPath);
                } else if (File.Exists(ppdPath)) {
                    // it is a file. Let's find where it belongs
                    string newPath = findUpPath(ppdPath, info.manufacturer);
                    if (string.IsNullOrEmpty(newPath)) {
                        copyFile(tmpDir, ppdPath);
                    } else {
                        copyDir(tmpDir, newPath);
                    }
                } else {
                    Log.Debug(String.Format("UploadDriverMac: File/Dir not found: {0}", ppdPath));
                }
            }
            // ToLower makes the check case-insensitive, so XEROX and Xerox both match.
            if (info.manufacturer.ToLower() == "xerox") {
                // Some Xerox has a file placed here that must be added
                string xeroxXtraPath = "/Library/Frameworks/XeroxAnalytics.framework";
                if (Directory.Exists(xeroxXtraPath)) {
                    Log.Debug(String.Format("UploadDriverMac: Adding extra files: {0}",xeroxXtraPath));
                    copyDir(tmpDir,xeroxXtraPath);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh temp tree and fingerprint for every CUPS queue that is not a Torrario
        /// queue. Queues repeating an os, driverpath and version already listed, or whose hash is
        /// empty, are skipped, and their temp directories are deleted here.
        /// </summary>
        private static uploadDrivers getDrivers()
        {
            // Get all printers connected to Api
            List<PrinterDetails> printerList = Cups.getCupsPrinters().FindAll(new Predicate<PrinterDetails>(p => !p.isTorrarioQueue) );
            uploadDrivers driversToUpload = new uploadDrivers();

            foreach (var printer in printerList) {
                try {
                    // Each queue gets its own random directory under the secure temp path, so
                    // trees of different queues never mix.
                    string tmpDir = Path.Combine(SecureTempManager.GetTempPath(),Path.GetRandomFileName());
                    Directory.CreateDirectory(tmpDir);
                    Log.Info(String.Format("UploadDriverMacNew: testing printer {0}, tmpDir: {1}",printer.name,tmpDir));
                    driverKey info = new driverKey();
                    if (!analyzePPD(printer, tmpDir, info)) {
                        Directory.Delete(tmpDir, true);
                        continue;
                    }
                    // Assumes os and driverpath are non-null on every stored key. version stays
                    // null when the PPD has no *FileVersion.
                    if (!driversToUpload.driverkeys.Exists(new Predicate<driverKey>(d => (d.os.Equals(info.os) && d.driverpath.Equals(info.driverpath) && string.Equals(d.version, info.version)))))
                    {
                        // Only the first queue with a given os, driverpath and version gets a hash
                        // computed, so queues sharing one driver produce one key.
                        info.sha256Hash = getHashMac(tmpDir);
                        if (!string.IsNullOrEmpty(info.sha256Hash))
                        {
                            driversToUpload.driverkeys.Add(info);
                            Log.Info($"UploadDriverNew: PQ: {printer.name}, Check for {info.driverpath}, {info.version}, {info.sha256Hash}");
                        }
                    }
                    // Contains compares references, so this deletes the tree of any queue whose
                    // own key was not stored, whether it was a duplicate or had an empty hash.
                    if (!driversToUpload.driverkeys.Contains(info)) DeleteDriverTemp(tmpDir);
                } catch (Exception e) {
                    // A failure on one queue is logged, and the loop continues with the next.
                    Log.Error("UploadDriversMac: Exception, {0}", e);
                }
            }
            return driversToUpload;
        }

        /// <summary>
        /// Posts every collected key to the driverUpload URL from the configuration and returns its
        /// status, or OK when no key was found and nothing was sent. The temp trees are deleted in
        /// every case, since only the keys are sent here.
        /// </summary>
        public static HttpStatusCode getUploadDrivers()
        {
            ServerComm.srvResponse r = null;
            uploadDrivers driversToUpload = getDrivers();

            if (driversToUpload.driverkeys.Count() > 0) {
                string json = JsonConvert.SerializeObject(driversToUpload);
                r = ServerComm.srvComm(ConfigInfoUtils.getConfiguration().driverUpload, false, false, string.Empty, json, true, "POST",null,ServerComm.patchContent.NotPatched, false, false);
                if (r.StatusCode != HttpStatusCode.OK) {
                    Log.Error(String.Format("UploadDriverMac: Upload drivers found, response, cc: {0}",r.StatusCode));
                }
            }
            foreach (driverKey d in driversToUpload.driverkeys) DeleteDriverTemp(d.tmpDir);
            if (r != null) {
                return r.StatusCode;
            }
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Handles a server request for one driver. Rebuilds all keys from scratch and picks the
        /// first whose driverpath contains dk.driverpath and whose version and os equal dk's. The
        /// dk hash is logged but not compared. Every temp tree built for the search is deleted
        /// before returning, whether the upload succeeds, fails or finds no match.
        /// </summary>
        public static DefaultValues.ErrorCodes sendDriver(driverKey dk, string uploadUrl, string finishDriverUpload, Dictionary<string,string> uploadHeaders)
        {
            DefaultValues.ErrorCodes r = ErrorCodes.NO_ERROR;
            uploadDrivers driversToUpload = getDrivers();
            Log.Info($"UploadDriverMac: sendDriver {dk.driverpath}, {dk.version}, {dk.sha256Hash}");

            driverKey info;
            info = driversToUpload.driverkeys.Find(new Predicate<driverKey>(d => d.driverpath.Contains(dk.driverpath) && string.Equals(d.version, dk.version) && d.os.Equals(dk.os)));
            if (info == null) {
                foreach (driverKey d in driversToUpload.driverkeys) DeleteDriverTemp(d.tmpDir);
                return DefaultValues.ErrorCodes.NO_DRIVER_FOUND;
            }

            if (!uploadDriversX(info, uploadUrl, finishDriverUpload, uploadHeaders)) {
                Log.Info("UploadDriversMac: Failed to send driver");
                r = ErrorCodes.UPLOAD_DRIVER_FAILED;
            } else {
                Log.Info("UploadDriversMac: Done");
            }
            foreach (driverKey d in driversToUpload.driverkeys) DeleteDriverTemp(d.tmpDir);
            return r;
        }

        /// <summary>
        /// Copies the fields the finish call needs from a key into a ppdInfo with one device entry;
        /// a null or empty IEEE 1284 id leaves ieee1284Ids empty.
        /// </summary>
        private static ppdInfo getDriverInfo(driverKey drv)
        {
            ppdInfo ppdInfoData = new ppdInfo();

            dvrInfo devices = new dvrInfo();
            if (!string.IsNullOrEmpty(drv.ieee1284)) {
                devices.ieee1284Ids.Add(drv.ieee1284);
            }
            devices.name = drv.name;
            // Have to follow the WIndows standard for the ppd upload
            ppdInfoData.version = drv.version;
            ppdInfoData.driverpath = drv.driverpath;
            ppdInfoData.os = drv.os;
            ppdInfoData.vendor = drv.manufacturer;
            ppdInfoData.signed = drv.isSigned;
            ppdInfoData.devices.Add(devices);
            
            return ppdInfoData;
        }
        
        /// <summary>
        /// Zips the temp tree at ppdPath and returns a fileInfoSha256 whose name is the zip path,
        /// or empty if the zip could not be written. A __Files__ manifest with each file's relative
        /// name, accessRights and name hash is written into the tree first. It must exist before
        /// the zip loop, since makeSha256 already put its path in the list of files to zip.
        /// </summary>
        private static fileInfoSha256 makeDriverZip(string ppdPath)
        {
            string pp = ppdPath + dirSep;
         
            List<fileInfoSha256> removePathPpdFiles = new List<fileInfoSha256>();
            // Passing a list makes makeSha256 fill it with one entry per file, reused for both the
            // manifest and the zip contents.
            fileInfoSha256 shaResult = makeSha256(pp, removePathPpdFiles);

            List<fileInfoSha256> copy = new List<fileInfoSha256>();
            foreach (fileInfoSha256 c in removePathPpdFiles)
            {
                fileInfoSha256 fs = new fileInfoSha256();
                // Manifest names and zip entry paths are made relative by removing the ppdPath/
                // prefix.
                fs.name = c.name.Replace(pp, "");
                fs.accessRights = c.accessRights;
                fs.sha256Str = c.sha256Str;
                copy.Add(fs);
            }
            string files = JsonConvert.SerializeObject(copy);
            File.WriteAllText(Path.Combine(pp, "__Files__"), files);

            string zipPath = SecureTempManager.GetTempFileName();
            shaResult.name = zipPath;
            
            try
            {
                using (System.IO.FileStream fs = File.OpenWrite(zipPath))
                {
                    using (var zipWriter = WriterFactory.Open(fs, ArchiveType.Zip, CompressionType.Deflate))
                    {
                        foreach (fileInfoSha256 fi in removePathPpdFiles)
                        {
                            try
                            {
                                string filePath = fi.name.Replace(pp, "");
                                zipWriter.Write(filePath, fi.name);
                            }
                            catch (System.Exception)
                            {
                                // A file that cannot be added is logged and left out, and the zip
                                // is still treated as complete.
                                Log.Error("UploadDriverMac: Zip Writer failed for {0}.", fi.name);
                            }
                        }
                    }
                }
            } catch (System.Exception e) {
                Log.Error("uploadDriversMac: Zip Writer failed.");
                Log.Error("uploadDriversMac: Exception", e);
                // uploadDriversX checks for this empty name to detect a failed zip.
                shaResult.name = string.Empty;
            }
            return shaResult;
        }

        /// <summary>
        /// PUTs the zip at result.name to url with the given headers and returns true only for one
        /// of the statuses listed below; any exception, such as the zip not opening, also returns
        /// false.
        /// </summary>
        private static bool uploadDriverZip(ppdInfo inf, fileInfoSha256 result, string url, Dictionary<string,string> headers)
        {
            bool done = false;

            try {
                using (System.IO.FileStream f = new(result.name, FileMode.Open, FileAccess.Read)) {
                    ServerComm.srvResponse r;
                    
                    r = ServerComm.srvUploadFileAWSorGoogle(url, headers, f, f.Length, "PUT");
                    HttpStatusCode cc = r.StatusCode;
                    
                    // A status outside 200, 201, 202 and 204 is reported to the server and done
                    // stays false, so the finish call is skipped.
                    if ((cc != HttpStatusCode.OK) && (cc != HttpStatusCode.NoContent) && (cc != HttpStatusCode.Accepted) && (cc != HttpStatusCode.Created)) {
                        Log.Error("uploadDriversMac: Upload of driver failed. cc: {0}", cc);
                        var er = new ServerComm.ErrorContent("UploadDriver Service", r.StatusCode, ErrorCodes.UPLOAD_DRIVER_FAILED, String.Format("Not able to upload driver: {0}", inf.driverpath));
                        er.send();
                    } else {
                        done = true;
                    }
                }
            } catch (System.Exception e) {
                Log.Error("uploadDriversMac: Upload of driver failed. ex: {0}",e.Message);
            }
            return done;
        }

        /// <summary>
        /// Uploads one key in order: build the finish record, zip tmpDir, PUT the zip, delete the
        /// zip, then POST the record as JSON to finish. Returns true only if the zip was sent and
        /// the finish call answers 200 OK; any other status from the finish call counts as failure.
        /// </summary>
        public static bool uploadDriversX(driverKey dk, string url, string finish, Dictionary<string,string> headers)
        {
            // If we don't have driver, it is probably not install because the printer is no longer used
            Log.Info("UploadDriverMacNew: Uploading driver from: {0}",dk.tmpDir);
            if (string.IsNullOrEmpty(dk.tmpDir)) return false;

            Log.Info("UploadDriverMacNew: Getting driver info");
            ppdInfo inf = getDriverInfo(dk);

            Log.Info("UploadDriverMac: Making driver ZIP");
            fileInfoSha256 shaResult = makeDriverZip(dk.tmpDir);
            if (string.IsNullOrEmpty(shaResult.name)) {
                return false;
            }

            Log.Info($"UploadDriverMacNew: Uploading driver, Zip: {shaResult.name}");
            bool zipSent = uploadDriverZip(inf, shaResult, url, headers);
            // The zip is deleted whether or not the upload worked; a failed delete is logged and
            // does not change the result.
            try { File.Delete(shaResult.name); } catch (Exception exc) { Log.Error("UploadDriversMac: Failed to delete zip {0}: {1}", shaResult.name, exc.Message); }
            if (!zipSent) {
                return false;
            }

            string json = JsonConvert.SerializeObject(inf);
            Log.Debug($"UploadDriverMacNew: Finish JSON: {json}");

            if (ServerComm.srvComm(finish, false, false, string.Empty, json, true, "POST",null,ServerComm.patchContent.NotPatched, false, false).StatusCode != HttpStatusCode.OK) {
                return false;
            }
            return true;
        }
        
        
        /// <summary>
        /// Deletes a temp tree recursively. Null, empty or missing paths do nothing, and errors are
        /// only logged, so cleanup never throws.
        /// </summary>
        private static void DeleteDriverTemp(string path) {
            try {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) {
                    Directory.Delete(path, true);
                }
            } catch (Exception exc) {
                Log.Error("UploadDriversMac: Failed to clean up driver temp {0}: {1}", path, exc.Message);
            }
        }

        /// <summary>
        /// Recursively appends every file below dir to files, deeper directories before the files
        /// of dir itself, filling only name. An exception stops the walk of the directory where it
        /// occurs and keeps the entries gathered so far.
        /// </summary>
        private static void FindAllFilesSha256(string dir, List<fileInfoSha256> files) {
            try {
                if (Directory.GetDirectories(dir).Count() > 0) {
                    foreach (string d in Directory.GetDirectories(dir)) {
                        FindAllFilesSha256(d, files);
                    }
                }
                foreach (string f in Directory.GetFiles(dir, "*.*")) {
                    fileInfoSha256 fs = new fileInfoSha256();
                    fs.name = f;
                    files.Add(fs);
                }
            } catch (Exception e) {
                Log.Error("UploadDriversMac: FindAllFiles exception {0}", e.Message);
            }
        }

        /// <summary>
        /// Sets each entry's sha256 and sha256Str to the hash of its path relative to dir, not of
        /// its contents, then hands the list to macFileAccess.getFileStat. Example: with dir
        /// /tmp/x, the file /tmp/x/Library/Printers/PPDs/Contents/Resources/A.PPD is hashed as the
        /// UTF-8 text Library/Printers/PPDs/Contents/Resources/A.PPD.
        /// </summary>
        private static void CalcSha256(string dir, List<fileInfoSha256> files) {
            try {
                string pp = dir;
                // A trailing slash is added when missing, so the relative names do not start with
                // one.
                if (dir[dir.Length-1] != dirSep) {
                    pp = dir + dirSep; // We want the files to have the names like Resource/ etc.
                }
                foreach (fileInfoSha256 fn in files) {
                    string fp = fn.name.Replace(pp,"");
                    // Calculate the sha256 of the name
                    using(SHA256 name256 = SHA256.Create()) {
                        fn.sha256 = name256.ComputeHash(Encoding.UTF8.GetBytes(fp));
                    }
                    StringBuilder sb1 = new StringBuilder();
                    for (int i = 0; i < fn.sha256.Length; i++)
                    {
                        sb1.Append(fn.sha256[i].ToString("X2"));
                    }
                    fn.sha256Str = sb1.ToString();
                }
                macFileAccess.getFileStat(files);
            } catch (Exception e) {
                Log.Error("UploadDriversMac: FindAllFiles exception {0}", e.Message);
            }
	    }
        /// <summary>
        /// Hashes a file's contents instead of its name and stores both the byte and hex forms;
        /// errors are only logged.
        /// </summary>
        private static void CalcFileSha256(fileInfoSha256 fn, List<fileInfoSha256> files) {
            try {
                // Now we calculate if it is a file 
                using(SHA256 data256 = SHA256.Create()) {
                    using(FileStream data = File.OpenRead(fn.name)) {
                        fn.sha256 = data256.ComputeHash(data);
                    }
                }
                StringBuilder sb2 = new StringBuilder();
                for (int i = 0; i < fn.sha256.Length; i++)
                {
                    sb2.Append(fn.sha256[i].ToString("X2"));
                }
                fn.sha256Str = sb2.ToString();
            } catch (Exception e) {
                Log.Error("UploadDriversMac: FindAllFiles exception {0}", e.Message);
            }
	    }

        /// <summary>
        /// Orders entries by comparing their name hashes byte by byte, so the order, and with it
        /// the fingerprint, does not depend on the order in which the file system lists files.
        /// </summary>
        private static void SortSha256(List<fileInfoSha256> fl)
        {
            fl.Sort(new Comparison<fileInfoSha256>(delegate(fileInfoSha256 fi1, fileInfoSha256 fi2)
            {
                if (fi1 == null) return -1;
                if (fi2 == null) return -1;

                for (int i = 0; i < Math.Min(fi1.sha256.Length, fi2.sha256.Length); i++)
                {
                    if (fi1.sha256[i] < fi2.sha256[i]) return -1;
                    if (fi1.sha256[i] > fi2.sha256[i]) return 1;
                }
                return 0;
            }));
        }

        /// <summary>
        /// Computes a tree fingerprint. Each file's relative-name hash, plus one for a __Files__
        /// entry, is sorted and concatenated as hex, then hashed again with SHA-256. Only names
        /// take part, so editing a file's contents without renaming it leaves the fingerprint
        /// unchanged. If files is given, it receives the per-file entries; the result carries only
        /// sha256.
        /// </summary>
        private static fileInfoSha256 makeSha256(string dir, List<fileInfoSha256> files = null) {
            // Create a sha256 for the full /Library/Printers part. Only be used internally
            if (files == null) {
                files = new List<fileInfoSha256>();
            }
            FindAllFilesSha256(dir, files);
            // The entry is added whether or not __Files__ exists yet, which puts the manifest that
            // makeDriverZip writes later into its list of files to zip.
            files.Add(new fileInfoSha256
            {
                name = Path.Combine(dir, "__Files__")
            });
            CalcSha256(dir, files);
            SortSha256(files);
            fileInfoSha256 shaResult = new fileInfoSha256();

            string allNameHashes = string.Empty;
            foreach (fileInfoSha256 fi in files)
            {
                // Example: two files plus the __Files__ entry give 192 uppercase hex characters,
                // hashed as UTF-8 below.
                allNameHashes += fi.sha256Str;
            }

            using (SHA256 name256 = SHA256.Create())
            {
                shaResult.sha256 = name256.ComputeHash(Encoding.UTF8.GetBytes(allNameHashes));
            }
            return shaResult;
        }
    }
}

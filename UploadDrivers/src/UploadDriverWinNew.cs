/*
 * Finds printer queues whose drivers fail a "prn" file-name check, fingerprints each driver's
 * folder with SHA-256, and handles the server exchange that decides which of those drivers get
 * uploaded. getDrivers builds the candidate list. getUploadDrivers posts it to the configured
 * driverUpload endpoint. sendDriver rebuilds the list, matches the key the caller passes back, and
 * hands it to uploadDriversX. That method zips the driver folder, uploads the zip to the given URL
 * with the given headers, deletes the zip and posts the driver's inf details to the finish URL.
 * The fingerprint hashes the relative paths of all files plus the contents of .cat and .inf files,
 * so it does not depend on where the driver sits on the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using static ConfigurationUtils.ConfigInfoUtils;
using InstallerUtils;
using static NetworkUtils.GetDriverDetails;
using static PixDefault.DefaultValues;
using static PrinterInformation.PrinterInfo;
using static ServerCommunication.ServerComm;
using static SimpleLog.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Archives;
using SharpCompress.Writers;
using SharpCompress.Common;
using static ConfigurationUtils.PrinterInfoUtils;
using static SecureTempManagement.SecureTempManager;
using SecureTempManagement;


namespace UploadDrivers
{
    [SupportedOSPlatform("windows")]
    public class UploadDriverWinNew
    {
        /// <summary>
        /// Returns the fingerprint of the folder holding driverInf as 64 uppercase hex characters.
        /// Returns an empty string when makeSha256 finds no .cat or .inf file there; callers treat
        /// that as "skip this driver".
        /// </summary>
        public static string getHash(string driverInf)
        {
            string hash = string.Empty;

            fileInfoSha256 result = makeSha256(Path.GetDirectoryName(driverInf));
            if (result != null)
            {
                StringBuilder hashStr = new StringBuilder();
                for (int i = 0; i < result.sha256.Length; i++)
                {
                    hashStr.Append(result.sha256[i].ToString("X2"));
                }
                hash = hashStr.ToString();
            }
            else 
            {
                Debug("UploadDriver: Skipping driver, no .CAT file. drv: {0}", driverInf);
            }
            return hash; 
        }

        /// <summary>
        /// Builds the set of driver keys to report. Only printers whose status ends as
        /// violitedDriver contribute a key, and only when their folder yields a non-empty hash.
        /// </summary>
        private static uploadDrivers getDrivers()
        {
            uploadDrivers ud = new uploadDrivers();
            List<PrinterInformation.QueueInfo> qs = getAllQueues(true);
            List<PrinterInformation.PrinterDetails> printers = new List<PrinterInformation.PrinterDetails>();
            foreach (PrinterInformation.QueueInfo item in qs)
            {
                // Freedom printers are never checked or reported.
                if (item.printer != null && item.printer.type == PrinterInformation.printerType.Freedom)
                {
                    Info("UploadDriverNew: skipping freedom printer {0}", item.name);
                    continue;
                }
                Info("UploadDriverNew: adding printer {0}", item.name);

                printers.Add(new PrinterInformation.PrinterDetails(item, true));
            }
            foreach (PrinterInformation.PrinterDetails p in printers)
            {
                if (p.driverInfo != null)
                {
                    // The lookup is by driver name, so one printer can match several installed
                    // driver entries, for example one per OS or version.
                    List<PrinterInformation.DriverInfo> diAll = getDriverInfoALL(p.driverInfo.name);
                    if (diAll.Count > 0)
                    {
                        // Any match first marks the printer invalidDriver. The inner loop then
                        // upgrades it to violitedDriver if any matched entry's file name lacks the
                        // "prn" prefix. For example, "C:\x\prnhp001.inf" keeps invalidDriver, but
                        // "C:\x\hpcu.inf" becomes violitedDriver. The check is case-sensitive. A
                        // printer with driverInfo but no matches keeps whatever status
                        // PrinterDetails gave it.
                        p.status = PrinterInformation.PrinterStatus.invalidDriver;
                        foreach (PrinterInformation.DriverInfo di in diAll)
                        {
                            if (!di.driverpath.Split(@"\").Last().StartsWith("prn"))
                            {
                                p.status = PrinterInformation.PrinterStatus.violitedDriver;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    p.status = PrinterInformation.PrinterStatus.noDriver;
                }
            }
            foreach (PrinterInformation.PrinterDetails item in printers.Where(p => p.status == PrinterInformation.PrinterStatus.violitedDriver).ToArray())
            {
                if (item.driverInfo != null) {
                    driverKey info = new driverKey();
                    info.driverpath = item.driverInfo.driverpath;
                    info.version = item.driverInfo.version;
                    info.os = item.driverInfo.operatingSystem;
                    
                    // Several queues can share one driver. Keys are de-duplicated on os, path and
                    // version before hashing, so each driver folder is hashed at most once per
                    // call.
                    if (ud.driverkeys.Exists(d => d.os.Equals(info.os) && d.driverpath.Equals(info.driverpath) && d.version.Equals(info.version)) == false)
                    {
                        info.sha256Hash = getHash(item.driverInfo.driverpath);
                        if (!string.IsNullOrEmpty(info.sha256Hash))
                        {
                            ud.driverkeys.Add(info);
                            Info("UploadDriverNew: PQ: {0}, Check for {1}, {2}, {3}",item.name, info.driverpath, info.version, info.sha256Hash);
                        }
                    }


                }

            }
            return ud;
        }


        /// <summary>
        /// Reports the candidate drivers to the server in one JSON post. It returns OK without
        /// contacting the server when there are none; otherwise it returns the server's status.
        /// </summary>
        public static System.Net.HttpStatusCode getUploadDrivers()
        {
            srvResponse response = null;
            uploadDrivers ud = getDrivers();
                
            // Check for driverKeys to check at server then upload
            if (ud.driverkeys.Count() > 0)
            {
                // Just use filename for the server
                foreach (var dk in ud.driverkeys)
                {
                    if (!string.IsNullOrEmpty(dk.driverpath))
                    {
                        // Only the file name is sent. sendDriver later matches the server's key
                        // back to a full local path with Contains, so the full path must not be
                        // needed from the server.
                        dk.driverpath = Path.GetFileName(dk.driverpath);
                    }
                }

                string sa = JsonConvert.SerializeObject(ud);
                response = srvComm(getConfiguration().driverUpload, false, false, string.Empty, sa);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Error("UploadDriverNew: response, cc: {0}", response.StatusCode);
                }
            }
            
            // response is null only when no keys were found, so an empty list reads as success.
            return response != null ? response.StatusCode : HttpStatusCode.OK;
        }

        /// <summary>
        /// Uses a driver key returned by the server, which holds the bare file name, to upload that
        /// driver. getDrivers runs again to recover the full local path, so a driver removed since
        /// getUploadDrivers gives DriverInfoNotFound.
        /// </summary>
        public static PixDefault.DefaultValues.ErrorCodes sendDriver(driverKey dk, string uploadUrl, string finishDriverUpload, Dictionary<string, string> uploadHeaders)
        {
            
            PixDefault.DefaultValues.ErrorCodes rc = PixDefault.DefaultValues.ErrorCodes.NoError;
            uploadDrivers ud = getDrivers();
            Info("UploadDriverNew: sendDriver {0}, {1}, {2}", dk.driverpath, dk.version, dk.sha256Hash);

            // dk.driverpath holds only the file name, so Contains finds the local key whose full
            // path includes it; version and os must match exactly. The first match in list order
            // wins.
            driverKey? findDrvkey = ud.driverkeys.Find(d => d.driverpath.Contains(dk.driverpath) && d.version.Equals(dk.version) && d.os.Equals(dk.os));
            if (findDrvkey == null)
            {
                return PixDefault.DefaultValues.ErrorCodes.DriverInfoNotFound;
            }
            if (!uploadDriversX(findDrvkey, uploadUrl, finishDriverUpload, uploadHeaders))
            {
                Info("UploadDriversNew: Failed");
                rc = PixDefault.DefaultValues.ErrorCodes.DriverUploadFailed;
            }
            else
            {
                Info("UploadDriversNew: Done");
            }
            return rc;
        }

        /// <summary>
        /// Zips every file under the folder of infPath into a temp file. It returns the folder
        /// fingerprint with name set to the zip path, or with name empty if the archive could not
        /// be written.
        /// </summary>
        private static fileInfoSha256 makeDriverZip(string infPath)
        {
            string dirpath = System.IO.Path.GetDirectoryName(infPath);
            List<fileInfoSha256> files = new List<fileInfoSha256>();
            // Passing files lets makeSha256 fill the list with every file it found, so the zip
            // holds exactly the files that were hashed.
            fileInfoSha256 hashresult = makeSha256(dirpath, files);

            string zipdest = GetTempFileName();
            hashresult.name = zipdest;

            try
            {
                using (Stream stream = System.IO.File.OpenWrite(zipdest))
                using (var writer = WriterFactory.Open(stream, ArchiveType.Zip, CompressionType.Deflate))
                    foreach (fileInfoSha256 fn in files)
                    {
                        try
                        {
                            // Entry names are paths relative to the driver folder. For example,
                            // folder "C:\d" and file "C:\d\sub\a.dll" give the entry "\sub\a.dll".
                            writer.Write(fn.name.Substring(dirpath.Length), fn.name);
                        }
                        catch (Exception )
                        {
                            // A file that cannot be added is logged and left out, and the rest of
                            // the zip is still written. The fingerprint still covers that file.
                            Debug("UploadDriversNew: Zip Writer failed for {0}.", fn.name);
                        }
                    }
            }
            catch (System.Exception ex)
            {
                Debug("uploadDriversNew: Zip Writer failed. ex: {0}", ex);
                // An empty name is the failure signal that uploadDriversX checks.
                hashresult.name = string.Empty;
            }
            return hashresult;
        }

        /// <summary>
        /// Streams the zip at result.name to url with the given headers and its exact length. On a
        /// rejected upload it also sends an ErrorContent report naming the driver path. Exceptions
        /// are logged and give false.
        /// </summary>
        private static bool uploadDriverZip(infInfo inf, fileInfoSha256 result, string url, Dictionary<string, string> headers)
        {
            bool retval = false;
            try
            {
                using (FileStream zipFile = new FileStream(result.name, FileMode.Open, FileAccess.Read))
                {
                    srvResponse uploadresult = srvUploadFileAWSorGoogle(url, headers, zipFile, zipFile.Length);
                    HttpStatusCode statuscode = uploadresult.StatusCode;
                    // The upload counts as failed only when no JSON body came back and the status
                    // is not OK, NoContent, Accepted or Created. A response with a JSON body
                    // counts as success whatever its status.
                    if (uploadresult.JSON == null && statuscode != System.Net.HttpStatusCode.OK && statuscode != System.Net.HttpStatusCode.NoContent && statuscode != System.Net.HttpStatusCode.Accepted && statuscode != HttpStatusCode.Created)
                    {
                        Debug("uploadDriversNew: Upload of driver failed.");
                        new ErrorContent("UploadDriver Service", uploadresult.StatusCode, ErrorCodes.DriverUploadFailed,
                            String.Format("Not able to upload driver: {0}", inf.driverpath)).send();
                    }
                    else
                    {
                        retval = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Error("uploadDriversNew: Upload of driver failed. ex: {0}", ex.Message);
            }
            return retval;
        }

        /// <summary>
        /// Runs the full upload of one driver key and returns true only if every step succeeds.
        /// dk.driverpath must be a full path to the driver's inf, because the zip is built from its
        /// folder.
        /// </summary>
        public static bool uploadDriversX(driverKey dk, string? url, string? finish, Dictionary<string, string> headers)
        {


            Info("UploadDriverNew: Uploading driver from: {0}", dk.driverpath);
            if (string.IsNullOrEmpty(dk.driverpath))
            {
                return false;
            }

            Info("UploadDriverNew: Getting driver info");
            // The inf details read here become the body of the finish call, so they are corrected
            // from the key first.
            infInfo inf = getDriverInfo(dk.driverpath, true);
            // Write version and os back to inf
            if (!string.IsNullOrEmpty(inf.version) && !inf.version.Equals(dk.version))
            {
                Info("UploadDriverNew: Driver with two versions, {0}, {1}", inf.version, dk.version);
                // When the inf's own version disagrees with the key, the key's version wins, so
                // the server receives the version it asked for.
                inf.version = dk.version;
            }
            inf.os = dk.os;
            // Zip the driver dir
            Info("UploadDriverNew: Making driver ZIP");
            fileInfoSha256 hashresult = makeDriverZip(dk.driverpath);
            if (string.IsNullOrEmpty(hashresult.name))
            {
                return false;
            }

            Info("UploadDriverNew: Uploading driver, Zip: {0}", hashresult.name);
            bool uploadResult = uploadDriverZip(inf, hashresult, url, headers);
            // The temp zip is deleted after any upload attempt, whether it succeeded or not.
            // uploadDriverZip catches its own exceptions, so this line is always reached once a
            // zip exists.
            System.IO.File.Delete(hashresult.name);
            if (uploadResult == false)
            {
                return false;
            }

            // tell Server Done!
            string json = JsonConvert.SerializeObject(inf);
            // The server must answer OK to the finish call; any other status makes the whole
            // upload fail even though the zip was sent.
            if (srvComm(finish, false, false, string.Empty, json).StatusCode != System.Net.HttpStatusCode.OK)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes a directory tree recursively. A missing or empty path does nothing, and any
        /// error is logged instead of thrown.
        /// </summary>
        private static void DeleteDriverTemp(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (System.Exception ex)
            {
                Error("UploadDriverNew: Failed to clean up driver temp: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Depth-first walk that appends every file path under dir to files. Files in subfolders
        /// are added before the files of the folder itself. An exception stops the listing of that
        /// folder and is logged, but files already added stay in the list.
        /// </summary>
        static void FindAllFilesSha256(string dir, List<fileInfoSha256> files)
        {
            try
            {
                if (Directory.GetDirectories(dir).Count() > 0)
                {
                    foreach (string subdir in Directory.GetDirectories(dir))
                    {
                        FindAllFilesSha256(subdir, files);
                    }
                }

                // add files in this directory 
                foreach (string file in Directory.GetFiles(dir, "*.*"))
                {
                    fileInfoSha256 fn = new fileInfoSha256();
                    fn.name = file;
                    files.Add(fn);
                }
            }
            catch (System.Exception ex)
            {
                Error("UploadDriversNew: FindAllFiles exception", ex.Message);
            }
        }
        /// <summary>
        /// Gives every file a hash of its path relative to dir rather than of its contents. For
        /// example, "C:\d\sub\a.dll" with dir "C:\d" hashes the string "sub\a.dll", so renaming,
        /// adding or removing any file changes the fingerprint.
        /// </summary>
        static void CalcSha256(string dir, List<fileInfoSha256> files)
        {
            try
            {
                foreach (fileInfoSha256 fn in files)
                {
                    // make a file name that is just driver dir, no machine info
                    string stripdir = fn.name.Replace(dir + "\\", "");

                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        fn.sha256 = mySHA256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(stripdir));
                    }
                    // Convert byte array to a string   
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < fn.sha256.Length; i++)
                    {
                        builder.Append(fn.sha256[i].ToString("X2"));
                    }
                    fn.sha256Str = builder.ToString();
                }
            }
            catch (System.Exception ex)
            {
                Error("UploadDriversNew: FindAllFiles exception", ex.Message);
            }
        }
        /// <summary>
        /// Replaces a file's name-based hash with the SHA-256 of its contents. If reading fails,
        /// the error is logged and the earlier name-based hash stays.
        /// </summary>
        static void CalcFileSha256(fileInfoSha256 fn, List<fileInfoSha256> files)
        {
            try
            {
                using (SHA256 mySHA256 = SHA256.Create())
                {
                    using (FileStream filestream = File.OpenRead(fn.name))
                    {
                        fn.sha256 = mySHA256.ComputeHash(filestream);
                    }
                }
                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < fn.sha256.Length; i++)
                {
                    builder.Append(fn.sha256[i].ToString("X2"));
                }
                fn.sha256Str = builder.ToString();
            }
            catch (System.Exception ex)
            {
                Error("UploadDriversNew: FindAllFiles exception", ex.Message);
            }
        }

        /// <summary>
        /// Orders entries by their hash bytes. Directory listing order then has no effect on the
        /// concatenated string that makeSha256 hashes.
        /// </summary>
        static void SortSha256(List<fileInfoSha256> fl)
        {
            fl.Sort((fi1, fi2) =>
            {
                if (fi1 == null)
                {
                    return -1;
                }
                if (fi2 == null)
                {
                    return -1;
                }
                for (int i = 0; i < Math.Min(fi1.sha256.Length, fi2.sha256.Length); i++)
                {
                    if (fi1.sha256[i] < fi2.sha256[i])
                    {
                        return -1;
                    }
                    if (fi1.sha256[i] > fi2.sha256[i])
                    {
                        return 1;
                    }
                }
                return 0;
            });
        }


        /// <summary>
        /// Computes the folder fingerprint, or null when the folder has neither a .cat nor an .inf
        /// file. The result carries only sha256; name is left for the caller. When a list is passed
        /// in, it is filled with every file found.
        /// </summary>
        private static fileInfoSha256? makeSha256(string dir, List<fileInfoSha256> files = null)
        {
            if (files == null)
            {
                files = new List<fileInfoSha256>();
            }

            FindAllFilesSha256(dir, files);
            // Need an inf or cat file for identity
            if (!(files.Exists(f => { return f.name.ToLower().EndsWith(".cat"); }) || files.Exists(f => f.name.ToLower().EndsWith(".inf"))))
            {
                return null;
            }
            List<fileInfoSha256> catfiles = files.FindAll(f => { return f.name.ToLower().EndsWith(".cat"); });
            List<fileInfoSha256> inffiles = files.FindAll(f => { return f.name.ToLower().EndsWith(".inf"); });
            // Order matters here. All files first get path-based hashes, then .cat and .inf files
            // are overwritten with content hashes. As a result, content changes count only for
            // those two types.
            CalcSha256(dir, files);
            foreach (fileInfoSha256 fn in catfiles)
            {
                CalcFileSha256(fn, files);
            }
            foreach (fileInfoSha256 fn in inffiles)
            {
                CalcFileSha256(fn, files);
            }

            // sort all files by sha256 so order does not matter for sha256 result
            SortSha256(files);

            fileInfoSha256 result = new fileInfoSha256();
            string strb = string.Empty;
            foreach (fileInfoSha256 f in files)
            {
                // Concatenates the hex hashes in sorted order; for example, "01…" then "AB…" gives
                // "01…AB…". That string's UTF-8 bytes are then hashed into the single folder hash.
                strb += f.sha256Str;
            }
            using (SHA256 mySHA256 = SHA256.Create())
            {
                result.sha256 = mySHA256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(strb));
            }

            return result;
        }
    }
}

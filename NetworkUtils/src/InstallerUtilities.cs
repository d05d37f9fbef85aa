/*
 * Helpers for installing and updating. They cover version comparison, directory copies that carry
 * macOS symbolic links as placeholder files, waits on files and lock checks, downloads, finding
 * inf files on disk or in the Windows driver store, print spooler control, and small stream,
 * plist, query-string and cloning utilities. Finding an inf in the driver store parses each
 * candidate with GetDriverDetails.getDriverInfo and ranks candidates with compareVersions.
 * Symbolic links move in three steps: CopyAll with testSymbolicLinks writes "$#$name$#$target"
 * placeholders, a later CopyAll with a symFiles list records the copied placeholders, and
 * createSymbolicLinks turns them back into links. Both spooler methods lock the same syncObj, so a
 * restart and a start never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.ServiceProcess;
using System.Runtime.Versioning;

namespace NetworkUtils
{
    public static class InstallerUtilities
    {
        /// <summary>
        /// Lock shared by RestartSpooler and RestartSpoolerIfNeeded.
        /// </summary>
        private static object syncObj = new object();

        /// <summary>
        /// Returns 1 when b is the higher version, -1 when a is higher, and 0 when the parts both
        /// have are equal. Parts are dot-separated integers compared left to right. For "1.2.9"
        /// against "1.2.10", the compare stops at 9 &lt; 10 and returns 1. "1.2" against "1.2.0"
        /// returns 0 because only two parts are compared. A null argument throws ArgumentException.
        /// </summary>
        public static int compareVersions(string a, string b)
        {
            List<int> aParts = new List<int>();
            List<int> bParts = new List<int>();
            if (a == null || b == null)
            {
                throw new ArgumentException(String.Format("CompareVersion: Error parsing version numbers. a: {0}, b: {1}", a, b));
            }
            // Both strings are parsed in one try block. A non-numeric part is logged and parsing
            // stops there: parts already read are kept, and a failure in a leaves bParts empty.
            try
            {
                foreach( string s in a.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                    aParts.Add(int.Parse(s));
                foreach (string s in b.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                    bParts.Add(int.Parse(s));
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CompareVersion: Error parsing version numbers. a: {0}, b: {1}, ex: {2}", a, b, ex.Message);
            }

            // An empty list ranks lowest, so an empty a against a non-empty b returns 1.
            // FindInfPathStore relies on this by starting latestVersion as an empty string.
            if (aParts.Count == 0 && bParts.Count == 0)
                return 0;

            if (aParts.Count == 0)
                return 1;
            
            if (bParts.Count == 0)
                return -1;


            // Only the shorter list's length is compared, so extra trailing parts never decide the
            // result.
            Int32 x = Math.Min(aParts.Count, bParts.Count);
            for (Int32 i = 0; i < x; i++)

            {
                if (aParts[i] < bParts[i])
                {
                    return 1;
                }
                else if (aParts[i] > bParts[i])
                {
                    return -1;
                }
                else
                {
                    continue;
                }
            }
            return 0;
        }

        /// <summary>
        /// Records one symbolic link as an empty placeholder in targetName. The placeholder is
        /// named "$#$", then the link name, then "$#$", then the link target as returned by
        /// readlink with '/' turned into '#'. A link lib pointing to ../x/y becomes
        /// "$#$lib$#$..#x#y". An existing placeholder is left as it is.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static void createSymLinkFile(string fullName, string fileName, string targetName)
        {
            string sourceName = InstallerUtils.macFileAccess.readlink(fullName);
            sourceName = sourceName.Replace("/", "#");
            string file = "$#$" + fileName + "$#$" + sourceName;
            string newFile = Path.Combine(targetName, file);
            if (!File.Exists(newFile))
            {
                // Copy attributes for symbolic links as well
                UInt16 stat = InstallerUtils.macFileAccess.getStat(fullName);
                File.Create(newFile);
                InstallerUtils.macFileAccess.setStat(newFile, stat);
            }
        }

        /// <summary>
        /// Recursively copies source into target, overwriting existing files. With
        /// testSymbolicLinks, files and folders flagged as reparse points become placeholders
        /// instead of being copied or descended into. When symFiles is given, each copied file
        /// whose name starts with "$#$" is added by its target path. Returns false only when a
        /// target folder cannot be created; that result stops the remaining siblings and propagates
        /// upward. Errors on single files are logged and skipped.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static bool CopyAll(DirectoryInfo source, DirectoryInfo target, List<string> symFiles, bool testSymbolicLinks=false)
        {
            try
            {
                // The root "/" is never created, and an existing target is reused.
                if (!target.FullName.Equals("/") && !Directory.Exists(target.FullName))
                {
                    SimpleLog.Log.Debug("CopyAll, create dir: {0}", target.FullName);
                    Directory.CreateDirectory(target.FullName);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CopyAll(Dir) Ex. {0}, path: {1}", ex.Message, target == null ? "NULL" : target.FullName);
                return false;
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                try
                {
                    if (testSymbolicLinks)
                    {
                        if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        {
                            createSymLinkFile(fi.FullName, fi.Name, target.FullName);
                            continue;
                        }
                    }
                    string file = Path.Combine(target.FullName, fi.Name);
                    fi.CopyTo(file, true);
                    if (symFiles != null)
                    {
                        if (fi.Name.StartsWith("$#$"))
                        {
                            symFiles.Add(file);
                        }
                    }

                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("CopyAll(file) Ex. {0}, path: {1}", ex.Message, target.FullName);
                }
            }
            // Subfolders are handled only after all files of this folder.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                if (testSymbolicLinks)
                {
                    if (diSourceSubDir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        createSymLinkFile(diSourceSubDir.FullName, diSourceSubDir.Name, target.FullName);
                        continue;
                    }
                }

                string currentDir = Path.Combine(target.FullName, diSourceSubDir.Name);

                DirectoryInfo nextTargetSubDir;

                // Existing target subfolders are reused, so repeated copies merge into them.
                if (!Directory.Exists(currentDir))
                {
                    nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                }
                else
                {
                    nextTargetSubDir = new DirectoryInfo(currentDir);
                }
                if (!(CopyAll(diSourceSubDir, nextTargetSubDir, symFiles, testSymbolicLinks)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns each placeholder path recorded by CopyAll back into a link. The file name is split
        /// on "$#$" into link name and target; '#' becomes '/' again and newlines are removed.
        /// Names that do not split into exactly two parts are left alone. Each entry's errors are
        /// logged and the loop goes on.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static bool createSymbolicLinks(List<string> symFiles)
        {
            SimpleLog.Log.Debug("CreateSymbolicLink: Found {0} symbolic links ", symFiles.Count());
            foreach (string f in symFiles)
            {
                try
                {
                    string fileName = Path.GetFileName(f);
                    string fileDir = Path.GetDirectoryName(f);
                    string[] files = fileName.Split(new string[] { "$#$"}, StringSplitOptions.RemoveEmptyEntries);
                    if (files.Count() == 2)
                    {
                        // The placeholder is deleted before the link is made, even if creating the
                        // link then fails.
                        File.Delete(f);
                        files[1] = files[1].Replace("#", "/");
                        files[1] = files[1].Replace("\n", "");
                        // Sets the process-wide current directory to the placeholder's folder, so
                        // the bare link name and a relative target resolve there.
                        Directory.SetCurrentDirectory(fileDir);
                        // Anything already at the link name is removed first. Directory.Delete
                        // without recursion only succeeds on an empty folder; otherwise the
                        // exception is logged and this link is skipped.
                        if(File.Exists(files[0]))
                        {
                            File.Delete(files[0]);
                        }else if (Directory.Exists(files[0]))
                        {
                            Directory.Delete(files[0]);
                        }
                        
                        InstallerUtils.macFileAccess.createlink(files[0], files[1]);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("createSymbolicLink(file) Ex. {0}, path: {1}", ex.Message, f);
                }
            }
            return true;
        }



        /// <summary>
        /// Checks for the file, then sleeps one second, in a loop. With the default 5 it returns
        /// false after the seventh sleep, about seven seconds. A file that already exists returns
        /// true without sleeping.
        /// </summary>
        public static bool WaitOnFileExists(string filename, Int32 timeout = 5)
        {
            for (Int32 waitCounter = 0; !File.Exists(filename); waitCounter++)
            {
                System.Threading.Thread.Sleep(1000);
                if (waitCounter > timeout)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Polls IsFileLocked once a second. It stops as soon as the file is free, or after 32
        /// sleeps with the default 30, and returns true either way.
        /// </summary>
        public static bool WaitOnFileNotLocked(string filename, Int32 timeout = 30)
        {
            Int32 waitCounter = 0;
            while (IsFileLocked(filename))
            {
                System.Threading.Thread.Sleep(1000);
                if (waitCounter++ > timeout)
                    break;
            }
            return true;
        }
        /// <summary>
        /// Tries to open the file for read/write with no sharing. Any IOException counts as locked,
        /// including a missing file. Other exceptions, such as access denial, are not caught and
        /// reach the caller.
        /// </summary>
        public static bool IsFileLocked(string filename)
        {
            FileInfo file = new FileInfo(filename);
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            //file is not locked
            return false;
        }

        /// <summary>
        /// On any failure a partial file at filepath is deleted, then the original exception is
        /// rethrown.
        /// </summary>
        public static void DownloadToFile(string url, string filepath, Action<float> progress)
        {
            try
            {
                using (PixHttpClientLib.PixHttpClient client = PixHttpClientLib.PixHttpClient.Create("Default"))
                {
                    client.DownloadFileWithProgress(url, filepath, progress);
                }
            }
            catch (Exception)
            {
                if (System.IO.File.Exists(filepath))
                {
                    System.IO.File.Delete(filepath);
                }
                throw;
            }
        }

        
        [SupportedOSPlatform("windows")]
        public static bool IsSpoolerPrintRunning()
        {
            using (ServiceController sc = new ServiceController("Spooler"))
            {
                return sc.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Searches depth-first: subfolders are searched before the folder's own files, so the
        /// deepest match along the first matching branch wins. Returns the folder holding the
        /// match, not the file path. Returns an empty string when nothing matches or when an error
        /// is logged. inffile is used as a search pattern, so wildcards work.
        /// </summary>
        private static string FindInfPath_internal(string dir, string inffile)
        {
            try
            {
                if (Directory.GetDirectories(dir).Count() > 0)
                {
                    //Go down in next level..
                    foreach (string d in Directory.GetDirectories(dir))
                    {
                        string path = FindInfPath_internal(d, inffile);
                        if (!String.IsNullOrEmpty(path))
                            return path;
                    }
                }

                string[] fileInfos = Directory.GetFiles(dir, inffile);
                if (fileInfos.Length > 0)
                {
                    return dir;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("UploadDrivers: FindAllFiles exception", ex);
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the full inf path under dir, or an empty string when none is found. If a device
        /// in that inf equals driverName after trimming, ignoring case, newDriverName gets the name
        /// exactly as parsed. That name keeps trailing spaces, because getDriverInfo is called with
        /// trimName false. Otherwise newDriverName stays driverName.
        /// </summary>
        public static string FindInfPath(string dir, string inffile, string driverName, out string newDriverName)
        {
             string path = null;
             newDriverName = driverName;
            try
            {
                path = FindInfPath_internal(dir, inffile);
                if (!String.IsNullOrEmpty(path))
                {
                    // Only the file-name part of inffile is appended to the folder that was found.
                    path = Path.Combine(path, Path.GetFileName(inffile));
                    GetDriverDetails.infInfo ii = GetDriverDetails.getDriverInfo(path, false);
                    GetDriverDetails.dvrInfo _currDrv = ii.devices.FirstOrDefault(d=> (d.name != null && d.name.Trim().Equals(driverName, StringComparison.OrdinalIgnoreCase)));
                    if(_currDrv != null)
                    {
                        newDriverName = _currDrv.name;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("UploadDrivers: FindAllFiles exception", ex);
            }
            return path;
        }

        /// <summary>
        /// Searches the Windows driver store for folders whose name starts with inffile, then
        /// parses the inf in each one. Returns null when no folder holds the inf, and the first one
        /// found when driverName is empty. Otherwise devices are matched by name, first exactly and
        /// then by prefix. A store whose version equals version is preferred, then the highest
        /// version. With no device match, the first store is returned and newDriverName stays
        /// driverName.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static string FindInfPathStore(string inffile, string version, string driverName, out string newDriverName)
        {
            List<infFiles> infFileList = new List<infFiles>();
            newDriverName = driverName;

            string path = null;

            IntPtr pv = 0;

            // Redirection stays off for the whole scan, so a 32-bit process sees the native
            // System32 driver store; the finally block turns it back on.
            if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
            {
                Win32Utils.Wow64DisableWow64FsRedirection(ref pv);
            }

            try
            {


                String dri_store = Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), @"System32\DriverStore\FileRepository");
                foreach (String dir in Directory.GetDirectories(dri_store))
                {
                    // dir is a full path, so it is compared with the store path joined to inffile.
                    // A folder "x.inf_amd64_1" matches inffile "x.inf".
                    if (dir.StartsWith(Path.Combine(dri_store, inffile), StringComparison.OrdinalIgnoreCase))
                    {
                        //Found possible driver store
                        path = FindInfPath_internal(dir, inffile);
                        if (!String.IsNullOrEmpty(path))
                        {
                            path = Path.Combine(path, inffile);
                            GetDriverDetails.infInfo ii = GetDriverDetails.getDriverInfo(path, false);
                            infFiles infFileInfo = new infFiles(dir, path, ii);
                            infFileList.Add(infFileInfo);
                            
                        }
                    }
                }
                if (infFileList.Count == 0)
                {
                    return null;
                }

                // Default, the first store found
                infFiles currentFile = infFileList[0];

                GetDriverDetails.dvrInfo _currDrv = null;

                if (String.IsNullOrEmpty(driverName))
                {
                    return currentFile.infPath;
                }

                if (infFileList.Count > 0)
                {
                    string latestVersion = String.Empty;
                    foreach (infFiles x in infFileList)
                    {
                        GetDriverDetails.dvrInfo d1 = null;
                        // A device matches when its trimmed name equals driverName, or when the
                        // trimmed driverName equals the untrimmed name, ignoring case either way.
                        if ((d1 = x.info.devices.FirstOrDefault(d=>(d.name != null && d.name.Trim().Equals(driverName, StringComparison.OrdinalIgnoreCase)))) == null)
                        {
                            if ((d1 = x.info.devices.FirstOrDefault(d => (d.name != null && driverName.Trim().Equals(d.name, StringComparison.OrdinalIgnoreCase)))) == null)
                            {
                                continue;
                            }
                        }
                        // A store whose version equals the requested one ends the search at once.
                        if (!String.IsNullOrEmpty(version) && !String.IsNullOrEmpty(x.info.version))
                        {
                            if (compareVersions(version, x.info.version) == 0)
                            {
                                currentFile = x;
                                _currDrv = d1;
                                break;
                            }
                        }
                        // Keeps the highest version seen. latestVersion starts empty, which
                        // compareVersions ranks below any version, so the first matching store
                        // with a version is taken. "2.0" then replaces "1.5" because
                        // compareVersions("1.5", "2.0") returns 1. A store with an empty version
                        // never becomes the choice.
                        if (!String.IsNullOrEmpty(x.info.version))
                        {
                            if (compareVersions(latestVersion, x.info.version) > 0)
                            {
                                latestVersion = x.info.version;
                                currentFile = x;
                                _currDrv = d1;
                            }
                        }
                    }
                    // Runs only when the exact pass chose no device. It repeats the same ranking
                    // with prefix matches in either direction.
                    if (_currDrv == null)
                    {
                        //Try again, this time try "StartsWith" ..
                        latestVersion = String.Empty;
                        foreach (infFiles x in infFileList)
                        {
                            GetDriverDetails.dvrInfo d1 = null;
                            if ((d1 = x.info.devices.FirstOrDefault(d => (d.name != null && d.name.Trim().StartsWith(driverName, StringComparison.OrdinalIgnoreCase)))) == null)
                            {
                                if ((d1 = x.info.devices.FirstOrDefault(d => (d.name != null && driverName.Trim().StartsWith(d.name, StringComparison.OrdinalIgnoreCase)))) == null)
                                {
                                    continue;
                                }
                            }
                            if (!String.IsNullOrEmpty(version) && !String.IsNullOrEmpty(x.info.version))
                            {
                                if (compareVersions(version, x.info.version) == 0)
                                {
                                    currentFile = x;
                                    _currDrv = d1;
                                    break;
                                }
                            }
                            if (!String.IsNullOrEmpty(x.info.version))
                            {
                                if (compareVersions(latestVersion, x.info.version) > 0)
                                {
                                    latestVersion = x.info.version;
                                    currentFile = x;
                                    _currDrv = d1;
                                }
                            }
                        }
                    }


                    
                }
                // Falls back to the first store when no device matched.
                path = currentFile.infPath;
                if (_currDrv != null)
                {
                    newDriverName = _currDrv.name;
                }

            }
            finally
            {
                if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
                {
                    Win32Utils.Wow64EnableWow64FsRedirection(ref pv);
                }
            }
            return path;
        }

        /// <summary>
        /// Turns the query part of a URL-like string into a dictionary without the "callback" key:
        /// "x?a=1&amp;callback=f&amp;b=2" gives a=1 and b=2. Only the text between the first and
        /// second '?' is read. A missing '?', a pair without '=' or a repeated key throws. Values
        /// are not URL-decoded and stop at a second '='.
        /// </summary>
        public static Dictionary<String, String> ValidationFields(string validurl)
        {
            return validurl.Split('?')[1].Split(new string[] { "&" }, StringSplitOptions.None).Select(x => x.Split('=', StringSplitOptions.None)).Where(x => x[0] != "callback").ToDictionary(x => x[0], x => x[1]);
        }

        /// <summary>
        /// Collects the leaves of the dependency tree under controller: services whose dependents
        /// are all stopped or stopping. If no dependent is active, controller itself is the leaf.
        /// Services in the middle of the tree are not added.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void FillDependencyTreeLeaves(ServiceController controller, List<ServiceController> controllers)
        {
            bool hasChild = false;

            foreach (ServiceController child in controller.DependentServices)
            {
                switch (child.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StopPending:
                        continue;
                }

                hasChild = true;
                FillDependencyTreeLeaves(child, controllers);
            }

            if (!hasChild)
            {
                if (!controllers.Contains(controller))
                    controllers.Add(controller);
                return;
            }
        }

        /// <summary>
        /// Stops controller, which also stops the services that depend on it, then starts each leaf
        /// found beforehand. The service manager starts a service's dependencies first, so starting
        /// the leaves brings the stopped chain back up, controller included. Leaves are collected
        /// before the stop because stopped dependents would be skipped afterwards.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void Restart(this ServiceController controller)
        {
            List<ServiceController> controllers = new List<ServiceController>();

            //Populate the list of dependent services to be restarted
            FillDependencyTreeLeaves(controller, controllers);

            try
            {
                SimpleLog.Log.Warning("Stop the spooler..");
                controller.Stop();
                // A stop timeout is only logged, and the starts are still tried. Other exceptions
                // leave this method and are logged by RestartSpooler.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                SimpleLog.Log.Error("RestartSpooler: Failed to stop PrintSpooler within the timeout limit of 10 seconds");
            }

            foreach (ServiceController s in controllers)
            {
                try
                {
                    SimpleLog.Log.Warning("Start the {0}..", s.ServiceName);
                    s.Start();
                    s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    SimpleLog.Log.Error("RestartSpooler: Failed to start PrintSpooler within the timeout limit of 10 seconds");
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public static void RestartSpooler()
        {
            // Only a running spooler is restarted; a stopped one is left to
            // RestartSpoolerIfNeeded.
            lock (syncObj)
            {
                try
                {
                    using (ServiceController sc = new ServiceController("spooler"))
                    {
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            Restart(sc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("RestartSpooler: Ex: {0}", ex.Message);
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public static void RestartSpoolerIfNeeded()
        {
            lock (syncObj)
            {
                try
                {
                    using (ServiceController sc = new ServiceController("Spooler"))
                    {
                        // Acts only on Stopped; a spooler in a pending state is left alone.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            SimpleLog.Log.Warning("Spooler not running, attempting to start..");
                            sc.Start();
                            try
                            {
                                // Wait for the service to start
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                                SimpleLog.Log.Error("Failed to start PrintSpooler within the timeout limit of 5 seconds");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("RestartSpooler1: Ex: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies from src's current position to its end in 8 KB chunks, writing at dest's current
        /// position. Neither stream is flushed, rewound or closed here.
        /// </summary>
        public static void CopyStream(Stream src, Stream dest)
        {
            if (src == null)
                throw new ArgumentNullException("src");
            if (dest == null)
                throw new ArgumentNullException("dest");

            int bytes_read;
            byte[] buf = new byte[8 * 1024]; // Read/Write buffer
            while ((bytes_read = src.Read(buf, 0, buf.Length)) != 0)
                dest.Write(buf, 0, bytes_read);
        }

        /// <summary>
        /// Reads the plist at path and returns the element's value cast to string. Returns null
        /// when the file or the key is missing; a non-string value makes the cast throw.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static string getInfoPlistElement(string element, string path= "/Users/Shared/.Torrario.net/Service/Torrario Service.app/Contents/Info.plist")
        {
            if (!File.Exists(path))
            {
                SimpleLog.Log.Error("getInfoPlistElement: File not found, {0}", path);
                return null;

            }
            string value = null;

            Dictionary<String, object> dict = Plist.readPlist(path);
            if (dict.ContainsKey(element))
            {
                value = (string)dict[element];
            }
            return value;


        }

        /// <summary>
        /// Copies by a JSON round trip, so only members the serializer writes are carried over. A
        /// null obj comes back as default(T).
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            
            if (json != null)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }
            return default(T);
        }

        /// <summary>
        /// One driver store candidate for FindInfPathStore: the store folder, the full inf path and
        /// the parsed details.
        /// </summary>
        public struct infFiles
        {
            public string dirPath;
            public string infPath;
            public GetDriverDetails.infInfo info;
            public infFiles(string dir, string inf, GetDriverDetails.infInfo _info)
            {
                dirPath = dir;
                infPath = inf;
                info = _info;
            }

        }
    }
}

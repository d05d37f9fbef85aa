/*
 * Checks for and installs upgrades of the client program and of three bundled third-party
 * components, each found by asking a server for version data and comparing it with the version
 * stored in the registry. Start hooks a timer, deletes leftover installers from temp and runs
 * doTheWork once with third-party checks enabled; each later timer tick runs doTheWork without
 * them, and the shared running flag stops ticks from overlapping. doTheWork's background step may
 * update the viewer component, then asks doTheNewDownload for a newer client and downloads it; the
 * completion step runs the platform installer (mounted dmg and pkg on macOS, a silent exe on
 * Windows). The three component updaters follow one pattern: fetch a JSON version file, pick the
 * x86 or x64 archive by process bitness, unpack it to a temp folder, move the files into a folder
 * under the program root and save the new version in the registry.
 */
using AWSSwInfo;
using NetworkUtils;
using PixDefault;
using PixHttpClientLib;
using Torrario.Utilities;
using SecureTempManagement;
using ServerCommunication;
using SimpleLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Timers;

using Decompression;
using System.Diagnostics;
using ConfigurationUtils;
using Newtonsoft.Json;
using System.Text;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace UpgradeManager {
    public class UpgradeMgr {
        /// <summary>
        /// Fires TimeEvent at the interval set in Start; it is stopped by Stop but its Elapsed
        /// handler stays attached.
        /// </summary>
        private System.Timers.Timer upgradeTimer = new System.Timers.Timer();

        /// <summary>
        /// True while a client upgrade cycle started by TimeEvent is in progress; every exit path
        /// of the completion handler in doTheWork sets it back to false so the next tick can run.
        /// </summary>
        private bool running;
        /// <summary>
        /// Version data for the client upgrade; in the code shown only version is read or written,
        /// and it is filled from the server response in doTheNewDownload.
        /// </summary>
        private class versionInfo
        {
            public string version { get; set; }

            public string md5 { get; set; }

            public string md5Zip { get; set; }

            public string name { get; set; }

            public versionInfo()
            {
                this.version = "0.0.0.0";
            }
        }

        /// <summary>
        /// Shape of the JSON version file for a third-party component: the server version and the
        /// download location of the 32-bit and the 64-bit archive.
        /// </summary>
        private class ThirdPartyVersionInfo
        {
            public string version { get; set; }
            public string Winx86 { get; set; }
            public string Winx64 { get; set; }
        };
        /// <summary>
        /// Outcome of doTheNewDownload; only NEWER_FOUND means an installer file was written to the
        /// requested path.
        /// </summary>
        private enum loadResult
        {
            NOT_FOUND,
            NO_NEWER_FOUND,
            NEWER_FOUND
        }

        /// <summary>
        /// Moves, despite its name, every file from source into target, recursing into subfolders
        /// and creating them as needed; the source folders themselves are left in place, empty. It
        /// returns false only when a target folder can't be created. A file that fails to move is
        /// logged and skipped, so true does not mean every file arrived.
        /// </summary>
        public static bool CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            try
            {
                // Creating the target first lets the File.Move calls below rely on the folder
                // existing.
                if (!Directory.Exists(target.FullName))
                {
                    Log.Debug("CopyAll, create dir: {0}", target.FullName);
                    Directory.CreateDirectory(target.FullName);
                }
            }
            catch (Exception e)
            {
                Log.Error("CopyAll(Dir) Ex. {0}, path: {1}", e.Message, target == null ? "NULL" : target.FullName);
                return false;
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Each file has its own try, so one locked or duplicate file does not stop the
                // others from moving.
                try
                {
                    // File permissions can only be set on Windows
                    if (OperatingSystem.IsWindows())
                    {
                        // set file permission
                        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        AddFileSecurity(fi, sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
                    }


                    // Move file to target dir
                    string fileName = Path.GetFileName(fi.FullName);
                    string destination = Path.Combine(target.FullName, fileName);
                    // File.Move does not overwrite, so a file of the same name already in target
                    // throws here and is logged rather than replaced.
                    File.Move(fi.FullName, destination);
                }
                catch (Exception e)
                {
                    Log.Error("CopyAll(file) Ex. {0}, path: {1}", e.Message, target.FullName);
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // Reuses an existing subfolder of the same name, so moving into a partly filled
                // target merges rather than fails.
                String newPath = Path.Combine(target.FullName, diSourceSubDir.Name);
                DirectoryInfo nextTargetSubDir;
                if (!Directory.Exists(newPath))
                {
                    nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                }
                else
                {
                    nextTargetSubDir = new DirectoryInfo(newPath);
                }

                // A failure deeper in the tree aborts the remaining sibling folders as well and is
                // passed up unchanged.
                if (!CopyAll(diSourceSubDir, nextTargetSubDir))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Brings the ps2pdf component up to the server version when needed and loads its DLL; the
        /// return value is the result of DllLoader.LoadDll, or false if the version file, the
        /// download, the unpack or the move fails. With no newer version it just loads the DLL
        /// already installed, so callers get the library loaded either way. Unlike the other two
        /// updaters it has no auto-upgrade opt-out check.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static bool doPS2PDF()
        {
            Log.Info("UpgradeManager(ps): Checking version");

            byte[]? JSONTxt = null;
            ThirdPartyVersionInfo? verInfo;
            string tempFile = string.Empty; ;

            // Path of the DLL that is loaded at the end, both when nothing is downloaded and after
            // a successful install.
            string psDLL = DefaultValues.getRootProgramDir(null);
            psDLL = Path.Combine(psDLL, "ps");
            psDLL = Path.Combine(psDLL, "ps2pdf.dll");


            // Return value
            bool rc = false;

            try
            {
                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    JSONTxt = client.DownloadData("https://assets.example/3rdpartysoftware/PS2PDF/WindowsVersion.json");

                    // An empty body is treated as failure without logging anything.
                    if (JSONTxt == null || JSONTxt.Length < 1)
                    {
                        return false;
                    }
                    // A body that is not valid JSON throws here and is caught by the outer
                    // handler, which returns false.
                    verInfo = JsonConvert.DeserializeObject<ThirdPartyVersionInfo>(Encoding.UTF8.GetString(JSONTxt));
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(ps): Could not get version file from: {0}, error: {1}", "https://assets.example/3rdpartysoftware/PS2PDF/WindowsVersion.json", ex.Message);
                    return false;
                }

                string currentPSVersion = DefaultValues.getCVRegistry("psVersion");

                if (string.IsNullOrEmpty(currentPSVersion))
                {
                    currentPSVersion = "0.0.0.0";
                }

                Log.Info("UpgradeManager(ps): Current version: {0}, server version: {1}", currentPSVersion, verInfo.version);

                // A compareVersions result of zero or less for current against server means no
                // download; the installed DLL is loaded as is.
                if (InstallerUtilities.compareVersions(currentPSVersion, verInfo.version) <= 0)
                {
                    return DllLoader.LoadDll(psDLL);
                }

                string fileLocation;

                // The archive must match the bitness of this process, since the DLL is loaded in
                // process.
                if (Win32Utils.Is64BitProcess)
                {
                    fileLocation = verInfo.Winx64;
                }
                else
                {
                    fileLocation = verInfo.Winx86;
                }

                // The archive goes to a file from SecureTempManager and is deleted right after
                // unpacking, whether the unpack worked or not.
                tempFile = SecureTempManager.GetTempFileName();
                Log.Info("UpgradeManager(ps): New version found, downloading binary from: {0}", fileLocation);
                Log.Info("UpgradeManager(ps): New version found, downloading binary to: {0}", tempFile);


                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    client.DownloadFile(fileLocation, tempFile);
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(ps): Could not get file. {0}", ex.Message);
                    return false;
                }

                // Unpack
                // We get a zip, unpack it so we got ps2pdf.dll along side the perl stuff
                string tmpDir = ExtractToTemp(tempFile);
                System.IO.File.Delete(tempFile);

                // ExtractToTemp signals a failed unpack with an empty string.
                if (string.IsNullOrEmpty(tmpDir))
                {
                    Log.Error("UpgradeManager(ps): Not able to unzip file");
                    return false;
                }

                // Install the new file(s)
                string currentDir = DefaultValues.getRootProgramDir(null);
                currentDir = Path.Combine(currentDir, "ps");
                // CreateDirectory does nothing if the folder already exists, so the first install
                // and later upgrades both work.
                Directory.CreateDirectory(currentDir);
                Log.Debug("UpgradeManager(ps): Tmpdir: {0}, current:{1}", tmpDir, currentDir);

                // Move files from temp to currentdir
                try
                {
                    // Only files at the top of the unpacked folder are moved; subfolders in the
                    // archive are not copied by this loop.
                    foreach (string file in Directory.GetFiles(tmpDir))
                    {
                        // Windows permission OK. Method only called from UpgradeManager()
                        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        // Grants the well-known Everyone group read and execute before the move.
                        AddFileSecurity(new FileInfo(file), sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                        // Move file to current dir
                        string fileName = Path.GetFileName(file);
                        string destination = Path.Combine(currentDir, fileName);

                        // A file that is already installed, possibly the loaded DLL itself, is
                        // renamed aside with a numbered extension from findUniqueName so the move
                        // below does not collide with it; the old copy stays on disk.
                        if (File.Exists(destination))
                        {
                            string newFileName = findUniqueName(destination);
                            string nameToMove = Path.Combine(currentDir, newFileName);
                            Log.Debug("UpgradeManager(gs): Move {0} to {1}", destination, nameToMove);
                            File.Move(destination, nameToMove);
                        }

                        File.Move(file, destination);
                    }

                    // The new version is stored only after every file has moved; if any move
                    // throws, the registry keeps the old version and the next run tries again.
                    DefaultValues.setCVRegistry("psVersion", verInfo.version);
                    rc = DllLoader.LoadDll(psDLL);
                }
                catch (Exception ex)
                {
                    Log.Error("UpgradeManager(ps): File copy Exception: {0}", ex.Message);
                }
            }
            catch (Exception e)
            {
                Log.Error("UpgradeManager(ps): Exception: {0}", e.Message);
            }

            // Stays false on every exception path, since only the successful install path and the
            // early no-upgrade return produce a load result.
            return rc;
        }

        /// <summary>
        /// Updates the sp component in the same way as the ps updater, recording its version under
        /// "sPDFVersion" and installing into the "sPdf" folder, but it loads nothing and returns
        /// nothing. A disable setting above 1 skips it, while doTheNewDownload already stops at
        /// anything above 0; for example a value of 1 blocks the client upgrade but still lets this
        /// component update.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void doSumatraPDF()
        {
            // Check if we have a setting that disables auto-upgrade
            if (DefaultValues.getDisableAutoUpgrade() > 1)
            {
                Log.Info("UpgradeManager(sp): Auto-upgrade of 3rd party components is disabled, skipping version check of sp");
                return;
            }

            Log.Info("UpgradeManager(sp): Checking version");

            byte[]? JSONTxt = null;
            ThirdPartyVersionInfo? verInfo;
            string tempFile = string.Empty; ;

            try
            {
                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    JSONTxt = client.DownloadData("https://assets.example/3rdpartysoftware/SumatraPDF/WindowsVersion.json");

                    if (JSONTxt == null || JSONTxt.Length < 1)
                    {
                        return;
                    }
                    verInfo = JsonConvert.DeserializeObject<ThirdPartyVersionInfo>(Encoding.UTF8.GetString(JSONTxt));
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(sp): Could not get version file from: {0}, error: {1}", "https://assets.example/3rdpartysoftware/SumatraPDF/WindowsVersion.json", ex.Message);
                    return;
                }
                // Missing version defaults to "0.0.0", so any real server version is expected to
                // compare as newer.
                string currentSPVersion = DefaultValues.getCVRegistry("sPDFVersion");

                if (string.IsNullOrEmpty(currentSPVersion))
                {
                    currentSPVersion = "0.0.0";
                }

                Log.Info("UpgradeManager(sp): Current version: {0}, server version: {1}", currentSPVersion, verInfo.version);

                // Same rule as the ps updater: a result of zero or less from compareVersions of
                // current against server means nothing to do.
                if (InstallerUtilities.compareVersions(currentSPVersion, verInfo.version) <= 0)
                {
                    return;
                }

                string fileLocation;

                if (Win32Utils.Is64BitProcess)
                {
                    fileLocation = verInfo.Winx64;
                }
                else
                {
                    fileLocation = verInfo.Winx86;
                }

                // Use this directory while downloading
                tempFile = SecureTempManager.GetTempFileName();
                Log.Info("UpgradeManager(sp): New version found, downloading binary from: {0}", fileLocation);
                Log.Info("UpgradeManager(sp): New version found, downloading binary to: {0}", tempFile);


                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    client.DownloadFile(fileLocation, tempFile);
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(sp): Could not get file. {0}", ex.Message);
                    return;
                }

                // Unpack
                // We got a zip, unpack it so we got the .exe installer
                string tmpDir = ExtractToTemp(tempFile);

                // We got the zip file, unpacked it. We don't need the zip file anymore
                System.IO.File.Delete(tempFile);

                // Checked after deleting the archive, so a failed unpack leaves nothing behind but
                // the log entry.
                if (string.IsNullOrEmpty(tmpDir))
                {
                    Log.Error("UpgradeManager(sp): Not able to unzip file");
                    return;
                }

                // Install the new file(s)
                string currentDir = DefaultValues.getRootProgramDir(null);
                currentDir = Path.Combine(currentDir, "sPdf");
                Directory.CreateDirectory(currentDir);
                Log.Debug("UpgradeManager(sp): Tmpdir: {0}, current:{1}", tmpDir, currentDir);

                // Move files from temp to currentdir
                try
                {
                    foreach (string file in Directory.GetFiles(tmpDir))
                    {
                        // Windows permission OK. Method only called from UpgradeManager()
                        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        AddFileSecurity(new FileInfo(file), sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                        // Move file to current dir
                        string fileName = Path.GetFileName(file);
                        string destination = Path.Combine(currentDir, fileName);

                        // Existing files are renamed aside rather than overwritten, as in the ps
                        // updater.
                        if (File.Exists(destination))
                        {
                            string newFileName = findUniqueName(destination);
                            string nameToMove = Path.Combine(currentDir, newFileName);
                            Log.Debug("UpgradeManager(sp): Move {0} to {1}", destination, nameToMove);
                            File.Move(destination, nameToMove);
                        }
                        File.Move(file, destination);
                    }

                    // Only written once all files are in place; a failed move leaves the old
                    // version so the next run retries.
                    DefaultValues.setCVRegistry("sPDFVersion", verInfo.version);
                }
                catch (Exception ex)
                {
                    Log.Error("UpgradeManager(sp): File copy Exception: {0}", ex.Message);
                }
            }
            catch (Exception e)
            {
                Log.Error("UpgradeManager(sp): Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Updates the ri installer, whose version file depends on the environment name stored in
        /// the registry. Unlike the other two updaters it installs on any version difference,
        /// deletes the whole install folder first so nothing old survives, keeps subfolders via
        /// CopyAll and saves the path of the installer exe under "riExe". All errors end up in the
        /// log.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static void doRicohInstaller()
        {
            Log.Info("UpgradeManager(ri): Checking version");

            byte[]? JSONTxt = null;
            ThirdPartyVersionInfo? verInfo;
            string tempFile = string.Empty; ;

            try
            {
                // Check for test envrironment
                string testEnv = DefaultValues.getCVRegistry("Environment");
                string? url;
                // A known test environment picks a suffixed version file, for example "dev03"
                // selects "WindowsVersion-dev03.json"; "prod", an empty value or any other name
                // selects "WindowsVersion.json" and clears testEnv so the log shows no
                // environment.
                switch (testEnv)
                {
                    case "devenv":
                    case "devenv.us":
                    case "testenv":
                    case "testenv.us":
                    case "dev01":
                    case "dev02":
                    case "dev03":
                    case "dev04":
                    case "dev05":
                    case "dev06":
                    case "dev07":
                    case "dev08":
                    case "dev09":
                        url = $"https://assets.example/ricohInstaller/WindowsVersion{"-" + testEnv}.json";
                        break;
                    case "prod":
                    default:
                        testEnv = string.Empty;
                        url = $"https://assets.example/ricohInstaller/WindowsVersion{""}.json";
                        break;
                }

                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    // url is assigned in every branch of the switch above, so it is never null
                    // here.
                    JSONTxt = client.DownloadData(url);

                    if (JSONTxt == null || JSONTxt.Length < 1)
                    {
                        return;
                    }
                    verInfo = JsonConvert.DeserializeObject<ThirdPartyVersionInfo>(Encoding.UTF8.GetString(JSONTxt));
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(ri): Could not get version file from: {0}, error: {1}", url, ex.Message);
                    return;
                }

                string? currentRIVersion = DefaultValues.getCVRegistry("riVersion");

                if (string.IsNullOrEmpty(currentRIVersion))
                {
                    currentRIVersion = "0.0.0";
                }

                Log.Info("UpgradeManager(ri): Current version: {0}, server version: {1}, env: {2}", currentRIVersion, verInfo.version, testEnv);

                // Only an exact match skips; any non-zero result from compareVersions, in either
                // direction, leads to a full reinstall of the server version.
                if (InstallerUtilities.compareVersions(currentRIVersion, verInfo.version) == 0)
                {
                    return;
                }

                string fileLocation;

                if (Win32Utils.Is64BitProcess)
                {
                    fileLocation = verInfo.Winx64;
                }
                else
                {
                    fileLocation = verInfo.Winx86;
                }

                // Use this directory while downloading
                tempFile = SecureTempManager.GetTempFileName();
                Log.Info("UpgradeManager(ri): New version found, downloading binary from: {0}", fileLocation);
                Log.Info("UpgradeManager(ri): New version found, downloading binary to: {0}", tempFile);


                try
                {
                    using PixHttpClient client = PixHttpClient.Create("Default");
                    client.DownloadFile(fileLocation, tempFile);
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("UpgradeManager(ri): Could not get file. {0}", ex.Message);
                    return;
                }

                // Unpack
                // We got a zip, unpack it so we got the .exe installer
                string tmpDir = Path.Combine(SecureTempManager.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tmpDir);
                ZipFile.ExtractToDirectory(tempFile, tmpDir);

                // We got the zip file, unpacked it. We don't need the zip file anymore
                System.IO.File.Delete(tempFile);

                if (string.IsNullOrEmpty(tmpDir))
                {
                    Log.Error("UpgradeManager(ri): Not able to unzip file");
                    return;
                }

                // Install the new file(s)
                string currentDir = DefaultValues.getRootProgramDir(null);
                // The existing "ri" folder is removed in full before the move, so the install is
                // never a merge of old and new files.
                currentDir = Path.Combine(currentDir, "ri");

                // Remove old files, always do a full update
                if (Directory.Exists(currentDir))
                {
                    try
                    {
                        // If the old folder can't be deleted, for example because a file in it is
                        // in use, the method stops before moving anything and the registry keeps
                        // the old version.
                        Directory.Delete(currentDir, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("UpgradeManager(ri): Remove current:{0}, ex: {1}", currentDir, ex.Message);
                        return;
                    }
                }
                Log.Debug("UpgradeManager(ri): Tmpdir: {0}, current:{1}", tmpDir, currentDir);

                // Create the new directory and move files to it
                DirectoryInfo sourceDirectory = new DirectoryInfo(tmpDir);
                DirectoryInfo destinationDirectory = new DirectoryInfo(currentDir);

                // CopyAll creates the deleted folder again and moves the whole unpacked tree into
                // it, subfolders included.
                CopyAll(sourceDirectory, destinationDirectory);

                // Save the file and version to registry
                DefaultValues.setCVRegistry("riExe", Path.Combine(currentDir, "TorrarioGoRicohInstaller\\TorrarioGoRicohInstaller.exe"));
                DefaultValues.setCVRegistry("riVersion", verInfo.version);
            }
            catch (Exception e)
            {
                Log.Error("UpgradeManager(ri): Exception: {0}", e.Message);
            }
        }




        /// <summary>
        /// Download and unpack code archive
        /// </summary>
        /// <param name="uri">URL to archive</param>
        /// <param name="zipPath">Where the archive is downloaded</param>
        /// <param name="unzipDirPath">Where to unpack the archive to</param>
        public static void downloadAndUnzip(Uri uri, string zipPath, string unzipDirPath)
        {
            // Verify target dir doesn't exist
            if (Directory.Exists(unzipDirPath))
            {
                // Refusing an existing folder keeps the archive from being unpacked over old
                // content; callers must pick or clear the path first.
                Log.Error("UpgradeMgr.downloadAndUnzip() failed and threw this exception because target directory already exists unzipDirPath=" + unzipDirPath);
                throw new Exception("error");
            }

            // Download using our Http SSL client
            Log.Info("Download to zipPath={0}, uri={1}", zipPath, uri);
            // Download errors are not caught here and reach the caller before any folder is
            // created.
            using (PixHttpClient client = PixHttpClient.Create("Default"))
            {
                client.DownloadFile(uri, zipPath);
            }

            // Create the directory we'll unzip into
            Log.Info("Create directory unziptDirPath=" + unzipDirPath);
            Directory.CreateDirectory(unzipDirPath);

            // Unzip
            try
            {
                Log.Info("Call ZipFile.ExtractToDirectory(), zipPath={0}, unzipDirPath={1}", zipPath, unzipDirPath);
                ZipFile.ExtractToDirectory(zipPath, unzipDirPath);

                // Remove the zip file, no longer needed
                Log.Info("Delete zipPath=" + zipPath);
                // The archive is removed only after a successful unpack; on failure it stays at
                // zipPath.
                System.IO.File.Delete(zipPath);

                Log.Info("Successfully unzipped to unzipDirPath=" + unzipDirPath);
            }
            catch (Exception unzipException)
            {
                string needHelpMsg;
                // Unzipping failed, delete the target dir, so we can try again
                try
                {
                    // Deleting the half-filled folder lets a retry pass the existence check at the
                    // top of this method.
                    Directory.Delete(unzipDirPath, true);
                    needHelpMsg = ", deleted the now corrupt target unzipDirPath=" + unzipDirPath;
                }
                catch (Exception deletionException)
                {
                    needHelpMsg = ", failed to delete the now corrupt target unzipDirPath=" + unzipDirPath + ", deletionException=" + deletionException.Message;
                }

                String exceptionMessageString = "Unzip failed with unzipException=" + unzipException.Message + needHelpMsg;
                Log.Error(exceptionMessageString);
                // Rethrows with the unzip error and the outcome of the cleanup joined into one
                // message, so the caller sees both.
                throw new Exception(exceptionMessageString);
            }
        }

        private loadResult doTheNewDownload(string installedVersion, string codeArchive, out versionInfo ver)
        {
            // Get software URL from AWS
            ServerComm.srvResponse respInfo;
            string awsPath = string.Empty;
            string newestVersionString = string.Empty;

            ver = new versionInfo();

            // Check if we have a setting that disables auto-upgrade
            if (DefaultValues.getDisableAutoUpgrade() > 0)
            {
                Log.Info("UpgradeManager: Auto-upgrade is disabled, skipping upgrade check");
                return loadResult.NOT_FOUND;
            }

            // Check OS
            if ((OperatingSystem.IsWindows() && !NetworkUtils.Win32Utils.Is64BitProcess))
            {
                // 32 BIT WIN
                return loadResult.NOT_FOUND;
            }

            // Check that URL is OK
            if (string.IsNullOrEmpty(DefaultValues.SoftwareDownloadURL))
            {
                return loadResult.NOT_FOUND;
            }

            try
            {
                fileType getInfoType;

                // Get path from AWS
                if (OperatingSystem.IsMacOS())
                {
                    // MAC
                    awsPath = DefaultValues.SoftwareDownloadURL + "?raw=true&type=DMG&appl=CLIENT&os=MAC";
                    getInfoType = fileType.DMG_64;
                }
                else if (OperatingSystem.IsWindows())
                {
                    // Windows
                    awsPath = DefaultValues.SoftwareDownloadURL + "?raw=true&type=EXE&appl=CLIENT&os=WIN";
                    getInfoType = fileType.EXE_WIN;
                }
                else
                {
                    // Platforms other than macOS and Windows report no newer version instead of an
                    // error.
                    return loadResult.NO_NEWER_FOUND;
                }

                // Add CPU arch
                if (Win32Utils.Is64BitProcess)
                {
                    awsPath += "&cpuArch=x64";
                }
                else
                {
                    awsPath += "&cpuArch=x86";
                }

                // Send data to AWS
                respInfo = ServerComm.srvComm(awsPath,
                    false,
                    false,
                    string.Empty,
                    string.Empty,
                    true,
                    "GET",
                    null,
                    ServerComm.patchContent.NO,
                    false,
                    false);


                // A non-200 status and an empty body are both treated as no upgrade available,
                // with the details logged at debug level.
                if ((respInfo.StatusCode != HttpStatusCode.OK) || string.IsNullOrEmpty(respInfo.JSON))
                {
                    Log.Debug("UpgradeManager: New SoftwareLoad method failed, cc: {0}", respInfo.StatusCode);
                    if (!string.IsNullOrEmpty(respInfo.JSON))
                    {
                        Log.Debug("UpgradeManager: Response content: {0}", respInfo.JSON);
                    }
                    return loadResult.NOT_FOUND;
                }

                // Gives back both the download path and, through the out parameter, the newest
                // version for the requested file type; an empty path means the response had no
                // matching entry.
                awsPath = AWSInfo.getSWLoadPath(respInfo.JSON, getInfoType, out newestVersionString);
                ver.version = newestVersionString;

                if (string.IsNullOrEmpty(awsPath))
                {
                    Log.Debug("UpgradeManager: New SoftwareLoad no path found");
                    return loadResult.NOT_FOUND;
                }

                if (InstallerUtilities.compareVersions(newestVersionString, installedVersion) == -1)
                {
                    Log.Debug("UpgradeManager: Downloading client upgrade: {0}", awsPath);
                    // The download goes straight to codeArchive, a path that doTheWork cleared
                    // beforehand.
                    using (PixHttpClient c = PixHttpClient.Create("Default"))
                    {
                        c.DownloadFile(awsPath, codeArchive);
                    }
                    return loadResult.NEWER_FOUND;
                }
            }
            catch (HttpRequestException ex)
            {
                Log.Error("UpgradeManager: Could not get file from: {0}", awsPath);
                Log.Error("UpgradeManager: Exception", ex);
                return loadResult.NOT_FOUND;
            }

            return loadResult.NO_NEWER_FOUND;
        }


        /// <summary>
        /// Runs the upgrade check on a PixBackgroundWorker and installs the result in its
        /// completion handler. get3party controls only the sp update at the start of the background
        /// step. The background step hands over the downloaded file name through eventArgs.Result,
        /// or an empty string when nothing should be installed.
        /// </summary>
        private void doTheWork(bool get3party)
        {
            Log.Info("UpgradeManager: Starting background worker ");

            Torrario.Utilities.PixBackgroundWorker bw = new Torrario.Utilities.PixBackgroundWorker(null);
            versionInfo? ver = null;

            bw.DoWork += delegate (object sender, DoWorkEventArgs eventArgs)
            {
                string fileName = string.Empty;
                // Starting with an empty result means every early return below tells the
                // completion handler that there is nothing to install.
                eventArgs.Result = string.Empty;

                try
                {
                    // Always check for SumatraPDF
                    // get3party false disables the built-in upgrade of the PDF components
                    if (OperatingSystem.IsWindows())
                    {
                        if (get3party)
                        {
                            doSumatraPDF();
                        }
                    }

                    // On a server VDI the third-party check above still runs but the client is
                    // never upgraded.
                    if (DefaultValues.VDIType == DefaultValues.VDITypes.SERVER_VDI)
                    {
                        Log.Debug("UpgradeManager1: Running as VDI (No Upgrade). Drop Client software upgrade");
                        return;
                    }

                    string ourVersionString = Win32Utils.getClientVersion();

                    // Fixed download names under the secure temp folder; on any other OS fileName
                    // stays empty, which is harmless because doTheNewDownload then reports no
                    // newer version.
                    if (OperatingSystem.IsMacOS())
                    {
                        // MAC
                        fileName = Path.Combine(SecureTempManager.GetTempPath(), "Torrario Client.dmg");
                    }
                    else if (OperatingSystem.IsWindows())
                    {
                        // Windows
                        fileName = Path.Combine(SecureTempManager.GetTempPath(), "BelneZaWindows.exe");
                    }

                    // A file left from an earlier run is deleted first so the download starts from
                    // a clean target.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    // Check if we got our version number
                    if (string.IsNullOrEmpty(ourVersionString))
                    {
                        Log.Error("UpgradeManager: We can't find our version number. QUIT upgrade.");
                        return;
                    }

                    Log.Info("UpgradeManager: Current version: {0}", ourVersionString);

                    // Anything but NEWER_FOUND ends the cycle here, and the completion handler
                    // clears the running flag.
                    if (doTheNewDownload(ourVersionString, fileName, out ver) != loadResult.NEWER_FOUND)
                    {
                        Log.Info("UpgradeManager: No newer software found");
                        return;
                    }

                }
                catch (Exception ex)
                {
                    Log.Error("UpgradeManager: Exception: {0}", ex.Message);
                    return;
                }

                // Reached only after a successful download, so a non-empty result always names a
                // file that is on disk.
                eventArgs.Result = fileName;
            };

            bw.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // Result is the string set by the background step; empty means nothing to install.
                string? fileName = (string?)e.Result;

                if (string.IsNullOrEmpty(fileName))
                {
                    Log.Debug("UpgradeManager: No file dowloaded, do nothing");
                    running = false;
                    return;
                }

                // Clear saved Etag, client will security check /config at next logon
                PrinterInfoUtils.setCurrentPrinterEtag(string.Empty);
         
                Process currentProc = Process.GetCurrentProcess();
                // Mac exception start here, must be able to handle dmg and ziped pkg file
                if (OperatingSystem.IsMacOS())
                {
                    // MAC
                    // If zip, just unzip it
                    if (Path.GetExtension(fileName) == ".zip")
                    {
                        Decompress.decompress(fileName, Path.GetDirectoryName(fileName));
                        fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName));
                    }

                    // Check if it is a dmg i.e. it is from the release channell 
                    // dmg downloaded from release channel, but doesn't contain pkg that allows
                    // to update the service, which currently runs as root.  Therefore we need to 
                    // mount the dmg and copy out the pkg and run that instead       
                    Process? proc = null;
                    if (Path.GetExtension(fileName) == ".dmg")
                    {
                        Log.Debug("Upgrade DMG downloaded as {0}", fileName);

                        // Mount point is a new random folder under the secure temp path, so a
                        // mount from an earlier run can't clash with it.
                        string mountpoint = Path.Combine(SecureTempManager.GetTempPath(), System.IO.Path.GetRandomFileName());
                        Log.Debug("Mounting it to {0}",mountpoint); 

                        // hdiutil attaches the image read-only, verified and hidden from the
                        // Finder; startCmd waits for it to finish, so ExitCode is final here.
                        proc = startCmd("/usr/bin/hdiutil", string.Format("attach -mountpoint \"{0}\" -nobrowse -readonly -verify \"{1}\"",mountpoint,fileName));
                        if (proc.ExitCode != 0)
                        {
                            Log.Error("Upgrade: Mounting dmg failed!");
                            Log.Error("STDOUT: " + proc.StandardOutput.ReadToEnd());
                            Log.Error("STDERR: " + proc.StandardError.ReadToEnd());
                            Log.Error("Failed to upgrade service and UI!");
                            running = false;
                            return;
                        }

                        // dmg mounted, copy installer out
                        // Torrario Client.pkg resides in the root of dmg

                        fileName = System.IO.Path.Combine(SecureTempManager.GetTempPath(), string.Format("CLIENT_{{{0}}}_{{{1}}}_AutoUpgrade_{2}.pkg",
                            DefaultValues.TenantName,
                            DefaultValues.TenantID,
                            DateTime.Now.ToString("yyyyMMddHHmmssfff")));

                        System.IO.File.Copy(System.IO.Path.Combine(mountpoint, "Torrario Client.pkg"), fileName);
                        Log.Info("Extracted Torrario Client.pkg from .dmg and moved to temp location: {0}", fileName);

                        // A failed detach is logged but does not stop the install, because the
                        // package has already been copied out of the image.
                        proc = startCmd("/usr/bin/hdiutil", string.Format("detach {0}", (mountpoint)));
                        if (proc.ExitCode == 0)
                        {
                            Log.Info("Unmounted .dmg successfully. Proceeding to install .pkg");
                        }
                        else
                        {
                            Log.Error("Unmounted .dmg failed!");
                            Log.Info("Attempting to proceeded the install");
                        }
                    }

                    // Installs the package on the root volume; its output is always logged, and a
                    // non-zero exit ends the cycle.
                    proc = startCmd("/usr/sbin/installer", string.Format("-pkg \"{0}\" -target {1}", fileName, "/"));
                    Log.Error("Upgrade: Installer returned");
                    Log.Error("STDOUT: " + proc.StandardOutput.ReadToEnd());
                    Log.Error("STDERR: " + proc.StandardError.ReadToEnd());
                    if (proc.ExitCode != 0)
                    {
                        Log.Error("Failed to upgrade service and UI!");
                        running = false;
                        return;
                    }

                    // After a five-second pause CloseMainWindow asks this process's main window to
                    // close; Close and Dispose only release the Process object.
                    System.Threading.Thread.Sleep(5*1000);
                    // Close caller, triggered by a new install
                    currentProc.CloseMainWindow();
                    currentProc.Close();
                    currentProc.Dispose();
                }

                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        // Move this file to temp
                        string? destFileName = Path.Combine(Path.GetTempPath(), string.Format("CLIENT_{{{0}}}_{{{1}}}_AutoUpgrade_{2}.exe",
                            DefaultValues.TenantName,
                            DefaultValues.TenantID,
                            DateTime.Now.ToString("yyyyMMddHHmmssfff")));
                        Log.Info("UpgradeManager: Moving installer from {0} to {1}", fileName, destFileName);
                        // File.Move does not overwrite; the timestamp in the name keeps the
                        // destination new.
                        File.Move(fileName, destFileName);

                        // Start installation

                        Log.Info("UpgradeManager: Starting installer");
                        using Process proc = startCmd(destFileName, "/verysilent /norestart");

                        Log.Error("UpgradeManager: Installer returned");
                        Log.Error("STDOUT: " + proc.StandardOutput.ReadToEnd());
                        Log.Error("STDERR: " + proc.StandardError.ReadToEnd());
                        if (proc.ExitCode != 0)
                        {
                            Log.Error("UpgradeManager: Failed to upgrade service and UI!");
                            running = false;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("UpgradeManager: Failed to install upgrade. Exception:", ex);
                    }
                }
                // Reached on success and on a caught install exception alike, so a failed Windows
                // install still frees the flag for the next tick.
                running = false;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Start a cmd and wait for exit
        /// </summary>
        /// <param name="cmd">Full path to the executable</param>
        /// <param name="args">Commandline agruments</param>
        /// <returns>The process object, ExitCode <> 0 is an error</returns>
        private Process startCmd(string cmd, string args)
        {
            // Output is redirected so the caller can log it after exit, and redirection requires
            // UseShellExecute to be false. Because startCmd waits for exit, ExitCode can be read
            // at once; the caller owns the returned Process.
            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = cmd,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                }
            };

            proc.Start();
            proc.WaitForExit();

            return proc;
        }

        /// <summary>
        /// Returns the first free path made by replacing the extension with "$$" and a counter
        /// starting at 0: for "ps2pdf.dll", it tries "ps2pdf.$$0", then "ps2pdf.$$1", and so on.
        /// The result is a full path, so Path.Combine with the folder in the callers returns it
        /// unchanged.
        /// </summary>
        static private string findUniqueName(string file)
        {
            string ext = "$${0}";
            string newFile = string.Empty;
            int it = 0;

            while (true)
            {
                newFile = Path.ChangeExtension(file, string.Format(ext, it));
                if (!File.Exists(newFile))
                {
                    break;
                }
                ++it;
            }

            return newFile;
        }

        /// <summary>
        /// Adds one allow or deny rule for the given identity to the file's existing access list
        /// and writes the list back; existing rules are kept.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static void AddFileSecurity(FileInfo fi, SecurityIdentifier secId, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fSecurity = fi.GetAccessControl();
            fSecurity.AddAccessRule(new FileSystemAccessRule(secId, rights, controlType));
            fi.SetAccessControl(fSecurity);
        }

        /// <summary>
        /// Unpacks an archive with Decompress into a new random folder under the secure temp path
        /// and returns that folder. When Decompress reports failure the folder is deleted and an
        /// empty string is returned; exceptions are swallowed, and the archive itself is left for
        /// the caller to delete.
        /// </summary>
        public static string ExtractToTemp(string zipFile)
        {
            string tmpDir = string.Empty;
            try
            {
                tmpDir = Path.Combine(SecureTempManager.GetTempPath(), System.IO.Path.GetRandomFileName());
                Directory.CreateDirectory(tmpDir);
                if (!Decompress.decompress(zipFile, tmpDir))
                {
                    Directory.Delete(tmpDir, true);
                    tmpDir = string.Empty;
                }
            }
            catch (Exception) { }

            return tmpDir;
        }


        /// <summary>
        /// Removes old upgrade programs stored in system temp
        /// </summary>
        private void doCleanUp()
        {
            // Only Windows so far
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // Looks only at the top of the system temp folder, which is where the Windows install
            // step in doTheWork puts its renamed installers.
            string tempPath = Path.GetTempPath();
            string SearchPattern = "CLIENT_*_AutoUpgrade_*.exe";

            // Loop through all found
            foreach (string file in Directory.EnumerateFiles(tempPath, SearchPattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Info("UpgradeManager: doCleanUp, Deleting old autoupgrade file: {0}", file);
                    // A file still in use, for example an installer that is running, fails to
                    // delete; the error is logged and the loop goes on to the next file.
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Info("UpgradeManager: doCleanUp, Failed to delete old autoupgrade file: {0}", file);
                    Log.Info("UpgradeManager: doCleanUp, Exception was:", ex);
                }

            }
        }

        /// <summary>
        /// Timer callback for periodic client checks, always without third-party updates.
        /// System.Timers.Timer raises Elapsed on a pool thread, and the flag check and set here
        /// keep a new cycle from starting while one is still running.
        /// </summary>
        public void TimeEvent(Object source, ElapsedEventArgs e)
        {
            if (DefaultValues.VDIType == DefaultValues.VDITypes.SERVER_VDI)
            {
                Log.Debug("UpgradeManager: Running as VDI (No upgrade). Drop Client software upgrade");
                return;
            }

            // Set as run directly to previously run check can work
            if (!running)
            {
                running = true;
                doTheWork(false);
            }
        }

        /// <summary>
        /// Sets the check interval in milliseconds, with any value under 10000 replaced by one
        /// hour: for example 5000 becomes 3600000. It then cleans temp and runs a first cycle at
        /// once, the only one that also checks the sp component. Each call attaches the Elapsed
        /// handler again.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting Upgrade Manager");

            upgradeTimer.Elapsed += new ElapsedEventHandler(TimeEvent);

            // Check that the retry interval is not too small
            if (DefaultValues.UpgradeManagerRetry < 10000)
            {
                DefaultValues.UpgradeManagerRetry = 3600000;
            }

            upgradeTimer.Interval = DefaultValues.UpgradeManagerRetry;
            upgradeTimer.Start();

            // Clean up temp dir
            doCleanUp();

            // Run directly, get 3party also
            doTheWork(true);
        }

        public void Stop()
        {
            Log.Info("Stopping Upgrade Manager");
            // Only stops future ticks; a background cycle already running goes on to completion.
            upgradeTimer.Stop();
        }
    }
}

/*
 * Runs the external settings tool settingcmd.exe to read settings from a printer or write settings
 * to it, for one request. The constructor checks the request arguments and decrypts the password.
 * It writes the request's zip bytes into the temp Zips folder and extracts them into the Work
 * folder, which must then hold setting.json. ObtainBrotherMdtInstaller must run before DoRequest,
 * because it is what provides a signed settingcmd.exe. DoRequest always runs eula first and then
 * runs either retrieve followed by unpack, or pack followed by apply; each step runs only if the
 * one before it succeeded. Every step reports into the same ProxyRspBrotherDto, so messages
 * accumulate and exitCode holds the result of the last step that ran.
 */
using Newtonsoft.Json;
using PixDefault;
using PixStreamCrypt;
using SecureTempManagement;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace DeviceCommManager.Brother
{
    [SupportedOSPlatform("windows")]
    internal class BrotherMdt
    {
        // Name of the temporary working folder handed to TempDir.
        private const string BrotherMdtTempFolder = "brotherMdtTemp";
        private const string JsonExtension = ".json";
        private const string EdpkExtension = ".edpk";

        /// <summary>
        /// Both folders live under TempDir: Zips holds the request zip, the downloaded installer
        /// zip and the response zip, while Work holds the extracted request files and the tool's
        /// outputs, and Work is what gets zipped back.
        /// </summary>
        internal const string ZipsFolder = "Zips";
        internal const string WorkFolder = "Work";

        // Folder under the root program directory that the installer .zip is expanded into.
        internal const string BrotherMdtFolder = "brotherMdt";

        /// <summary>
        /// setting.json is the input to retrieve and pack, and setting.edpk is the packed file
        /// those steps write and that unpack and apply then read.
        /// </summary>
        internal const string SettingFileNameWithoutExtension = "setting";
        internal const string SettingJsonFileName = SettingFileNameWithoutExtension + JsonExtension;
        internal const string SettingEdpkFileName = SettingFileNameWithoutExtension + EdpkExtension;
        internal const string SnmpIniFileName = "snmp.ini";

        // These are the SettingCommandNames that are supported.
        private static readonly HashSet<string> SupportedCommandNames = new() { CommandNameRetrieve, CommandNameApply };
        /// <summary>
        /// These are the five verbs that can go first in a settingcmd.exe argument list; eula,
        /// unpack and pack are issued only by the internal step chains, and the constructor never
        /// accepts them from a request.
        /// </summary>
        internal const string CommandNameEula = "eula";
        internal const string CommandNameRetrieve = "retrieve";
        internal const string CommandNameUnpack = "unpack";
        internal const string CommandNamePack = "pack";
        internal const string CommandNameApply = "apply";

        /// <summary>
        /// The pack step places --packfiles last and then appends the paths of the files to pack as
        /// trailing arguments.
        /// </summary>
        internal const string CommandOptionAgree = "--agree";
        internal const string CommandOptionIp = "--ip";
        internal const string CommandOptionPassword = "--password";
        internal const string CommandOptionNetworkSettingPath = "--networksettingpath";
        internal const string CommandOptionPackFiles = "--packfiles";
        internal const string CommandOptionInputFile = "--file";
        internal const string CommandOptionOutputFile = "--output";
        internal const string CommandOptionUnpackDir = "--unpackdir";
        // The inner subprocess gets 5 minutes, after which it is killed (NOT THE WHOLE PROCESS TREE)
        // and the kill is allowed another 3 minutes to complete.
        internal const int BrotherInstExeTimeoutMillis = 300000;
        internal const int BrotherInstExeKillTimeoutMillis = 180000;
        /// <summary>
        /// These exit codes are written into responseDto.exitCode in place of a real process exit
        /// code (1 and 2 after a timeout, 3 for an unknown command in DoRequest, 4 when running the
        /// process threw); any nonzero value marks the step as failed.
        /// </summary>
        private const int ExitCodeExeTimedOutKilled = 1;
        private const int ExitCodeExeTimedOutKillTimedOut = 2;
        private const int ExitCodeUnknownCommand = 3;
        private const int ExitCodeExeFailedToStart = 4;
        /// <summary>
        /// A stdout line equal to this text (case-insensitive) switches that line and every later
        /// stdout line of the same process to error reporting.
        /// </summary>
        private const string MdtErrorsMarker = "errors:";

        /// <summary>
        /// The executable sits at &lt;installer folder&gt;\SettingCommand\settingcmd.exe inside the
        /// unzipped installer.
        /// </summary>
        private const string SettingCommandFolderName = "SettingCommand";
        private const string SettingCmdExeName = "settingcmd.exe";

        // Brother Management Tools temporary folder under tempDir.dirPath
        internal readonly TempDir TempDir;  // must dispose
        /// <summary>
        /// Stays null unless a history root is configured and the per-request folder was created;
        /// every copy into it is guarded by a null check.
        /// </summary>
        internal readonly string BrotherSettingHistoryDir; // optionally created for debugging
        internal readonly Uri BrotherMdtZipUri;
        private readonly string _networkSettingFileName; // empty means do not call settingcmd.exe with --networksettingpath
        /// <summary>
        /// This is the download file name without its extension, used as the installer's folder
        /// name, so a URL path ending in abc.zip installs under brotherMdt\abc.
        /// </summary>
        private readonly string _brotherMdtZipFileNameWithoutExtension;
        internal readonly string SettingCommandName;
        private readonly string _ip;
        /// <summary>
        /// The password is converted back to plain text only while building each settingcmd.exe
        /// argument list.
        /// </summary>
        internal readonly SecureString Password;

        private static string BrotherMdtInstallersRootDirPath => Path.Combine(DefaultValues.getRootProgramDir(null), BrotherMdtFolder);
        internal static string BrotherInstExeRelativePath => Path.Combine(SettingCommandFolderName, SettingCmdExeName);
        internal static TempDir GetNewTempDirForInstallRequest() => new TempDir(BrotherMdtTempFolder, true);

        /// <summary>
        /// Full layout: &lt;root program dir&gt;\brotherMdt\&lt;zip
        /// name&gt;\SettingCommand\settingcmd.exe.
        /// </summary>
        private string BrotherMdtInstallerDirPath => Path.Combine(BrotherMdtInstallersRootDirPath, _brotherMdtZipFileNameWithoutExtension);
        private string ZipsDir => Path.Combine(TempDir.DirPath, ZipsFolder);
        internal string WorkDir => Path.Combine(TempDir.DirPath, WorkFolder);
        internal string SettingJsonFilePath => Path.Combine(WorkDir, SettingJsonFileName);
        /// <summary>
        /// Returning "" when no name was given lets AddNetworkSettingPath leave out the option
        /// entirely.
        /// </summary>
        internal string NetworkSettingPath => string.IsNullOrEmpty(_networkSettingFileName) ? "" : Path.Combine(WorkDir, _networkSettingFileName);
        internal string SettingEdpkFilePath => Path.Combine(WorkDir, SettingEdpkFileName);
        internal string BrotherInstExePath => Path.Combine(BrotherMdtInstallerDirPath, BrotherInstExeRelativePath);

        /// <summary>
        /// Lets a caller replace how settingcmd.exe is launched; an implementation reports into
        /// responseDto and returns whether the step succeeded, which decides whether the next step
        /// runs.
        /// </summary>
        public delegate bool DelegateExecute(
            string exePath, List<string> args, ProxyRspBrotherDto responseDto, int exeTimeoutMillis, int exeKillTimeoutMillis);
        private readonly DelegateExecute _execute;

        /// <summary>
        /// Uses ExecuteCommandExe, which starts a real process, as the executor.
        /// </summary>
        public BrotherMdt(TempDir tempDir, ProxyBrotherArgsDto requestDto) : this(tempDir, requestDto, (DelegateExecute)ExecuteCommandExe)
        {
        }

        /// <summary>
        /// Throws on any invalid request; on success Work holds the extracted request zip including
        /// setting.json. TempDir is stored here but not disposed, so the caller keeps ownership.
        /// </summary>
        public BrotherMdt(TempDir tempDir, ProxyBrotherArgsDto requestDto, DelegateExecute execute)
        {
            Log.Info("Construct a BrotherMdt, validating that _args[0] is a SupportedSettingCommandName.");
            TempDir = tempDir;
            _execute = execute;
            // installerArgs has the shape of a settingcmd.exe command line, e.g. ["retrieve",
            // "--ip", "<ip>", "--password", "<base64>"], with the verb first.
            List<string> args = requestDto.installerArgs ?? throw new Exception($"{nameof(BrotherMdt)}() constructor failed because {nameof(args)} == null !");
            if (args.Count < 1)
            {
                // Must specify at least the SettingCommandName = args[0]
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because no arguments were supplied !");
            }
            SettingCommandName = args[0];
            if (!SupportedCommandNames.Contains(SettingCommandName))
            {
                // Must specify at least the SettingCommandName = .arg[0] as either "retrieve" or "apply"
                // Other SettingCommandName(s) supported by settingcmd.exe are: "eula", "unpack" or "pack".
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because unsupported SettingCommandName={SettingCommandName}");
            }
            // GetParameterValue returns "" when the option is absent or is the last argument, so
            // both cases are rejected here.
            _ip = GetParameterValue(args, CommandOptionIp);
            if (string.IsNullOrEmpty(_ip))
            {
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because ip argument missing !");
            }
            Log.Info($"{nameof(SettingCommandName)}={SettingCommandName}, ip={_ip}");
            // The password value is base64 of encrypted bytes: it is decoded, decrypted with the
            // tenant id through PixDecryptorStream, read as text, and kept only as a SecureString.
            var encryptedPassword = GetParameterValue(args, CommandOptionPassword) ?? throw new Exception($"{nameof(BrotherMdt)}() constructor failed because argument null !");
            using (var ms = new MemoryStream(Convert.FromBase64String(encryptedPassword)))
            using (var ds = new PixDecryptorStream(ms, DefaultValues.TenantID, PixEncryptionType.From2024_03))
            using (var sr = new StreamReader(ds))
            {
                Password = InstallerUtils.SecureStringHelper.GetSecureString(sr.ReadToEnd());
            }

            // Will be empty string "" if the request did not specify .networkSettingPath.  (This is the norm.)
            _networkSettingFileName = GetParameterValue(args, CommandOptionNetworkSettingPath);
            Log.Info($"Received parameter {CommandOptionNetworkSettingPath}={_networkSettingFileName}");
            // Rejects names that resolve outside Work: "..\\x.ini" climbs out, and a rooted name
            // such as "C:\\x.ini" makes Path.Combine drop WorkDir, so it fails the check too.
            if (!string.IsNullOrEmpty(_networkSettingFileName) && !IsPathInsideDir(WorkDir, Path.Combine(WorkDir, _networkSettingFileName)))
            {
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because {CommandOptionNetworkSettingPath} is outside the work folder !");
            }
            try
            {
                Log.Info($"Parse {nameof(BrotherMdtZipUri)} !");
                // Only the last segment of the URL path matters afterwards; it names the installer
                // folder.
                BrotherMdtZipUri = new Uri(requestDto.downloadUrl);
                string fileNameWithExtension = Path.GetFileName(BrotherMdtZipUri.AbsolutePath);
                _brotherMdtZipFileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileNameWithExtension);
            }
            catch (Exception e)
            {
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed parsing url={requestDto.downloadUrl}, exception={e.Message}");
            }
            // The data must be non-empty because it is written out as the request zip and
            // extracted below.
            if (requestDto.data == null || requestDto.data.Length == 0)
            {
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because requestDto.data is null or empty !");
            }
            // The history folder is only for diagnostics, so any failure inside this try is logged
            // and construction continues without it.
            var brotherSettingHistoryDir = string.Empty;
            try
            {
                brotherSettingHistoryDir = DefaultValues.getBrotherSettingHistoryDir();
                if (!string.IsNullOrEmpty(brotherSettingHistoryDir))
                {
                    // The millisecond-resolution stamp gives each request its own subfolder under
                    // <history root>\<ip>.
                    string yyyybMMdDHHmmssfff = DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff");
                    var historyRootDir = brotherSettingHistoryDir;
                    brotherSettingHistoryDir = Path.Combine(historyRootDir, _ip, yyyybMMdDHHmmssfff);
                    // _ip comes from the request and becomes a path segment, so a value such as
                    // "..\\.." must not place the folder outside the history root.
                    if (!IsPathInsideDir(historyRootDir, brotherSettingHistoryDir))
                    {
                        throw new Exception($"ip={_ip} does not form a folder under the history directory");
                    }
                    Directory.CreateDirectory(brotherSettingHistoryDir);
                    // If here, successfully created the diagnostic directory as the history of interactions with this printer.
                    BrotherSettingHistoryDir = brotherSettingHistoryDir;
                    Log.Info($"For your debugging purposes, created directory {nameof(BrotherSettingHistoryDir)}={BrotherSettingHistoryDir}");
                }
            }
            catch (Exception e)
            {
                // Stubbornly continuing in spite of not being able to create the diagnostic directory.
                Log.Error($"Continuing in spite of failed to create for debugging purposes, directory {nameof(brotherSettingHistoryDir)}={brotherSettingHistoryDir}, exception={e.Message}");
            }

            // Kept only to name the missing file in the error message below.
            var inputSettingJsonFileName = SettingJsonFileName;
            var zipsDir = ZipsDir;  // must create zipsDir next
            // Create ZipsDir if not already created, although it is unlikely to already exist
            Log.Info($"Create {nameof(ZipsDir)} if not alreadty created");
            _ = Directory.CreateDirectory(zipsDir);
            // The request zip is saved as "<verb>.Zip", e.g. Zips\retrieve.Zip, which is also the
            // name its history copy gets.
            var fileNameWithZipExtension = SettingCommandName + ".Zip";
            var setting_CommandName_zip_filePath = Path.Combine(zipsDir, fileNameWithZipExtension);
            File.WriteAllBytes(setting_CommandName_zip_filePath, requestDto.data);
            if (BrotherSettingHistoryDir != null)
            {
                CopyFileToBrotherSettingHistoryDir(setting_CommandName_zip_filePath);
            }
            // Creates Work if needed; setting.json must be at the root of the zip, because the
            // check that follows looks only at Work\setting.json.
            ZipFile.ExtractToDirectory(setting_CommandName_zip_filePath, WorkDir);
            if (!File.Exists(SettingJsonFilePath))
            {
                throw new Exception($"{nameof(BrotherMdt)}() constructor failed because requestDto.data Zip is missing {nameof(inputSettingJsonFileName)}={inputSettingJsonFileName}");
            }
        }

        // Throws if there is a problem
        public void ObtainBrotherMdtInstaller()
        {
            try
            {
                // An installer folder that already holds settingcmd.exe for this zip name is
                // reused without downloading.
                if (File.Exists(BrotherInstExePath))
                {
                    Log.Info($"No need to download installer because it is already present: {nameof(BrotherInstExePath)}={BrotherInstExePath}");
                }
                else
                {
                    var rootInstallersDirPath = BrotherMdtInstallersRootDirPath;
                    // Before a new download, the whole installers root is deleted, which removes
                    // every other installer version; a failed delete is only logged and the
                    // download still proceeds.
                    if (Directory.Exists(rootInstallersDirPath))
                    {
                        Log.Warning($"Must now download a new Brother installer called {_brotherMdtZipFileNameWithoutExtension}.zip so first, DELETE ALL (now obsolete previous installer) " +
                            $"FILES UNDER brotherMdtInstallersRootDirPath={rootInstallersDirPath}");
                        // DELETE ALL OBSOLETE PREVIOUS BROTHER MDT INSTALLERS
                        try
                        {
                            // Recursively!
                            Directory.Delete(rootInstallersDirPath, true);
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Continue in spite of error deleting old BrotherMassDeploymentTool folders.  error={e.Message}");
                        }
                    }
                    _ = Directory.CreateDirectory(ZipsDir);
                    // Despite its name, workDirPath is the file path Zips\BrotherMdtTemp.zip,
                    // where the download is saved before being unzipped into the installer folder.
                    const string unzipDirName = "BrotherMdtTemp";
                    var workDirPath = Path.Combine(ZipsDir, unzipDirName + ".zip");
                    UpgradeManager.UpgradeMgr.downloadAndUnzip(BrotherMdtZipUri, workDirPath, BrotherMdtInstallerDirPath);
                    if (!File.Exists(BrotherInstExePath))
                    {
                        throw new Exception("Aborting because Brother settingcmd.exe utility is missing !");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure in this block is rethrown with the inner message kept in the text.
                throw new Exception($"Failed to obtain Brother MDT Installer, exception={e.Message}");
            }

            // The signature check sits outside the try, so it applies both to a reused executable
            // and to a freshly downloaded one, and its exception is not rewrapped.
            if (!NetworkUtils.Win32Utils.IsSigned(BrotherInstExePath))
            {
                throw new Exception("Aborting because Brother settingcmd.exe signature verification failed !");
            }
        }

        // Put messages in the responseDto argument and log messages.
        internal void DoRequest(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"{nameof(_execute)} commands and update {nameof(responseDto)} for {nameof(SettingCommandName)}={SettingCommandName}");
            // Accepting the EULA is a precondition of every run; if it fails, its own exit code is
            // left in responseDto.
            if (Eula(responseDto))
            {   // Eula() is called every time, for maximum resilience/safety.
                switch (SettingCommandName)
                {
                    case CommandNameRetrieve:
                        RetrieveAndUnpack(responseDto);
                        break;
                    case CommandNameApply:
                        PackAndApplyOrUninstall(responseDto);
                        break;
                    default:
                        // SettingCommandName was checked in the BrotherMdt constructor so this would be a programmatic error !
                        var msg = "Failed due to programmatic error unsupported !";
                        responseDto.Error(msg);
                        Log.Error(msg);
                        // The exit code is set by hand here because no process ran.
                        responseDto.exitCode = ExitCodeUnknownCommand;
                        break;
                }
            }
            else
            {
                var msg = "Agree failed so aborted !";
                Log.Error(msg);
                responseDto.Error(msg);
            }
            // exitCode is overwritten by each step that runs, so this logs the outcome of the last
            // step attempted.
            string resultMsg = $"{nameof(BrotherMdt)}.{nameof(DoRequest)}() returning with ExitCode=" + responseDto.exitCode;
            Log.Info(resultMsg);
        }

        // Always call this command with args {CommandNameEula, CommandOptionAgree}
        private bool Eula(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"Invoking settingcmd.exe {CommandNameEula}.");
            var args = new List<string> { CommandNameEula, CommandOptionAgree };
            return ExecuteSettingCmdExe(args, responseDto);
        }

        // Retrieve the settings from the printer, then unpack them.
        private void RetrieveAndUnpack(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"Invoking settingcmd.exe {CommandNameRetrieve}.");
            // settingcmd.exe retrieve --ip 192.168.0.23 --password Brother --file "setting.json" --output "setting.edpk"
            var args = new List<string> {
                CommandNameRetrieve, CommandOptionIp, _ip,
                CommandOptionPassword, InstallerUtils.SecureStringHelper.GetString(Password),
                CommandOptionInputFile, SettingJsonFilePath,
                CommandOptionOutputFile, SettingEdpkFilePath
            };
            // Retrieve and apply receive --networksettingpath only when the request named a file;
            // pack and unpack never receive it.
            AddNetworkSettingPath(args);
            if (ExecuteSettingCmdExe(args, responseDto))
            {
                Log.Info("Delete original setting.json from Working folder because it is not needed in responseDto.data Zip.");
                // After retrieve, setting.json is removed so it is not part of the response zip;
                // unpack runs only when retrieve succeeded.
                File.Delete(SettingJsonFilePath);

                Unpack(responseDto);
            }
        }

        // Unpack the retrieved settings and zip them into the response.
        private void Unpack(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"Invoking settingcmd.exe {CommandNameUnpack} {nameof(SettingEdpkFilePath)}={SettingEdpkFilePath}");
            // settingcmd.exe unpack --file "setting.edpk" --unpackdir "Working"  --password Brother
            var args = new List<string> {
                CommandNameUnpack,
                CommandOptionPassword, InstallerUtils.SecureStringHelper.GetString(Password),
                CommandOptionInputFile, SettingEdpkFilePath,
                CommandOptionUnpackDir, WorkDir
            };
            if (ExecuteSettingCmdExe(args, responseDto))
            {
                Log.Info("Delete setting.edpk from Working folder because it is not needed in responseDto.data Zip.");
                // Once setting.edpk is removed, the response zip holds whatever remains in Work:
                // the unpacked files plus any other files that came in the request zip.
                File.Delete(SettingEdpkFilePath);

                Log.Info("Creating Response Zip.");
                var zipsDir = ZipsDir;
                var response_zip_filePath = Path.Combine(zipsDir, "response.zip");
                // Create ZipsDir if not already created, although it is unlikely to already exist
                Log.Info($"Create {nameof(ZipsDir)} if not already created");
                _ = Directory.CreateDirectory(zipsDir);
                // Zips is separate from Work, so the archive does not include itself;
                // CreateFromDirectory throws if response.zip already exists.
                ZipFile.CreateFromDirectory(WorkDir, response_zip_filePath);
                if (BrotherSettingHistoryDir != null)
                {
                    CopyFileToBrotherSettingHistoryDir(response_zip_filePath);
                }
                // The response data is set only when retrieve and unpack both succeeded; otherwise
                // it stays null.
                responseDto.data = File.ReadAllBytes(response_zip_filePath);
            }
        }

        // Pack the settings, then apply them to the printer.
        private void PackAndApplyOrUninstall(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"Invoking settingcmd.exe {CommandNamePack} {nameof(SettingJsonFilePath)}={SettingJsonFilePath}");
            // settingcmd.exe pack --file "setting.json" --output "setting.edpk" --packfiles
            var args = new List<string> {
                CommandNamePack,
                CommandOptionPassword, InstallerUtils.SecureStringHelper.GetString(Password),
                CommandOptionOutputFile, SettingEdpkFilePath,
                CommandOptionPackFiles
            };
            // Do not deploy a copy of the network setting file (snmp.ini) to the printer.  This would be a security vulnerability.
            if (string.IsNullOrEmpty(_networkSettingFileName))
            {
                // Log error at least once due to logic bug that should always have .networksettingpath parameter by now !
                Log.Error("Continue in spite of Error --networksettingpath parameter missing or empty !");
            }
            // Lists only the files directly in Work, not subfolders, and drops any whose path ends
            // with the network setting name. setting.edpk does not exist yet at this point, so it
            // is not listed either.
            List<string> filesToPackButNotSnmpIni = Directory.GetFiles(WorkDir)
                .Where(path => string.IsNullOrEmpty(_networkSettingFileName) || !path.EndsWith(_networkSettingFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The file paths follow --packfiles as trailing arguments.
            args.AddRange(filesToPackButNotSnmpIni);
            if (ExecuteSettingCmdExe(args, responseDto))
            {
                // Apply runs only if pack succeeded, so it always reads a setting.edpk packed from
                // the current Work folder.
                ApplyOrUninstall(responseDto);
            }
        }

        // Apply the packed settings to the printer.
        private void ApplyOrUninstall(ProxyRspBrotherDto responseDto)
        {
            Log.Info($"Invoking settingcmd.exe {nameof(SettingCommandName)}={SettingCommandName}");
            // settingcmd.exe apply --ip 192.168.0.23 --password Brother --file "setting.edpk"
            var args = new List<string> {
                CommandNameApply,
                CommandOptionIp, _ip,
                CommandOptionPassword, InstallerUtils.SecureStringHelper.GetString(Password),
                CommandOptionInputFile, SettingEdpkFilePath
            };
            AddNetworkSettingPath(args);
            // The result is ignored because the outcome is already recorded in
            // responseDto.exitCode.
            _ = ExecuteSettingCmdExe(args, responseDto);
        }

        private void AddNetworkSettingPath(List<string> args)
        {
            var networkSettingPath = NetworkSettingPath;
            if (!string.IsNullOrEmpty(networkSettingPath))
            {
                args.Add(BrotherMdt.CommandOptionNetworkSettingPath);
                args.Add(networkSettingPath);
            }
        }

        /// <summary>
        /// The trailing separator stops C:\Work2 from counting as inside C:\Work; the comparison
        /// ignores case, and a path equal to the folder itself returns false.
        /// </summary>
        private static bool IsPathInsideDir(string dirPath, string path)
        {
            var fullDir = Path.GetFullPath(dirPath);
            if (!fullDir.EndsWith(Path.DirectorySeparatorChar))
            {
                fullDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the token after the first occurrence of the option, or "" if the option is
        /// missing or last; ["apply", "--ip"] gives "", and ["--ip", "--password"] gives
        /// "--password".
        /// </summary>
        private static string GetParameterValue(List<string> args, string parameterName)
        {
            int indexOfParameterName = args.IndexOf(parameterName);
            if (0 > indexOfParameterName || indexOfParameterName >= args.Count - 1)
            {
                return "";
            }
            return args[indexOfParameterName + 1];
        }

        /// <summary>
        /// Joins the arguments with single spaces; when masking, the token right after --password
        /// becomes "*". For example, [retrieve, --password, p w] gives "retrieve --password *" when
        /// masked and retrieve --password "p w" when not.
        /// </summary>
        private static string ToCommandLineArgumentsString(List<string> args, bool isMaskPassword)
        {
            var builder = new StringBuilder();
            var space = string.Empty;
            bool isPassword = false;
            for (int iArg = 0; iArg < args.Count; ++iArg)
            {
                if (0 < iArg)
                {
                    space = " ";
                }
                var arg = args[iArg];
                var result = (isPassword && isMaskPassword) ? "*" : FormatCommandLineParameter(arg);
                builder.Append(space + result);
                isPassword = (arg == CommandOptionPassword);
            }
            var argumentsString = builder.ToString();
            return argumentsString;
        }

        /// <summary>
        /// Turns each " into \" and wraps the whole value in quotes when it holds a space or a
        /// quote, so a"b becomes "a\"b".
        /// </summary>
        private static string FormatCommandLineParameter(string parameter)
        {
            const string doubleQuoteString = "\"";
            const string escapedDoubleQuoteString = @"\" + doubleQuoteString;
            var escapedValue = parameter.Replace(doubleQuoteString, escapedDoubleQuoteString);
            if (parameter.Contains(' ') || parameter.Contains(doubleQuoteString))
            {
                escapedValue = doubleQuoteString + escapedValue + doubleQuoteString;
            }
            return escapedValue;
        }

        // Returns true on success; a later step is skipped when an earlier one fails.
        // For example, Apply is skipped if Pack fails.
        private bool ExecuteSettingCmdExe(List<string> args, ProxyRspBrotherDto responseDto)
        {
            // Every step uses the same executable path and the same fixed timeouts.
            return _execute(BrotherInstExePath, args, responseDto, BrotherInstExeTimeoutMillis, BrotherInstExeKillTimeoutMillis);
        }

        /// <summary>
        /// Returns true only when the process exits by itself with code 0; otherwise exitCode holds
        /// the process code or one of the exit codes 1, 2 or 4.
        /// </summary>
        internal static bool ExecuteCommandExe(
            string exePath, List<string> args, ProxyRspBrotherDto responseDto, int exeTimeoutMillis, int exeKillTimeoutMillis)
        {
            const string eventName = "ExecuteCommandExe";
            bool encounteredErrorsMarker = false;
            // args[0], the verb, labels every message and log line for this run.
            var commandName = args[0]; // i.e. args.First()
            var watch = new Stopwatch();
            watch.Start();
            // Passwords are masked in the logged arguments.
            var argumentsString = "arguments=";
            // The masked form is used only for logs; the real command line is built separately
            // when the process is configured.
            argumentsString += ToCommandLineArgumentsString(args, true);
            Log.Debug($"Starting Process " + argumentsString);
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.Arguments = ToCommandLineArgumentsString(args, false);
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    // The lambda captures the local flag and passes it by reference, so the errors
                    // marker state carries over between stdout lines of this one process.
                    process.OutputDataReceived += (_, eventArgs) => HandleStdOut(commandName, eventArgs.Data, responseDto, ref encounteredErrorsMarker);
                    process.ErrorDataReceived += (_, eventArgs) => HandleStdErr(commandName, eventArgs.Data, responseDto);

                    process.Start();
                    // Asynchronous reading has to start after Start, and both redirected streams
                    // are drained so the child cannot block on a full pipe.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    Log.Debug($"Started Process, now WaitForExit, " + argumentsString);

                    // The bool result is not used; HasExited decides between the normal path and
                    // the timeout path.
                    process.WaitForExit(exeTimeoutMillis);
                    if (process.HasExited)
                    {
                        // This overwrites any exit code left by an earlier step.
                        responseDto.exitCode = process.ExitCode;
                        if (responseDto.exitCode == 0)
                        {
                            Log.Info("Process succeeded " + argumentsString);
                        }
                        else
                        {
                            var msg = $"Process failed with exitCode={responseDto.exitCode}";
                            Log.Error(msg);
                            responseDto.Error(msg, eventName);
                        }
                    }
                    else
                    {
                        // Kill hung command.
                        var msg = $"Process failed to stop, so kill command=" + commandName;
                        Log.Error(msg);
                        responseDto.Error(msg, eventName);  // So if kill is successful, exit code = 1.
                        // Kill() without arguments ends only settingcmd.exe, not any child
                        // processes it started.
                        process.Kill();
                        if (process.WaitForExit(exeKillTimeoutMillis))
                        {
                            responseDto.exitCode = ExitCodeExeTimedOutKilled;
                            msg = "killed command=" + commandName;
                        }
                        else
                        {
                            responseDto.exitCode = ExitCodeExeTimedOutKillTimedOut;
                            msg = "Failed to kill command=" + commandName;
                        }
                        Log.Error(msg);
                        responseDto.Error(msg, eventName);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception thrown in the try block lands here, not only a failed Start, and
                // each one is reported with exit code 4.
                var msg = "Failed to start command=" + commandName;
                Log.Error(msg);
                responseDto.exitCode = ExitCodeExeFailedToStart;
                responseDto.Error(msg + ", exception=" + e.Message, eventName);  // Include exception message as part of lower level msg
            }

            watch.Stop();
            Log.Info("Took elapsedMillis=" + watch.ElapsedMilliseconds + ", " + argumentsString + ", exitCode=" + responseDto.exitCode);
            // Handler output written to stderr or after the errors marker adds messages but does
            // not change this result.
            return responseDto.exitCode == 0;
        }

        // Handle StandardOutput data received from the process.
        private static void HandleStdOut(string command, string outputTextLine, ProxyRspBrotherDto responseDto, ref bool encounteredErrorsMarker)
        {
            // A null line means the stream has ended, and blank lines are skipped.
            if (!string.IsNullOrEmpty(outputTextLine))
            {
                var msg = SanitizeAndFormatMessageFromSettingCmdExe(command, outputTextLine);
                // The marker line itself is reported as an error, because the flag is set before
                // it is checked.
                if (outputTextLine.Equals(MdtErrorsMarker, StringComparison.OrdinalIgnoreCase))
                {
                    // After printing this message, all further output is error logging.
                    encounteredErrorsMarker = true;
                }

                if (encounteredErrorsMarker)
                {
                    Log.Error(msg);
                    responseDto.Error(msg);
                }
                else
                {
                    Log.Info(msg);
                }
            }
        }

        // Handle StandardError data received from the process.
        private static void HandleStdErr(string command, string outputTextLine, ProxyRspBrotherDto responseDto)
        {
            // Each non-empty stderr line is recorded as an error, even when the process exit code
            // turns out to be 0.
            if (!string.IsNullOrEmpty(outputTextLine))
            {
                var msg = SanitizeAndFormatMessageFromSettingCmdExe(command, outputTextLine);
                Log.Error(msg);
                responseDto.Error(msg);
            }
        }

        private static string SanitizeAndFormatMessageFromSettingCmdExe(string command, string outputTextLine)
        {
            // A line that mentions "password" in any case is replaced as a whole, not just the
            // matching part.
            var sanitizedCommandOutput = outputTextLine.Contains("password", StringComparison.OrdinalIgnoreCase) ?
                "Abbreviated!" // which helps avoid accidental logging a password in the output of the command !
                : outputTextLine;
            // Produces text such as "command=retrieve, output=<line>".
            return $"{nameof(command)}=" + command + ", output=" + sanitizedCommandOutput;
        }

        private void CopyFileToBrotherSettingHistoryDir(string fromPath)
        {
            CopyFileToDir(fromPath, BrotherSettingHistoryDir);
        }

        private static void CopyFileToDir(string fromPath, string toDir)
        {
            string fileName = Path.GetFileName(fromPath);
            var toPath = Path.Combine(toDir, fileName);
            // File.Copy does not overwrite here, but each request's timestamped folder gets
            // distinct names (<verb>.Zip and response.zip).
            File.Copy(fromPath, toPath);
        }
    }



    /// <summary>
    /// The request shape: the settingcmd.exe-style argument list, the installer zip URL, and the
    /// zip bytes of the input settings.
    /// </summary>
    public class ProxyBrotherArgsDto
    {
        public List<string> installerArgs;
        public string downloadUrl;
        public byte[] data;
    }
}

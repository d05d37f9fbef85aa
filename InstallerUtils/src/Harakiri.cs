using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using PixDefault;
using SimpleLog;

namespace InstallerUtils
{
    /// <summary>
    /// The cloud has answered 410 Gone naming this workstation's tenant: the tenant no longer
    /// exists, so the client removes itself from the machine.
    /// </summary>
    public class Harakiri
    {
        private const string uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string pkgutil = "/usr/sbin/pkgutil";

        /// <summary>
        /// Every later cloud call gets the same 410, so only the first one acts.
        /// </summary>
        private static int started = 0;

        /// <summary>
        /// Windows: starts the uninstaller registered for the installation folder; it stops the
        /// service (and so this process) and removes the client. macOS: removes the files of the
        /// installer package that holds this program, forgets its receipt and ends the process.
        /// </summary>
        public static void endGame()
        {
            if (Interlocked.Exchange(ref started, 1) == 1)
            {
                return;
            }
            Log.Info("Harakiri: Tenant {0} is gone, uninstalling the client", DefaultValues.TenantID);
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    startUninstallWin();
                }
                if (OperatingSystem.IsMacOS())
                {
                    uninstallMac();
                    Log.Info("Harakiri: Client removed, ending the process");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Harakiri: Uninstall failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Finds the Add/Remove Programs entry whose InstallLocation is the program folder, in
        /// the 64- and 32-bit views, and starts its silent uninstall.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void startUninstallWin()
        {
            string programDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DefaultValues.getRootProgramDir(null)));
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = hklm.OpenSubKey(uninstallKey))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            string location = entry?.GetValue("InstallLocation") as string;
                            if (String.IsNullOrWhiteSpace(location) ||
                                !String.Equals(Path.TrimEndingDirectorySeparator(location.Trim()), programDir, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            string exe;
                            string args;
                            if (entry.GetValue("WindowsInstaller") is int msi && msi == 1)
                            {
                                // An MSI entry is named after its product code.
                                exe = "msiexec.exe";
                                args = String.Format("/x {0} /qn /norestart", name);
                            }
                            else
                            {
                                string cmd = (entry.GetValue("QuietUninstallString") ?? entry.GetValue("UninstallString")) as string;
                                if (String.IsNullOrWhiteSpace(cmd))
                                {
                                    continue;
                                }
                                splitCommand(cmd.Trim(), out exe, out args);
                            }
                            Log.Info("Harakiri: Starting uninstall: {0} {1}", exe, args);
                            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true });
                            return;
                        }
                    }
                }
            }
            Log.Error("Harakiri: No uninstall entry for {0}", programDir);
        }

        /// <summary>
        /// "\"C:\x y\unins000.exe\" /SILENT" gives the quoted path and the rest; an unquoted
        /// command is split at the first space.
        /// </summary>
        private static void splitCommand(string cmd, out string exe, out string args)
        {
            int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) : cmd.IndexOf(' ');
            if (end < 0)
            {
                exe = cmd.Trim('"');
                args = string.Empty;
                return;
            }
            exe = cmd.Substring(0, end).Trim('"');
            args = cmd.Substring(end + 1).Trim();
        }

        /// <summary>
        /// The package that installed this program (its receipt lists the executable): its
        /// files are deleted below the package's install location, then the receipt is forgotten.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static void uninstallMac()
        {
            string program = Environment.ProcessPath;
            string pkgId = pkgValue(runPkgutil("--file-info", program), "pkgid");
            if (String.IsNullOrEmpty(pkgId))
            {
                throw new InvalidOperationException("no package receipt holds " + program);
            }
            string pkgInfo = runPkgutil("--pkg-info", pkgId);
            string root = Path.Combine(pkgValue(pkgInfo, "volume") ?? "/", pkgValue(pkgInfo, "location") ?? string.Empty);
            Log.Info("Harakiri: Removing package {0} from {1}", pkgId, root);

            foreach (string file in runPkgutil("--only-files", "--files", pkgId).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string path = Path.Combine(root, file);
                try
                {
                    // Deletes a symbolic link itself, and does nothing for a file already gone.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    Log.Debug("Harakiri: Not deleted {0}: {1}", path, ex.Message);
                }
            }
            runPkgutil("--forget", pkgId);
        }

        /// <summary>
        /// The value of a "name: value" line of pkgutil's output, or null.
        /// </summary>
        private static string pkgValue(string output, string name)
        {
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith(name + ":"))
                {
                    return line.Substring(name.Length + 1).Trim();
                }
            }
            return null;
        }

        private static string runPkgutil(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(pkgutil)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using (Process proc = Process.Start(psi))
            {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    throw new InvalidOperationException(String.Format("pkgutil {0} failed: {1}", String.Join(" ", args), proc.ExitCode));
                }
                return output;
            }
        }
    }
}

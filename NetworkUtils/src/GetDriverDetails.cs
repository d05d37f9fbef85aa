/*
 * Gets driver package details by running DISM's get-driverinfo query on an inf file and parsing
 * its English text output into an infInfo, with one dvrInfo for each distinct device description.
 * getDriverInfo starts the process and hands it to parseResult. parseResult reads standard output
 * to the end and fills the shared infInfo in place. The caller gets that object back even when the
 * run or the parse fails, with only the fields set up to that point.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace NetworkUtils
{
    public class GetDriverDetails
    {
        /// <summary>
        /// Parsed result for one inf file. version and vendor come from the output, and driverpath
        /// holds only the file name.
        /// </summary>
        public class infInfo
        {
            public string os;
            public string vendor;
            public string driverpath;
            public string language;
            public string version;
            public List<dvrInfo> devices;
            public bool signed;

            /// <summary>
            /// signed starts as true and nothing shown changes it. language takes the two-letter
            /// code of the installed UI culture, such as "en".
            /// </summary>
            public infInfo()
            {
                devices = new List<dvrInfo>();
                signed = true;
                language = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            }

        }
        /// <summary>
        /// One device block from the output: its Description as name, plus the shortened hardware
        /// IDs that passed the filters in parseResult.
        /// </summary>
        public class dvrInfo
        {
            public string name;
            public List<string> hwIds;

            public dvrInfo()
            {
                hwIds = new List<string>();
            }
        }


        /// <summary>
        /// Never returns null; on failure the exception is logged and a partly filled infInfo comes
        /// back. trimName decides whether Description values lose trailing spaces.
        /// </summary>
        public static infInfo getDriverInfo(string infPath, bool trimName = true)
        {
            IntPtr pv = 0 ;
            GetDriverDetails.infInfo a = new GetDriverDetails.infInfo();
            if (OperatingSystem.IsWindows())
            {
                // On a 64-bit process or OS, file system redirection is turned off for the run so
                // the System32 path below resolves to the native folder; pv goes to both the
                // disable and enable calls.
                if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
                {
                    Win32Utils.Wow64DisableWow64FsRedirection(ref pv);
                }
            }
            try
            {
                String tempCmd = "c:\\windows\\system32\\dism";
                // Double quotes are stripped so the path cannot close the quoted /driver: argument
                // early. /english keeps the key names that parseResult matches in English.
                String args = String.Format("/online /get-driverinfo /driver:\"{0}\" /english", infPath?.Replace("\"", ""));
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(tempCmd, args);
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = false;
                    p.StartInfo.Verb = "runas";
                    SimpleLog.Log.Debug("DriverInfo: Analyzing {0}", infPath);
                    p.Start();
                    parseResult(p, infPath, a, trimName);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("getDriverInfo: Exception: {0}", ex.Message);
            }
            finally
            {
                // Repeats the earlier check so redirection is turned back on whether the run
                // succeeded or threw.
                if (OperatingSystem.IsWindows())
                {
                    if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
                    {
                        Win32Utils.Wow64EnableWow64FsRedirection(ref pv);
                    }
                }
            }
            return a;
        }
        /// <summary>
        /// Reads "Key : Value" lines. Each Manufacturer line closes the current device and opens a
        /// new one, so Description and Hardware ID lines belong to the block opened most recently.
        /// </summary>
        private static void parseResult(Process proc, string file, infInfo inf, bool trimName)
        {
            inf.driverpath = Path.GetFileName(file);
            dvrInfo currentDrv = null;
            try
            {
                String line = "";
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    // Indentation is removed so nested keys match. Lines shorter than three
                    // characters, or with no " : ", are skipped.
                    line = line.TrimStart();
                    if (line.Length < 3)
                        continue;
                    string[] tokens = line.Split(new string[] { " : " }, StringSplitOptions.None);
                    if (tokens.Count() < 2)
                        continue;
                    switch (tokens[0])
                    {
                        case "Date":
                            break;
                        // The last Version line seen wins.
                        case "Version":
                            inf.version = tokens[1].TrimEnd();
                            break;
                        case "Manufacturer":
                            // A block whose name is already stored is not added again; its IDs
                            // were merged into the stored entry as they were read.
                            if (currentDrv != null)
                            {
                                if (!inf.devices.Exists(d => d.name.Equals(currentDrv.name)))
                                    inf.devices.Add(currentDrv);
                            }
                            // Vendor comes only from the first Manufacturer line.
                            if (String.IsNullOrEmpty(inf.vendor))
                                inf.vendor = tokens[1].TrimEnd();
                            currentDrv = new dvrInfo();
                            break;
                        // This case and Hardware ID need a Manufacturer line first. While
                        // currentDrv is null they throw, and the catch ends the parse, keeping
                        // what was gathered.
                        case "Description":
                            if(trimName)
                                tokens[1] =tokens[1].TrimEnd();
                            currentDrv.name = tokens[1];
                            break;
                        case "Hardware ID":
                            tokens[1] = tokens[1].TrimEnd();
                            // continue here moves on to the next output line, skipping empty,
                            // "(null)", brace-led or '&'-containing IDs.
                            if (string.IsNullOrEmpty(tokens[1]) || tokens[1].Equals("(null)") || tokens[1].StartsWith("{") || tokens[1].Contains('&'))
                                continue;

                            // An ID with a backslash must split into exactly two parts and keeps
                            // the second, so "BUS\MODEL123" becomes "MODEL123".
                            if (tokens[1].Contains("\\"))
                            {
                                string[] tks = tokens[1].Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                                if (tks.Count() != 2)
                                    continue;
                                tokens[1] = tks[1];
                            }
                            if (tokens[1].Length > 24)
                                continue;

                            // If this name is already stored, the ID goes to the stored entry;
                            // each ID list holds each value only once.
                            if (inf.devices.Exists(d=> d.name.Equals(currentDrv.name)))
                            {
                                if (!inf.devices.Find(d => d.name == currentDrv.name).hwIds.Contains(tokens[1]))
                                    inf.devices.Find(d => d.name == currentDrv.name).hwIds.Add(tokens[1]);
                            }
                            else
                            {
                                if (!currentDrv.hwIds.Contains(tokens[1]))
                                    currentDrv.hwIds.Add(tokens[1]);
                            }
                            break;
                    }
                }

                // The last block has no following Manufacturer line, so it is added here with the
                // same duplicate-name check.
                if (currentDrv != null)
                {
                    if (!inf.devices.Exists(d => d.name.Equals(currentDrv.name)))
                        inf.devices.Add(currentDrv);
                }

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Uploaddriver: Error parsing driver details", ex);
            }
        }
    }
}

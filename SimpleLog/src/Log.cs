#define LOGTOFILE
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;

namespace SimpleLog
{
    public enum LogLevel
    {
        ERROR = 0,
        WARN = 1,
        INFO = 2,
        DEBUG = 3,
        TRACE = 4,
        SWAP = -1,
        Info = INFO,
        Debug = DEBUG
    }

    /// <summary>
    /// Simple log class that allows different levels of logging and printing methods
    /// </summary>
    public class Log : IDisposable
    {
        private static readonly Log instance = new Log();
        private object fileLock = new object();
        private object consoleLock = new object();
        private LogLevel LogLevel = LogLevel.INFO;
        private bool LogConsole = true;
        private bool LogCaller = true;
        private bool LogExtended = false;
        private string LogFormat = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-5}:{2:0000}] {3}{4}";
        private string LogFormatExt = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-5}+{2:0000}] {3}{4}";
        private StreamWriter FileListener;
        private UnhandledExceptionEventHandler UnhandledExceptionDelegate;

        private Int64 LogFileSize;
        private Int64 LogFileMaxSize;
        private int LogFileNumber;
        private string LogFileNameFormat;
        private string LogFilePath;
        private StringBuilder LogMemoryBuffer;
        private Func<bool> ApplyLogFileListener;

        // make ctors and member constructs private.
        private Log()
        {
        }

        #region [ headers, what, how ]
        public static void MakeHeaders()
        {
            MakeHeaders(null);
        }

        public static void MakeHeaders(string logfile)
        {
#if LOGTOFILE
            if (!string.IsNullOrEmpty(logfile))
                Log.Logger(LogLevel.INFO, "Start logging in file {0} on machine {1} running {2}", logfile, Environment.MachineName, Environment.OSVersion);
            else
                Log.Logger(LogLevel.INFO, "Start logging on machine {0} running {1}", Environment.MachineName, Environment.OSVersion);
#endif
        }

        public static void OSInformation()
        {
            bool cflag = instance.LogCaller;
            instance.LogCaller = false;
            Info("Operating System Information:");
            OperatingSystem oi = Environment.OSVersion;
            Info("OS Version: " + oi.Version?.ToString());
            Info("OS Platform: " + oi.Platform.ToString());
            Info("OS SP: " + oi.ServicePack);
            Info("OS Version String: " + oi.VersionString);
            Version vi = oi.Version;
            Info("Major version: " + vi.Major.ToString());
            Info("Major Revision: " + vi.MajorRevision.ToString());
            Info("Minor version: " + vi.Minor.ToString());
            Info("Minor Revision: " + vi.MinorRevision.ToString());
            Info("Build: " + vi.Build.ToString());
            instance.LogCaller = cflag;
        }

        #endregion

        #region [ configuration ]
        public static void SetConsoleListener(bool status)
        {
            instance.LogConsole = status;
        }

        public static void SetLogExtended(bool status)
        {
            instance.LogExtended = status;
        }

        public static void SetFileListener(string logfile)
        {
            SetFileListener(logfile, 0, 0);
        }

        public static void SetFileListener(string logfile, bool forcerotate)
        {
            SetFileListener(logfile, 0, 0, forcerotate);
        }

        public static void SetFileListener(string logfile, bool forcerotate, bool buffer)
        {
            SetFileListener(logfile, 0, 0, "{0}.{2}{1}", forcerotate, buffer);
        }

        public static void SetFileListener(string logfile, Int64 maxsize, int number)
        {
            SetFileListener(logfile, maxsize, number, "{0}.{2}{1}");
        }

        public static void SetFileListener(string logfile, Int64 maxsize, int number, bool forcerotate)
        {
            SetFileListener(logfile, maxsize, number, "{0}.{2}{1}", forcerotate, false);
        }

        public static void SetFileListener(string logfile, Int64 maxsize, int number, string format)
        {
            SetFileListener(logfile, maxsize, number, format, false, false);
        }

        public static void SetFileListener(string logfile, Int64 maxsize, int number, string format, bool forcerotate, bool buffer = false)
        {
            if (instance.LogFilePath == logfile)
                return;
            Func<bool> applyFileListener = new Func<bool>(() =>
            {
                lock (instance.fileLock)
                {
                    try
                    {
                        instance.LogFilePath = logfile;
                        instance.LogFileMaxSize = maxsize;
                        instance.LogFileNumber = number;
                        instance.LogFileNameFormat = format;
                        FileInfo lf = new FileInfo(logfile);
                        if (forcerotate || ((number > 0) && lf.Exists && (lf.Length >= maxsize)))
                        {
                            RotateLogfile();
                        }
                        else if (lf.Exists)
                        {
                            instance.LogFileSize = lf.Length;
                        }
                        StreamWriter tmp = obtainStream(logfile);
                        if (tmp != null)
                        {
                            if (instance.FileListener != null)
                                instance.FileListener.Close();
                            instance.FileListener = tmp;
                            return true;
                        }
                    }
                    catch
                    {}
                    return false;
                }
            });
            if (!applyFileListener()) // if runner fails, we need to do something else
            {
                if (buffer)
                {
                    Error("Failed to obtain file lock on log-file, writing to memory buffer until a lock can be obtained.");
                    instance.LogMemoryBuffer = new StringBuilder();
                    instance.ApplyLogFileListener = applyFileListener;
                }
                else
                    Error(new Exception("Failed to obtain file lock on log-file, aborting configuration."));
            }
        }

        static void setFileAccess(string logfile)
        {
            if (OperatingSystem.IsWindows())
            {
                //get file info and add readmyfile-rule...
                FileInfo reader = new FileInfo(logfile);
                FileSystemAccessRule everyonerule = new FileSystemAccessRule(
                    ((new SecurityIdentifier(WellKnownSidType.WorldSid, null)).Translate(typeof(NTAccount)) as NTAccount).ToString(),
                     FileSystemRights.Read, AccessControlType.Allow);
                FileSecurity fsec = reader.GetAccessControl();
                fsec.AddAccessRule(everyonerule);
                reader.SetAccessControl(fsec);
            }
        }

        static StreamWriter obtainStream(string logfile)
        {
            StreamWriter sw = null;
            for (int cnt = 0; cnt < 3; cnt++)
            {
                try
                {
                    sw = File.AppendText(logfile);
                    setFileAccess(logfile);
                    sw.AutoFlush = true;
                }
                catch (IOException)
                {
                    // wait about a second and try again, if we timeout
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return sw;
        }

        // When ran, attach unhandled exception handler to the app domain
        public static void SetUnhandledExceptionLogging(bool status)
        {
            AppDomain appdom = AppDomain.CurrentDomain;
            if (status)
            {
                instance.UnhandledExceptionDelegate = (obj, tar) => {
                    Log.Error(((Exception)tar.ExceptionObject).ToString());
                };
                appdom.UnhandledException += instance.UnhandledExceptionDelegate;
            }
            else
            {
                appdom.UnhandledException -= instance.UnhandledExceptionDelegate;
            }
        }

        public static void SetLogFormat(String format)
        {
            instance.LogFormat = format;
        }

        public static void SetLogLevel(LogLevel level)
        {
            instance.LogLevel = level;
        }
        #endregion

        #region [ logging ]
        public static void Rotate(string format, params object[] args)
        {
            Log.Logger(LogLevel.SWAP, format, args);
        }

        // Log Functions
        public static void Info(Exception ex)
        {
            Log.Logger(LogLevel.INFO, "{0}\n{1}", ex.Message, ex.StackTrace);
        }
        public static void Info(string format, params object[] args)
        {
            Log.Logger(LogLevel.INFO, format, args);
        }
        public static void Info(string message, Exception ex)
        {
            Log.Logger(LogLevel.INFO, message);
            Log.Info(ex);
        }

        public static void Warning(Exception ex)
        {
            Log.Logger(LogLevel.WARN, "{0}\n{1}", ex.Message, ex.StackTrace);
        }
        public static void Warning(string format, params object[] args)
        {
            Log.Logger(LogLevel.WARN, format, args);
        }
        public static void Warning(string message, Exception ex)
        {
            Log.Logger(LogLevel.WARN, message);
            Log.Warning(ex);
        }

        public static void Error(Exception ex)
        {
            Log.Logger(LogLevel.ERROR, "{0}\n{1}", ex.Message, ex.StackTrace);
        }
        public static void Error(string format, params object[] args)
        {
            Log.Logger(LogLevel.ERROR, format, args);
        }
        public static void Error(string message, Exception ex)
        {
            Log.Logger(LogLevel.ERROR, message);
            Log.Error(ex);
        }

        public static void Dump(string header, byte[] data, int Offset, int maxLength = -1)
        {
            int length = data.Length - Offset;
            if (maxLength > 0) length = Math.Min(maxLength, length);
            int lines = (length / 16) + ((length % 16 > 0) ? 1 : 0);
            int i = 0;
            string dump = String.Empty;

            for (int line = 0; line < lines; line++)
            {
                String hex = String.Empty;
                String asc = String.Empty;
                for (int j = 0; j < 16; j++)
                {
                    if (i < length)
                    {
                        hex += data[Offset + i].ToString("X2") + " ";
                        asc += ((data[Offset + i] >= 32 && data[Offset + i] < 127) ?
                                         Convert.ToString(Convert.ToChar(data[Offset + i])) : ".");
                    }
                    else
                    {
                        hex += "   ";
                        asc += " ";
                    }
                    i++;
                }
                dump += hex + "     '" + asc + "'" + Environment.NewLine;
            }
            dump = header + Environment.NewLine + dump;

            Debug(dump);
        }

        public static void Debug(Exception ex)
        {
            Log.Logger(LogLevel.DEBUG, "{0}\n{1}", ex.Message, ex.StackTrace);
        }
        public static void Debug(string format, params object[] args)
        {
            Log.Logger(LogLevel.DEBUG, format, args);
        }
        public static void Debug(string message, Exception ex)
        {
            Log.Logger(LogLevel.DEBUG, message);
            Log.Debug(ex);
        }

        [Conditional("DEBUG")]
        // This method will be called only if DEBUG is defined.
        public static void Trace(Exception ex)
        {
            Log.Logger(LogLevel.TRACE, "{0}\n{1}", ex.Message, ex.StackTrace);
        }
        [Conditional("DEBUG")]
        // This method will be called only if DEBUG is defined.
        public static void Trace(string format, params object[] args)
        {
            Log.Logger(LogLevel.TRACE, format, args);
        }

        [Conditional("DEBUG")]
        // This method will be called only if DEBUG is defined.
        public static void Trace(string message, Exception ex)
        {
            Log.Logger(LogLevel.TRACE, message);
        }

        public static void UploadLog(string project, string organization, string user, string message)
        {

        }

        #endregion

        #region [ widget ]
        static string getCalleeString(int level)
        {
            return "";
        }

        static void Logger(LogLevel type, string format, params object[] args)
        {
            if ((type > instance.LogLevel) && (type != LogLevel.SWAP))
                return;
            String output = format;
            if (args.Length > 0)
                output = String.Format(format, args);
            if (instance.LogExtended)
                output = String.Format(instance.LogFormatExt, DateTime.Now, type, Thread.CurrentThread.ManagedThreadId, output, instance.LogCaller ? getCalleeString(2) : "");
            else
                output = String.Format(instance.LogFormat, DateTime.Now, type, Thread.CurrentThread.ManagedThreadId, output, instance.LogCaller ? getCalleeString(2) : "");
            if (instance.LogConsole)
            {
                try
                {
                    lock (instance.consoleLock)
                    {
                        switch (type)
                        {
                            case LogLevel.DEBUG:
                                Console.ForegroundColor = ConsoleColor.Green;
                                break;
                            case LogLevel.ERROR:
                                Console.ForegroundColor = ConsoleColor.Red;
                                break;
                            case LogLevel.TRACE:
                                Console.ForegroundColor = ConsoleColor.White;
                                break;
                            case LogLevel.WARN:
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                break;
                        }
                        Console.WriteLine(output);
                        Console.ResetColor();
                    }
                }
                catch
                {}
            }
            if (instance.ApplyLogFileListener != null)
            {
                if (instance.ApplyLogFileListener())
                {
                    lock (instance.fileLock)
                    {
                        instance.ApplyLogFileListener = null;
                        instance.LogFileSize += instance.LogMemoryBuffer.Length;
                        string tmp = instance.LogMemoryBuffer.ToString();
                        instance.FileListener.Write(tmp);
                        instance.LogFileSize += (output.Length + 2);
                        instance.FileListener.WriteLine(output);
                    }
                }
                else
                {
                    lock (instance.fileLock)
                    {
                        if (instance.LogMemoryBuffer != null)
                            instance.LogMemoryBuffer.AppendLine(output);
                    }
                }
            }
            else if (instance.FileListener != null)
            {
                lock (instance.fileLock)
                {
                    if (type == LogLevel.SWAP)
                    {
                        instance.FileListener.Close();
                        instance.FileListener = null;
                        RotateLogfile();
                        StreamWriter tmp = obtainStream(instance.LogFilePath);
                        instance.FileListener = tmp;
                    }
                    else if ((instance.LogFileMaxSize != 0) && (instance.LogFileSize > 0) &&
                             ((instance.LogFileSize + output.Length + 2) >= instance.LogFileMaxSize))
                    {
                        instance.FileListener.Close();
                        instance.FileListener = null;
                        RotateLogfile();
                        StreamWriter tmp = obtainStream(instance.LogFilePath);
                        instance.FileListener = tmp;
                    }
                    if (instance.FileListener != null)
                    {
                        instance.LogFileSize += (output.Length + 2);
                        instance.FileListener.WriteLine(output);
                    }
                }
            }
        }

        static string getRotateName(string format, string logfilename, int number)
        {
            if (number == 0)
                return Path.Combine(Path.GetDirectoryName(logfilename), Path.GetFileNameWithoutExtension(logfilename)) + Path.GetExtension(logfilename);
            else
                return String.Format(format, Path.Combine(Path.GetDirectoryName(logfilename),
                                                          Path.GetFileNameWithoutExtension(logfilename)),
                                             Path.GetExtension(logfilename),
                                             number);
        }

        static void RotateLogfile()
        {
            if (instance.LogFileNumber == 0)
                instance.LogFileNumber = 5;
            int number;
            // Check if the last file in the sequence actually exists
            for (number = 1; number <= instance.LogFileNumber; number++)
            {
                if (!File.Exists(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, number)))
                    break;
            }
            // If we are at LogFileNumber + 1, we need to delete the last file
            if (--number == instance.LogFileNumber)
            {
                try
                {
                    File.Delete(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, number));
                }
                catch (Exception)
                {}
                --number;
            }
            do
            {
                try
                {
                    if (File.Exists(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, number)))
                    {
                        File.Move(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, number), getRotateName(instance.LogFileNameFormat, instance.LogFilePath, number + 1));
                    }
                }
                catch
                {
                    Error("Error while rotating log file {0} to {1}", number, number + 1);
                }
                --number;
            } while (number >= 0);
            instance.LogFileSize = 0;
        }

        public static void closeLogFile()
        {
            if (instance.FileListener != null)
            {
                instance.FileListener.Close();
            }
            instance.FileListener = null;
            instance.LogFilePath = null;
        }
        #endregion

        #region [ IDisposeable ]
        ~Log()
        {
            Dispose();
        }

        public void Dispose()
        {
            FileListener.Close();
        }
        #endregion
    }
}

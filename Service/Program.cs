using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;

namespace TorrarioService
{
    public class Program
    {
        public static int Main(string[] args)
        {
            CommProcess worker = new CommProcess();
            if (OperatingSystem.IsWindows())
            {
                initializeWindows();
                if (!Environment.UserInteractive)
                {
                    ServiceBase.Run(new WindowsService(worker));
                    return 0;
                }
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            using (PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (context) => { context.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, (context) => { context.Cancel = true; stop.Set(); }))
            {
                worker.Start(args);
                stop.WaitOne();
                worker.Stop(StopAction.StopNormal);
            }
            return 0;
        }

        /// <summary>
        /// Installs the Windows implementations before the core creates its managers.
        /// </summary>
        [SupportedOSPlatform("windows")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void initializeWindows()
        {
#if WINDOWS
            WinPlatformSupport.WinPlatformSupport.Initialize();
#endif
        }
    }

    [SupportedOSPlatform("windows")]
    public class WindowsService : ServiceBase
    {
        private readonly CommProcess worker;

        public WindowsService(CommProcess worker)
        {
            this.worker = worker;
            ServiceName = "TorrarioService";
        }

        protected override void OnStart(string[] args)
        {
            worker.Start(args);
        }

        protected override void OnStop()
        {
            worker.Stop(StopAction.StopNormal);
        }
    }
}

/*
 * Starts the shared UI app with the Windows platform calls and returns its exit code.
 */
using System;

namespace BelneZa
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return BelneZaUIApp.PlatformIndependentMain(args, new ClientUIPlatformSpecificCallsWin());
        }
    }
}

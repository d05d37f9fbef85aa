using System;

namespace SpoolerInformation
{
    /// <summary>
    /// One job in the spooler, as listed to the UI.
    /// </summary>
    public class spoolInfo
    {
        public string printerName;
        public string jobName;
        public DateTime startTime;
        public int pages;
        public long size;
        public spoolState state;
    }
}

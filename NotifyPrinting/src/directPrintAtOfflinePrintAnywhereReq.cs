using System.Collections.Generic;
using PrinterInformation;

namespace NotifyPrinting
{
    /// <summary>
    /// Asks the UI of session sess, while the cloud cannot be reached, whether a job for a
    /// print-anywhere queue is to be printed directly on one of the compatible queues.
    /// </summary>
    public class directPrintAtOfflinePrintAnywhereReq
    {
        public int sess;
        public List<QueueInfo> compatibleQueues;
    }
}

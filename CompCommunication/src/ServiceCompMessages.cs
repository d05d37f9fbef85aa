using UICommunication;

namespace CompCommunication
{
    /// <summary>
    /// Messages the service components send to the UI; they travel as UItasks, so each takes the
    /// value of the UI task that handles it.
    /// </summary>
    public class ServiceCompMessages
    {
        public enum Message
        {
            PRINTJOB = UIComm.UItasks.PrintNotifyNewPrint,
            PRINTFAILED = UIComm.UItasks.PrintNotifyDenyPrint,
            AUTHCBURLCHANGE = UIComm.UItasks.GetAzureAuthCallbackURL
        }
    }
}

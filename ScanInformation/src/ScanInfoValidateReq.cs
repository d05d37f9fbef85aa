/*
 * A request body that carries one scan secret string.
 */
namespace ScanInformation
{
    public class ScanInfoValidateReq
    {
        public string scanSecret;
    }
}

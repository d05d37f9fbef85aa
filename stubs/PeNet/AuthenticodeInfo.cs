// Small replacement of the PeNet library, written from its callers in this repository
// (ExternalJobMonitorManager); only what they call is here.
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PeNet
{
    /// <summary>
    /// The Authenticode signature (PKCS#7 SignedData) stored in a PE file's certificate table.
    /// </summary>
    public class AuthenticodeInfo
    {
        internal AuthenticodeInfo(SignedCms signedData)
        {
            SignedData = signedData;
            if (signedData.SignerInfos.Count > 0)
            {
                // SignedCms resolves the signer's certificate from the embedded certificates by its
                // issuer and serial number (or subject key identifier).
                SigningCertificate = signedData.SignerInfos[0].Certificate;
            }
        }

        /// <summary>
        /// The certificate of the signer, or null when the signature does not carry it.
        /// </summary>
        public X509Certificate2? SigningCertificate { get; }

        internal SignedCms SignedData { get; }
    }
}

// The cloud stand-in for tests and local runs: the workstation server certificate
// (CertManager). The stand-in signs a certificate for the workstation with its own root and sends
// it as PKCS#12 under the client's encryptionKey, with the root embedded as parentCertificate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        /// <summary>The signing root (with key); made on first use, its subject names the first hostingDomains value.</summary>
        public X509Certificate2 RootCertificate;
        public TimeSpan CertificateLifetime = TimeSpan.FromDays(365);
        public readonly List<IssuedCertificate> IssuedCertificates = new List<IssuedCertificate>();

        private X509Certificate2 root()
        {
            if (RootCertificate == null)
            {
                JToken domains = Tenant.Configuration["hostingDomains"];
                JArray list = domains as JArray;
                string domain = list != null && list.Count > 0 ? (string)list[0] : "torrario.example";
                using (RSA key = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest("CN=Torrario Root Certificate, O=" + domain, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                    RootCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                }
            }
            return RootCertificate;
        }

        /// <summary>A server certificate for the workstation name (and localhost/127.0.0.1), signed by the root.</summary>
        private IssuedCertificate issueCertificate(Workstation ws, string requestId, string priority, string password)
        {
            X509Certificate2 signer = root();
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + ws.Name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(ws.Name);
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                DateTimeOffset notAfter = DateTimeOffset.UtcNow + CertificateLifetime;
                if (notAfter > signer.NotAfter)
                {
                    notAfter = signer.NotAfter;
                }
                byte[] serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7f;
                X509Certificate2 cert;
                using (X509Certificate2 signed = request.Create(signer, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial))
                {
                    cert = signed.CopyWithPrivateKey(key);
                }

                X509Certificate2Collection chain = new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(signer.RawData), cert };
                IssuedCertificate issued = new IssuedCertificate
                {
                    RequestId = requestId,
                    WorkstationId = ws.Id,
                    Priority = priority,
                    Certificate = cert,
                    Password = password,
                    Pfx = chain.Export(X509ContentType.Pkcs12, password)
                };
                IssuedCertificates.Add(issued);
                return issued;
            }
        }

        /// <summary>certReply {type, data, active} with the root as _embedded.parentCertificate.</summary>
        private JObject certificateJson(IssuedCertificate issued)
        {
            string url = TenantUrl + "/certificates/" + issued.RequestId;
            return new JObject
            {
                ["requestId"] = issued.RequestId,
                ["type"] = "SERVER",
                ["data"] = Convert.ToBase64String(issued.Pfx),
                ["active"] = true,
                ["thumbprint"] = issued.Certificate.Thumbprint.ToLowerInvariant(),
                ["_links"] = new JObject { ["self"] = link(url) },
                ["_embedded"] = new JObject
                {
                    ["parentCertificate"] = new JObject
                    {
                        ["type"] = "ROOT",
                        ["data"] = Convert.ToBase64String(root().RawData),
                        ["active"] = true,
                        ["thumbprint"] = root().Thumbprint.ToLowerInvariant()
                    }
                }
            };
        }

        private void mapCertificates(WebApplication web)
        {
            // {requestId, priority, encryptionKey}: NOW/HIGH answer 201 with the certificate,
            // MEDIUM/LOW 202 (the certificate is kept with Delivered = false, to be sent later).
            map(web, "POST", "/api/tenants/{tenant}/certificates", Need.ClientToken, call =>
            {
                JObject body = call.Json() as JObject;
                string requestId = body == null ? null : (string)body["requestId"];
                string password = body == null ? null : (string)body["encryptionKey"];
                string priority = body == null ? null : (string)body["priority"];
                if (String.IsNullOrEmpty(requestId) || String.IsNullOrEmpty(password))
                {
                    return Answer.Error(400, "BAD_REQUEST", "requestId and encryptionKey are needed");
                }
                Workstation ws = findWorkstation(call.Grant.WorkstationId);
                if (ws == null || String.IsNullOrEmpty(ws.Name))
                {
                    return Answer.Error(404, "WORKSTATION_NOT_FOUND", "Unknown workstation");
                }
                IssuedCertificate issued = issueCertificate(ws, requestId, priority, password);
                if (priority == "NOW" || priority == "HIGH" || priority == "1" || priority == "2")
                {
                    issued.Delivered = true;
                    return Answer.Hal(201, certificateJson(issued));
                }
                return Answer.Hal(202, new JObject
                {
                    ["requestId"] = requestId,
                    ["status"] = "PENDING",
                    ["_links"] = new JObject { ["self"] = link(TenantUrl + "/certificates/" + requestId) }
                });
            });
        }
    }
}

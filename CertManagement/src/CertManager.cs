/*
 * Keeps a server certificate and the root certificate that signed it installed, matched to this
 * tenant and machine, and renewed before it expires. Start launches a dedicated thread that waits
 * for authentication and a certificate URL, then drains a queue of CertEvent commands. A
 * one-minute timer and the public entry points feed that queue, so the queued work runs on that
 * one thread. The thumbprints of the installed pair, the renewal-in-progress flag and the trust
 * flag live in WSConfigInfo, and each step reads and writes them. Windows uses the LocalMachine
 * stores; macOS uses an encrypted JSON file, plus the keychain in secure mode.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;   // Process
using System.Security.Principal;   // WindowsIdentity
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;
using PixSimpleCrypt;
using Newtonsoft.Json;
using ServerCommunication;
using PixDefault;
using SecureTempManagement;
using System.Text.Json.Nodes;
using System.Linq;
using HalClient.Net.Parser;
using InstallerUtils;
using ConfigurationUtils;
using WSConfigurationInfo;
using PixAuthenticationHandler;

namespace CertManagement
{
    public class CertManager
    {
        /// <summary>
        /// Newtonsoft serializes these values as the names ROOT and SERVER rather than numbers,
        /// which is how certReply.type is read from the server's JSON.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum certType { ROOT, SERVER };
        /// <summary>
        /// Sent inside certRequest as a name such as "HIGH"; retrieval uses HIGH and expiry-driven
        /// renewal uses LOW.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        private enum certPriority { NOW = 1, HIGH = 2, MEDIUM = 3, LOW = 4 };
        /// <summary>
        /// Kinds of change reported through CertEventH; only certUpdated is raised in this class.
        /// </summary>
        public enum certEventType { certUpdated, certRemoved };
        public class certEventArgs : EventArgs
        {
            public certEventType action;
            public string hash { get; set; }

            /// <summary>
            /// Every raise in this class passes the lowercase thumbprint of the certificate
            /// concerned as the hash.
            /// </summary>
            public certEventArgs(certEventType _act, string _hash)
            {
                this.action = _act;
                this.hash = _hash;
            }
        }
        public delegate void CertEventHandler(object sender, certEventArgs e);
        /// <summary>
        /// Static, so one subscriber list serves every CertManager instance. It is raised on the
        /// manager thread after an install, and whenever the server certificate's trust flag
        /// changes while notification is on.
        /// </summary>
        public static event CertEventHandler CertEventH = null;

        /// <summary>
        /// Command placed on EvtQ. Which fields matter depends on ID: AddServerCert uses cert,
        /// requestID and rootCert, the two Remove events use thumbprint, and the rest carry no
        /// payload.
        /// </summary>
        public class CertEvent
        {
            public enum CertEventID
            {
                NoOperation = 0,
                ValidateCert,
                RemoveRootCert,
                RetrieveServerCert,
                AddServerCert,
                RemoveServerCert,
                TestServerCert
            }
            public CertEventID ID { get; set; }
            public string cert { get; set; }
            public string requestID { get; set; }
            public string rootCert { get; set; }
            public string thumbprint { get; set; }
            /// <summary>
            /// Set by the thumbprint constructor only; the dispatcher picks root or server handling
            /// by ID, not by this field.
            /// </summary>
            public certType type { get; set; }

            /// <summary>
            /// Used for AddServerCert: cert is a base64 PKCS#12 blob and rootCert is the base64
            /// signing root, and CMInstallServerCert decodes both.
            /// </summary>
            public CertEvent(CertEventID _ID, string _cert, string _requestID = null, string _rootCert = null)
            {
                this.ID = _ID;
                this.cert = _cert;
                this.requestID = _requestID;
                this.rootCert = _rootCert;
                this.type = certType.SERVER;
            }

            public CertEvent(CertEventID _ID, certType _type, string _thumbprint)
            {
                this.ID = _ID;
                this.cert = null;
                this.requestID = null;
                this.rootCert = null;
                this.type = _type;
                this.thumbprint = _thumbprint;
            }

            public CertEvent(CertEventID _ID)
            {
                this.ID = _ID;
                this.cert = null;
                this.requestID = null;
                this.rootCert = null;
                this.type = certType.SERVER;
                this.thumbprint = null;
            }

            public CertEvent()
            {
                this.ID = CertEventID.NoOperation;
                this.cert = null;
                this.requestID = null;
                this.rootCert = null;
                this.type = certType.SERVER;
                this.thumbprint = null;
            }
        }

        private const string rootSubject = "Torrario Root Certificate";

        /// <summary>
        /// The single work queue, drained by CertManagerRun and built with EventComparer, which
        /// matches events by ID alone.
        /// </summary>
        private EventQueue<CertEvent> EvtQ = new EventQueue<CertEvent>(EventComparer);
        private System.Threading.Thread CertManagerThread;
        /// <summary>
        /// Ticks every 60 s once the thread is past its authentication wait, and each tick queues
        /// TestServerCert. A ServiceUnavailable reply that carries a backoff replaces the interval.
        /// </summary>
        private System.Timers.Timer myTimer = new System.Timers.Timer();
        /// <summary>
        /// Maps each outstanding request ID to the key sent with it. CMInstallServerCert needs the
        /// entry to open the PKCS#12 reply and removes it after installing.
        /// </summary>
        private Dictionary<string, string> reqPW = new Dictionary<string, string>();
        /// <summary>
        /// The manager thread sets this true and Stop sets it false. It ends both the
        /// authentication wait and the dispatch loop, and gates timer and revalidation requests.
        /// </summary>
        private bool running = false;


        /// <summary>
        /// Body POSTed to the certificate URL; Newtonsoft serializes its three public fields, with
        /// priority written as its name.
        /// </summary>
        private class certRequest
        {
            public string requestId;
            public certPriority priority;
            /// <summary>
            /// A fresh GUID with its dashes removed, so 32 hex digits; it serves as the password of
            /// the PKCS#12 reply.
            /// </summary>
            public string encryptionKey;

            public certRequest()
            {
            }
        }

        /// <summary>
        /// Shape of a Created reply. Only data, the base64 server PKCS#12, is used; the signing
        /// root comes from the HAL embedded section instead.
        /// </summary>
        private class certReply
        {
            public certType type;
            public string data;
            public bool active;

            public certReply()
            {
                this.type = certType.ROOT;
                this.data = null;
                this.active = false;
            }
        }

        #region Certificate Management
        /// <summary>
        /// Two events count as the same when both are null or their IDs are equal. Payload is
        /// ignored, so two RemoveServerCert events for different thumbprints compare equal.
        /// </summary>
        private static bool EventComparer(CertEvent newEvent, CertEvent oldEvent)
        {
            if (newEvent == null && oldEvent == null)
                return true;

            if (newEvent == null || oldEvent == null)
                return false;

            if (newEvent.ID == oldEvent.ID)
                return true;

            return false;
        }

        // Run() function
        private void CertManagerRun()
        {
            // Body of the manager thread. It blocks until setup is possible, starts the timer,
            // queues one ValidateCert and then dispatches queued events until running turns false.
            SimpleLog.Log.Info("CertManager running");
            running = true;

            // Waits for both a server access token and a certificate URL. The 10 s pause is split
            // into 100 slices of 100 ms, so Stop ends the wait within about 100 ms.
            while ((string.IsNullOrEmpty(PixAuthHandler.GetAT(PixAuthenticationHandler.PixAuthHandler.Auth.PIXSERVER, null)) ||
                    string.IsNullOrEmpty(DefaultValues.CertURL)) && running)
            {
                SimpleLog.Log.Debug("CertManager Waiting for WS authentication. Sleep 10 sec.");
                
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(100);

                    if (!running)
                        break;
                }
            }

            // The timer is hooked up only after the wait, so no TestServerCert is queued before
            // authentication succeeds.
            myTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeEvent);
            myTimer.Interval = 60 * 1000;
            myTimer.Start();

            // Clears any leftover renewal flag; while it is set, CMValidateCerts and CMTestCert
            // return at once and nothing is fetched.
            WSConfigurationInfo.WSConfigInfo.WSCertRenewal = false;
            // The first queued work validates both certificates and requests new ones when either
            // is missing or wrong.
            EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.ValidateCert), false);

            while (running)
            {
                try
                {
                    // A null event is skipped without work, and the loop asks for the next one.
                    CertEvent e = EvtQ.DeqEvent();
                    if (e == null)
                    {
                        continue;
                    }

                    // The length column logs -1 when the event carries no certificate payload.
                    SimpleLog.Log.Info("CertManager[{0}]: Event {1} on [id, length]: [{2} {3}]", EvtQ.EventCount(), e.ID, e.cert == null ? -1 : e.cert.Length, e.requestID);

                    // NoOperation and any other unlisted ID fall through without action.
                    switch (e.ID)
                    {
                        case CertEvent.CertEventID.ValidateCert:
                            CMValidateCerts();
                            break;

                        case CertEvent.CertEventID.RetrieveServerCert:
                            CMGetServerCert();
                            break;

                        case CertEvent.CertEventID.AddServerCert:
                            CMInstallServerCert(e);
                            break;

                        case CertEvent.CertEventID.RemoveServerCert:
                            CMRemoveServerCert(e.thumbprint);
                            break;

                        case CertEvent.CertEventID.RemoveRootCert:
                            CMRemoveRootCert(e.thumbprint);
                            break;

                        case CertEvent.CertEventID.TestServerCert:
                            CMTestCert();
                            break;

                    }

                }
                catch (Exception ex)
                {
                    // An exception from any handler is logged and the loop keeps running, so one
                    // failing event does not stop the manager.
                    SimpleLog.Log.Error("CertManager: Exception in Run", ex);
                }
            } // while

            SimpleLog.Log.Info("CertManager: Cleaning up");

            try
            {
                // Removing a newly built delegate works because delegate equality compares target
                // and method, so this detaches the handler added at startup.
                myTimer.Elapsed -= new System.Timers.ElapsedEventHandler(TimeEvent);
                myTimer.Stop();
            }
            catch (Exception)
            {
            }

            SimpleLog.Log.Info("CertManager stopped");
        }
       
        /// <summary>
        /// Static and independent of the manager thread. It removes the server certificate and then
        /// the root named by the stored thumbprints, and clears each stored thumbprint. An empty
        /// stored thumbprint skips that certificate.
        /// </summary>
        public static void cleanUpCertificates()
        {
            string hash = WSConfigInfo.WSServerCertHash;
            if (string.IsNullOrEmpty(hash) == false)
            {
                SimpleLog.Log.Debug("CertManager: CleanUp Server certificate, hash: {0}", hash);
                UninstallCert(hash, certType.SERVER);
                WSConfigInfo.WSServerCertHash = string.Empty;
            }

            hash = WSConfigInfo.WSRootCertHash;
            if (string.IsNullOrEmpty(hash) == false)
            {
                SimpleLog.Log.Debug("CertManager: CleanUp root certificate, hash: {0}", hash);
                UninstallCert(hash, certType.ROOT);
                WSConfigInfo.WSRootCertHash = string.Empty;
            }
        }

        /// <summary>
        /// Routes a certificate to its stores. On macOS both kinds go to private storage, and also
        /// to the LocalMachine My keychain store in secure mode. Elsewhere roots go to LocalMachine
        /// Root and server certificates to LocalMachine My. Enum values other than ROOT and SERVER
        /// throw.
        /// </summary>
        private void InstallCert(X509Certificate2 cert, certType torrarioCertType)
        {
            // macOS stores the root certificate in a separate store (Private storage)
            if (torrarioCertType == certType.ROOT)
            {
                if (OperatingSystem.IsMacOS())
                {
                    // We only install in keychain if secure mode is enabled which means that we have controltower certs
                    if (DefaultValues.getEnableSecureMode())
                    {
                        InstallCertInSystemStore(cert, StoreName.My, StoreLocation.LocalMachine);
                    }
                    InstallCertInPrivateStorage(cert);
                }
                else
                {
                    // Install root cert in the Trusted Root Certification Authorities store - on Windows this will show a security warning
                    InstallCertInSystemStore(cert, StoreName.Root, StoreLocation.LocalMachine);
                }
            }
            else if (torrarioCertType == certType.SERVER)
            {
                if (OperatingSystem.IsMacOS())
                {
                    // We only install in keychain if secure mode is enabled which means that we have controltower certs
                    if (DefaultValues.getEnableSecureMode())
                    {
                        InstallCertInSystemStore(cert, StoreName.My, StoreLocation.LocalMachine);
                    }
                    InstallCertInPrivateStorage(cert);
                }
                else
                {
                    InstallCertInSystemStore(cert, StoreName.My, StoreLocation.LocalMachine);
                }
            }
            else
            {
                throw new NotImplementedException(string.Format("Storage of cert type {0} is not implemented", torrarioCertType.ToString()));
            }
        }

        /// <summary>
        /// Exports the certificate in DER form to a temp file, runs the macOS security tool with
        /// add-trusted-cert -d on it, and then deletes the file. The result is true when the tool
        /// exits within 30 000 ms; its exit code is not checked. Failures are logged rather than
        /// thrown.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static bool InstallCertAsTrustedOnMacOS(X509Certificate2 cert)
        {
            bool success = false;
            string certFilePath = SecureTempManager.GetTempFileName() + ".cer";
            try
            {
                // Save the certificate to disk in DER format
                byte[] certData = cert.Export(X509ContentType.Cert);
                System.IO.File.WriteAllBytes(certFilePath, certData);

                using (Process execProcess = new Process())
                {
                    execProcess.StartInfo.FileName = "/usr/bin/security";
                    execProcess.StartInfo.Arguments = string.Format("add-trusted-cert -d {0}", certFilePath);

                    execProcess.StartInfo.UseShellExecute = false;
                    execProcess.StartInfo.RedirectStandardOutput = true;
                    execProcess.StartInfo.RedirectStandardError = true;

                    SimpleLog.Log.Debug("CertManager: Running {0} with args: {1}", execProcess.StartInfo.FileName, execProcess.StartInfo.Arguments);

                    execProcess.Start();
                    success = execProcess.WaitForExit(30000);

                    string output = execProcess.StandardOutput.ReadToEnd();
                    string error = execProcess.StandardError.ReadToEnd();
                    SimpleLog.Log.Debug("CertManager: StdOut: {0}", output);
                    SimpleLog.Log.Debug("CertManager: StdErr: {0}", error);
                }
            }
            catch (Exception exc)
            {
                SimpleLog.Log.Error("CertManager: Failed to install certificate as trusted root. Exception:", exc);
            }

            // Note that we delete the file even if running the command failed
            if (System.IO.File.Exists(certFilePath))
            {
                System.IO.File.Delete(certFilePath);
            }

            return success;
        }

        /// <summary>
        /// Opens the store read-write and adds the certificate. Any failure is logged with its
        /// message and swallowed, so callers cannot tell whether the add succeeded.
        /// </summary>
        static private void InstallCertInSystemStore(X509Certificate2 cert, StoreName store, StoreLocation location)
        {
            try
            {
                using (X509Store x509Store = new X509Store(store, location))
                {
                    x509Store.Open(OpenFlags.ReadWrite);
                    x509Store.Add(cert);
                    x509Store.Close();
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: Add cert, store: {0}, loc: {1}, ex: {2}", store.ToString(), location.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Windows only: deletes the on-disk files of a certificate's CNG private key. It does
        /// nothing unless the certificate has a private key held by RSACng. Then it deletes the
        /// file named after the Subject Key Identifier under the roaming profile's My\Keys folder.
        /// It also deletes the key's UniqueName under both the user Crypto\Keys and machine
        /// RSA\MachineKeys folders. Each deletion ignores its own errors.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void RemoveWindowsKeyFiles(X509Certificate2 cert)
        {
            if (cert.HasPrivateKey)
            {
                SimpleLog.Log.Debug("CertManager: Remove key files: cert hash: {0}", cert.Thumbprint);

                System.Security.Cryptography.CngKey key = null;

                using (RSA privateKey = cert.GetRSAPrivateKey())
                {
                    var rsaCng = privateKey as RSACng;
                    if (rsaCng != null)
                    {
                        // Get the CNG key from the RSA CNG provider
                        key = rsaCng.Key;

                        // Brute remove it from the user key pool
                        foreach (var dict in cert.Extensions)
                        {
                            if (dict.Oid?.FriendlyName == "Subject Key Identifier")
                            {
                                var ext = (X509SubjectKeyIdentifierExtension)dict;
                                try
                                {
                                    String filename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\SystemCertificates\\My\\Keys\\" + ext.SubjectKeyIdentifier;
                                    if (System.IO.File.Exists(filename) == true)
                                    {
                                        SimpleLog.Log.Debug("CertManager: Remove key files: Deleting ext {0}", filename);
                                        System.IO.File.Delete(filename);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    if (key != null)
                    {
                        String filename;
                        try
                        {
                            // Get the path to User key
                            filename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Crypto\\Keys\\" + key.UniqueName;
                            if (System.IO.File.Exists(filename) == true)
                            {
                                SimpleLog.Log.Debug("CertManager: Remove key files: Deleting key {0}", filename);
                                System.IO.File.Delete(filename);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Get the path to Local Machine key
                            filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\Crypto\\RSA\\MachineKeys\\" + key.UniqueName;
                            if (System.IO.File.Exists(filename) == true)
                            {
                                SimpleLog.Log.Debug("CertManager: Remove key files: Deleting key {0}", filename);
                                System.IO.File.Delete(filename);
                            }
                        }
                        catch
                        {
                        }

                        key = null;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of InstallCert: for each type and platform it removes by thumbprint from the same
        /// places InstallCert writes to.
        /// </summary>
        static private void UninstallCert(string hash, certType torrarioCertType)
        {
            if (torrarioCertType == certType.ROOT)
            {
                if (OperatingSystem.IsMacOS())
                {
                    // We only install in keychain if secure mode is enabled which means that we have controltower certs
                    if (DefaultValues.getEnableSecureMode())
                    {
                        UninstallCertFromSystemStore(hash, StoreName.My, StoreLocation.LocalMachine);
                    }
                    UninstallCertFromPrivateStorage(hash);
                }
                else
                {
                    // Root cert lives in the Trusted Root Certification Authorities store
                    UninstallCertFromSystemStore(hash, StoreName.Root, StoreLocation.LocalMachine);
                }
            }
            else if (torrarioCertType == certType.SERVER)
            {
                if (OperatingSystem.IsMacOS())
                {
                    // We only install in keychain if secure mode is enabled which means that we have controltower certs
                    if (DefaultValues.getEnableSecureMode())
                    {
                        UninstallCertFromSystemStore(hash, StoreName.My, StoreLocation.LocalMachine);
                    }
                    UninstallCertFromPrivateStorage(hash);
                }
                else
                {
                    UninstallCertFromSystemStore(hash, StoreName.My, StoreLocation.LocalMachine);
                }
            }
            else
            {
                throw new NotImplementedException(string.Format("Storage of cert type {0} is not implemented", torrarioCertType.ToString()));
            }
        }

        /// <summary>
        /// Removes every certificate in the store whose thumbprint matches, including invalid ones,
        /// since validOnly is false. On Windows the key files are deleted first; a failure there is
        /// logged and does not stop the removal. Errors are logged, not thrown.
        /// </summary>
        static private void UninstallCertFromSystemStore(string hash, StoreName store, StoreLocation location)
        {
            try
            {
                using (X509Store x509Store = new X509Store(store, location))
                {
                    x509Store.Open(OpenFlags.ReadWrite);

                    X509Certificate2Collection certificates = x509Store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
                    if (certificates != null && certificates.Count > 0)
                    {
                        foreach (X509Certificate2 cert in certificates)
                        {
                            if (OperatingSystem.IsWindows())
                            {
                                try
                                {
                                    // This is a nuisance Windows "feature". When enrolling certificates to the user scope the certificates get
                                    // attached to internal keys with user permissions. When a certificate is removed within a service scope the
                                    // are left dangling
                                    // We have to remove the keys first in order for the certificate removal to work
                                    RemoveWindowsKeyFiles(cert);
                                }
                                catch (Exception removeKeyFilesException)
                                {
                                    SimpleLog.Log.Error("CertManager: Remove cert1, store: {0}, loc: {1}, ex: {2}", store.ToString(), location.ToString(), removeKeyFilesException.Message);
                                }
                            }

                            x509Store.Remove(cert);
                        }
                    }

                    x509Store.Close();
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: Remove cert, store: {0}, loc: {1}, ex: {2}", store.ToString(), location.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Looks a certificate up by thumbprint on the current platform and returns a new object,
        /// which callers here dispose with using. It returns null when nothing is found; any
        /// platform other than macOS and Windows throws PlatformNotSupportedException.
        /// </summary>
        static private X509Certificate2 findCertByThumbprint(string hash, certType torrarioCertType)
        {
            if (OperatingSystem.IsMacOS())
            {
                return findCertByThumbprintOnMacOS(hash, torrarioCertType);
            }
            else if (OperatingSystem.IsWindows())
            {
                return findCertByThumbprintOnWindows(hash, torrarioCertType);
            }
            else
            {
                throw new PlatformNotSupportedException("findCertByThumbprint() does not support this platform");
            }
        }

        /// <summary>
        /// The type is not used here, because on macOS roots and server certificates share the same
        /// stores. Without secure mode only private storage is read. In secure mode both stores are
        /// read and reconciled so that private storage decides the result, as the branches below
        /// show.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static X509Certificate2 findCertByThumbprintOnMacOS(string hash, certType torrarioCertType)
        {
            // If we are not in secure mode, we store the certs in private storage and no need to dig deeper.
            if (OperatingSystem.IsMacOS() && DefaultValues.getEnableSecureMode() == false)
            {
                return FindCertInPrivateStorage(hash);
            }

            // Otherwise, we store the cert in the system store because we are in controltower mode
            X509Certificate2? certSystemStore = findCertByThumbprintInSystemStore(hash, StoreName.My, StoreLocation.LocalMachine);
            X509Certificate2? certPrivateStore = FindCertInPrivateStorage(hash);

            if (certSystemStore != null && certPrivateStore != null)
            {
                // We always return the cert from our own private storage because we've seen keychains getting broken if we add
                // certificates with the "Add" function instead of using the security command line utility

                // We discard the cert read from keychain because otherwise it can never be released with UninstallCertFromSystemStore
                certSystemStore.Dispose();
                certSystemStore = null;

                return certPrivateStore;
            }
            else if (certPrivateStore != null && certSystemStore == null)
            {
                // Worth a warning - this means that the certificate (perhaps) was removed via the keychain app
                SimpleLog.Log.Warning("CertManager: Certificate found only in private storage, re-adding it to system store.");

                // Re-add cert in normal store for convenience (most existing code won't find the certificate in private storage)
                InstallCertInSystemStore(certPrivateStore, StoreName.My, StoreLocation.LocalMachine);

                return certPrivateStore;
            }
            else if (certPrivateStore == null && certSystemStore != null)
            {
                // Worth a warning - this means that the certificate (perhaps) was removed manually from storage or failed to be added in the first place
                SimpleLog.Log.Warning("CertManager: Certificate found only in system store. Deleting it.");

                // We call UninstallCertFromSystemStore() here and not the more generic UninstallCert() because we are
                // not interested in the private storage cleanup nor the codepath that evaluates secure mode
                UninstallCertFromSystemStore(certSystemStore.GetCertHashString(), StoreName.My, StoreLocation.LocalMachine);

                // We discard the cert read from keychain because otherwise it can never be released with UninstallCertFromSystemStore
                certSystemStore.Dispose();
                certSystemStore = null;

                return null;
            }
            else
            {
                // Neither store holds it, so callers such as CMTestCert treat the certificate as
                // missing and request a new one.
                return null;
            }
        }

        /// <summary>
        /// Windows keeps the two types apart: roots in LocalMachine Root, server certificates in
        /// LocalMachine My.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static X509Certificate2 findCertByThumbprintOnWindows(string hash, certType torrarioCertType)
        {
            if (torrarioCertType == certType.ROOT)
            {
                return findCertByThumbprintInSystemStore(hash, StoreName.Root, StoreLocation.LocalMachine);
            }
            else if (torrarioCertType == certType.SERVER)
            {
                return findCertByThumbprintInSystemStore(hash, StoreName.My, StoreLocation.LocalMachine);
            }
            else
            {
                throw new NotImplementedException(string.Format("Storage of cert type {0} is not implemented", torrarioCertType.ToString()));
            }
        }

        /// <summary>
        /// Logs the subject of each thumbprint match and returns a match. It returns null when
        /// nothing matches or when any store error occurs; the error is logged.
        /// </summary>
        static private X509Certificate2 findCertByThumbprintInSystemStore(String find, StoreName store, StoreLocation location)
        {
            X509Certificate2 cert = null;

            try
            {
                using (X509Store x509Store = new X509Store(store, location))
                {
                    x509Store.Open(OpenFlags.ReadWrite);

                    X509Certificate2Collection certificates = x509Store.Certificates.Find(X509FindType.FindByThumbprint, find, false);

                    if (certificates != null && certificates.Count > 0)
                    {
                        foreach (X509Certificate2 certInCollection in certificates)
                        {
                            SimpleLog.Log.Debug("CertManager: Found certificate with subject: {0}", certInCollection.SubjectName.Name);
                        }

                        // With several matches, the first in store order is returned.
                        cert = certificates[0];
                    }
                    else
                    {
                        SimpleLog.Log.Debug("CertManager: Certificate with hash {0} is not found", find);
                    }

                    x509Store.Close();
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: FindBy, ex: {0}", ex.Message);
            }

            return cert;
        }

        /// <summary>
        /// Decides whether the server certificate chains to a trusted root and records the answer
        /// in WSConfigInfo.WSServerCertIsTrusted. When the answer changes and notifyIfChanged is
        /// true, it raises CertEventH with certUpdated. It runs on every TestServerCert, so
        /// comparing with the stored flag reports a change once rather than on every tick.
        /// </summary>
        private void checkTrustOfServerCert(X509Certificate2 cert, bool notifyIfChanged = true)
        {
            bool isTrusted = false;

            // On macOS, for Controltower environments, we cannot check the trust of server certificates.
            // The backend sends us a new certificate _automatically_ (about once per month) without our request
            // So - we just skip the lot, so the MFA status query works ok
            if (OperatingSystem.IsMacOS() && DefaultValues.getEnableSecureMode() == false)
            {
                isTrusted = true;
            }
            else
            {
                isTrusted = false;
                try
                {
                    // The true argument builds with the machine context, so LocalMachine trust
                    // applies. Revocation is not checked, so the build needs no revocation
                    // lookups.
                    using (X509Chain chain = new X509Chain(true))
                    {
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.ChainPolicy.TrustMode = X509ChainTrustMode.System;
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                        isTrusted = chain.Build(cert);

                        if (!isTrusted)
                        {
                            foreach (X509ChainStatus status in chain.ChainStatus)
                            {
                                SimpleLog.Log.Debug("CertManager: CheckTrust, ChainStatus: {0}, {1}", status.Status, status.StatusInformation);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    SimpleLog.Log.Debug("CertManager: Failed to check trust of server certificate. Exception:", exc);
                }
            }

            SimpleLog.Log.Debug("CertManager: CheckTrust, {0}", isTrusted ? "trusted" : "untrusted");

            // fire update event if the cert trust level changed and notification is needed
            if (isTrusted != WSConfigInfo.WSServerCertIsTrusted)
            {
                WSConfigInfo.WSServerCertIsTrusted = isTrusted;

                if (notifyIfChanged == true)
                {
                    SimpleLog.Log.Debug("CertManager: Server certificate trust changed, it became {0}. Sending update to subscribers.", isTrusted ? "trusted" : "untrusted");
                    CertManager.CertEventH(this, new certEventArgs(certEventType.certUpdated, cert.Thumbprint.ToLower()));
                }
            }

            // Note: either the cert chain is trusted, or it is not
            // Note that this function gets called "always" (at least once per minute), so logging would make for insane log file sizes
            if (OperatingSystem.IsMacOS() && isTrusted == false)
            {
                // Reaching here means secure mode. The root lookup itself reconciles the macOS
                // stores: it re-adds a private-only copy to the keychain or deletes a
                // keychain-only copy. The returned object is disposed at once.
                if (string.IsNullOrEmpty(WSConfigInfo.WSRootCertHash) == false)
                {
                    using (X509Certificate2? certMac = findCertByThumbprint(WSConfigInfo.WSRootCertHash, certType.ROOT))
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the stored root exists and either no hosting domains are configured or
        /// its subject contains the first hosting domain, compared in lower case. For example, with
        /// hostingDomains[0] = "Tenant-A", a subject "CN=Root tenant-a" passes. A root that is
        /// present but belongs to another tenant is uninstalled and its stored thumbprint cleared.
        /// A missing root just returns false.
        /// </summary>
        private bool validateRoot(string thumbPrint)
        {
            using (X509Certificate2 rootCert = findCertByThumbprint(thumbPrint, certType.ROOT))
            {
                if (rootCert != null)
                {
                    if (ConfigInfoUtils.getConfiguration().hostingDomains == null)
                    {
                        return true;
                    }
                    if (ConfigInfoUtils.getConfiguration().hostingDomains.Count() == 0)
                    {
                        return true;
                    }
                    if (rootCert.Subject.ToLower().Contains(ConfigInfoUtils.getConfiguration().hostingDomains[0].ToLower()))
                    {
                        return true;
                    }

                    // Not this tenant, we need new root
                    UninstallCert(thumbPrint, certType.ROOT);
                    WSConfigInfo.WSRootCertHash = string.Empty;
                }
            }
            return false;
        }

        /// <summary>
        /// Refreshes the trust flag first, with notification. It then accepts the certificate only
        /// if its subject contains this machine's name as a case-insensitive substring; for
        /// example, machine "PC01" accepts "CN=pc01.local". A certificate for another machine is
        /// uninstalled and its thumbprint cleared; a missing one returns false.
        /// </summary>
        private bool validateServer(string thumbPrint)
        {
            using(X509Certificate2 serverCert = findCertByThumbprint(thumbPrint, certType.SERVER))
            {
                if (serverCert != null)
                {
                    // Check trust-chain status
                    checkTrustOfServerCert(serverCert, true);

                    //Torrario has used the machine name we are running on.
                    if (serverCert.Subject.ToLower().Contains((Environment.MachineName).ToLower()))
                    {
                        return true;
                    }

                    // cert not for this computer
                    UninstallCert(thumbPrint, certType.SERVER);
                    WSConfigInfo.WSServerCertHash = string.Empty;
                }

                return false;
            }
        }

        /// <summary>
        /// Imports the PKCS#12 blob with the request's key and walks the collection backwards. It
        /// returns the last certificate in collection order that has a private key, so chain
        /// members without keys are skipped: for [root, leaf-with-key] the leaf comes first. Keys
        /// are exportable, and on Windows PersistKeySet keeps them stored. Null means no entry had
        /// a private key.
        /// </summary>
        private static X509Certificate2 fixupCertificate(Byte[] certBLOB, string passWord)
        {
            X509Certificate2Collection cert = new X509Certificate2Collection();
            X509KeyStorageFlags flags = X509KeyStorageFlags.Exportable;

            if (OperatingSystem.IsWindows())
            {
                flags |= X509KeyStorageFlags.PersistKeySet;
            }
            cert.Import(certBLOB, passWord, flags);
            foreach (X509Certificate2 i in cert.Reverse()) // first off, get my cert:
            {
                if (i.HasPrivateKey)
                {
                    return i;
                }
            }

            SimpleLog.Log.Warning("CertManager: Found no certificate (with private key) in the collection");
            return null;
        }

        /// <summary>
        /// Checks the root and then the server certificate, stopping at the first problem. That
        /// step marks the server untrusted, queues one RetrieveServerCert and sets the renewal
        /// flag, which makes later validations and tests return early until the flag is cleared.
        /// One retrieval brings back both certificates, so a bad root alone is enough to fetch a
        /// new pair.
        /// </summary>
        private void CMValidateCerts()
        {
            // Don't do anything if we are currently renewing the cert
            if (WSConfigInfo.WSCertRenewal == true)
            {
                return;
            }

            string hash = WSConfigInfo.WSRootCertHash;
            if (string.IsNullOrEmpty(hash))
            {
                SimpleLog.Log.Debug("CertManager: Torrario Root not found. Ask for download");
                WSConfigInfo.WSServerCertIsTrusted = false;
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RetrieveServerCert));
                WSConfigInfo.WSCertRenewal = true;
                return;
            }
            else
            {
                SimpleLog.Log.Debug("CertManager: Validate Root certificate, hash: {0}", hash);
                if (!validateRoot(hash))
                {
                    SimpleLog.Log.Debug("CertManager: Torrario Root not found, or wrong tenant. Ask for download");
                    WSConfigInfo.WSServerCertIsTrusted = false;
                    EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RetrieveServerCert));
                    WSConfigInfo.WSCertRenewal = true;
                    return;
                }
            }

            hash = WSConfigInfo.WSServerCertHash;
            if (string.IsNullOrEmpty(hash))
            {
                SimpleLog.Log.Debug("CertManager: Torrario Server not found. Ask for download");
                WSConfigInfo.WSServerCertIsTrusted = false;
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RetrieveServerCert));
                WSConfigInfo.WSCertRenewal = true;
                return;
            }
            else
            {
                SimpleLog.Log.Debug("CertManager: Validate Server certificate, hash: {0}", hash);
                if (!validateServer(hash))
                {
                    SimpleLog.Log.Debug("CertManager: Torrario Server wrong. Ask for download");

                    WSConfigInfo.WSServerCertIsTrusted = false;
                    EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RetrieveServerCert));
                    WSConfigInfo.WSCertRenewal = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Loads the raw root certificate, installs it as ROOT and stores its thumbprint in lower
        /// case, the form CMInstallServerCert compares against.
        /// </summary>
        private void CMInstallRootCert(byte[] rootCert)
        {
            SimpleLog.Log.Debug("CertManager: Install Torrario root certificate");

            X509Certificate2 cert = new X509Certificate2(rootCert);
            InstallCert(cert, certType.ROOT);
            WSConfigInfo.WSRootCertHash = cert.Thumbprint.ToLower();

            SimpleLog.Log.Debug("CertManager: Root certificate installed");
        }

        /// <summary>
        /// Uninstalls the given root. The stored server thumbprint and renewal flag are cleared
        /// only when the stored server thumbprint equals the thumbprint passed in. The stored root
        /// thumbprint is left unchanged here.
        /// </summary>
        private void CMRemoveRootCert(string thumbPrint)
        {
            // called to remove the Root certificate the cert
            SimpleLog.Log.Debug("CertManager: Remove root certificate");

            UninstallCert(thumbPrint, certType.ROOT);

            string serverThumbPrint = WSConfigInfo.WSServerCertHash;
            if (!string.IsNullOrEmpty(serverThumbPrint) && serverThumbPrint == thumbPrint)
            {
                WSConfigInfo.WSCertRenewal = false; //cancel just to be sure that the state are cleared.
                WSConfigInfo.WSServerCertHash = string.Empty;
            }
        }

        /// <summary>
        /// Requests a new certificate pair at HIGH priority, and the reply decides the outcome. A
        /// Created reply with both a server blob and a parent root queues AddServerCert. Accepted
        /// keeps the renewal flag set, so the pair can arrive later through AddServerCertificate
        /// with the same request ID. ServiceUnavailable with a backoff reschedules the timer. Any
        /// outcome that leaves nothing pending clears the renewal flag, so later validation can run
        /// again.
        /// </summary>
        private void CMGetServerCert()
        {
            bool reqPending = false;
            // Construct the URL for cert
            certRequest req = new certRequest();

            req.priority = certPriority.HIGH;
            req.requestId = Guid.NewGuid().ToString();
            req.encryptionKey = Guid.NewGuid().ToString().Replace("-", "");

            // dictionary - Should only be on or two entries at a given point in time.
            this.reqPW.Add(req.requestId, req.encryptionKey);

            // The body carries requestId, the priority name and encryptionKey, the key the reply's
            // PKCS#12 will be opened with.
            string jsonString = JsonConvert.SerializeObject(req);

            string url = DefaultValues.CertURL;
            ServerCommunication.ServerComm.srvResponse result = ServerCommunication.ServerComm.srvComm(
                url, false, false, null, jsonString, true, "POST", null, ServerComm.patchContent.None);
            switch (result.StatusCode)
            {
                case System.Net.HttpStatusCode.Created:
                    {
                        // we have a cert
                        certReply cert = JsonConvert.DeserializeObject<certReply>(result.JSON);
                        // The same JSON is parsed a second time as HAL, to reach the embedded
                        // parentCertificate resource that certReply does not model.
                        RootResourceObject root = new HalJsonParser().ParseResource(result.JSON);

                        string signingRootCertBase64 = null;
                        if(root.Embedded.ContainsKey("parentCertificate"))
                        {
                            // The parent certificate is the root certificate which signed the server certificate
                            // Any certificate without an embedded parent is its own root
                            // The parent cert is NOT included in the JSON returned from the Controltower
                            // It has to be downloaded with a separate API call
                            EmbeddedResourceObject embRoot = root.Embedded["parentCertificate"].First();

                            if (embRoot.State.ContainsKey("data"))
                            {
                                signingRootCertBase64 = embRoot.State["data"].Value;
                            }
                        }

                        // Both parts are required. A reply missing either is only logged, and
                        // since nothing is pending, the renewal flag is cleared below.
                        if (string.IsNullOrEmpty(cert.data) == true || string.IsNullOrEmpty(signingRootCertBase64) == true)
                        {
                            SimpleLog.Log.Debug("CertManager: Server certificate reply, but no certificate");
                        }
                        else
                        {
                            EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.AddServerCert, cert.data, req.requestId, signingRootCertBase64));
                            reqPending = true;
                        }
                    }
                    break;
                case System.Net.HttpStatusCode.Accepted:
                    {
                        // we will get a message on update
                        SimpleLog.Log.Debug("CertManager: Server certificate reply, Waiting for async update");
                        WSConfigInfo.WSCertRenewal = true;
                        reqPending = true;
                    }
                    break;
                case System.Net.HttpStatusCode.ServiceUnavailable:
                    // insert backoff timer
                    if (result.backoffMs > 0)
                    {
                        // The server's backoff, in milliseconds, delays the next tick, and the new
                        // interval also applies to the ticks after it.
                        myTimer.Stop();
                        myTimer.Interval = result.backoffMs;
                        myTimer.Start();
                    }
                    break;
            }

            if (!reqPending)
            {
                // failed entirely - try again ?
                WSConfigInfo.WSCertRenewal = false; //in case the timer kicks in again.

                SimpleLog.Log.Debug("CertManager: Server certificate download failed. Resetting renewal state");

            }
        }

        /// <summary>
        /// Installs a server certificate pair from an AddServerCert event. An event whose request
        /// ID is not in reqPW is dropped, because the PKCS#12 key comes only from there. The root
        /// is replaced when the stored root thumbprint differs or the root is absent from the
        /// store. The old server certificate is removed when the new thumbprint differs. Finally
        /// the request entry is dropped, the renewal flag cleared, the thumbprint stored, trust
        /// rechecked quietly and one certUpdated raised.
        /// </summary>
        private void CMInstallServerCert(CertEvent evt)
        {
            SimpleLog.Log.Debug("CertManager: Update Torrario server certificate");

            if (reqPW.ContainsKey(evt.requestID) == false)
            {
                SimpleLog.Log.Debug("CertManager: Update Server certificate, missing password");
                return;

            }
            Byte[] signingRootCert = Convert.FromBase64String(evt.rootCert);
            X509Certificate2 serverSigningRootCert = new X509Certificate2(signingRootCert);

            bool downloadRoot;
            // The root is looked up only to learn whether it is present in the store, and the
            // object is disposed straight away.
            using (X509Certificate2 existingRootCert = findCertByThumbprint(serverSigningRootCert.Thumbprint, certType.ROOT))
            {
                downloadRoot = existingRootCert == null;
            }

            // install root cert
            if (WSConfigInfo.WSRootCertHash != serverSigningRootCert.Thumbprint.ToLower() || downloadRoot == true)
            {
                // The previously stored root is uninstalled before the new one is added and
                // recorded.
                if(string.IsNullOrEmpty(WSConfigInfo.WSRootCertHash) == false)
                {
                    CMRemoveRootCert(WSConfigInfo.WSRootCertHash);
                }
                CMInstallRootCert(signingRootCert);
            }

            // The PKCS#12 is opened with the key stored for this request ID.
            X509Certificate2 serverCert = fixupCertificate(Convert.FromBase64String(evt.cert), reqPW[evt.requestID]);
            if (WSConfigInfo.WSServerCertHash != serverCert.Thumbprint.ToLower())
            {
                if (string.IsNullOrEmpty(WSConfigInfo.WSServerCertHash) == false)
                {
                    // old cert hash - get rid of it right away.
                    CMRemoveServerCert(WSConfigInfo.WSServerCertHash);
                }
            }

            // install cert
            InstallCert(serverCert, certType.SERVER);
            this.reqPW.Remove(evt.requestID);

            // Clearing the flag lets the next TestServerCert check expiry and trust again.
            WSConfigInfo.WSCertRenewal = false;
            WSConfigInfo.WSServerCertHash = serverCert.Thumbprint.ToLower();

            // re-assert that the server cert has trust
            checkTrustOfServerCert(serverCert, false);

            // Announce new cert available - in case nobody was listening
            SimpleLog.Log.Debug("CertManager: Server certificate installed, update others");
            CertManager.CertEventH(this, new certEventArgs(certEventType.certUpdated, serverCert.Thumbprint.ToLower()));
        }

        private void CMRemoveServerCert(string thumbPrint)
        {
            // called to remove the server (external handling of CancelServerCertificate)
            UninstallCert(thumbPrint, certType.SERVER);

            string serverThumbPrint = WSConfigInfo.WSServerCertHash;
            if (string.IsNullOrEmpty(serverThumbPrint) == false && serverThumbPrint == thumbPrint)
            {
                WSConfigInfo.WSCertRenewal = false; //cancel just to be sure that the state are cleared.
                WSConfigInfo.WSServerCertHash = string.Empty;
            }
        }

        /// <summary>
        /// Runs on each timer tick and on RevalidateServerCertificate. It requests a new
        /// certificate when the stored one is missing, and asks for a LOW priority renewal once
        /// less than 20% of the certificate's lifetime remains. When no renewal is pending, it
        /// rechecks trust with notification.
        /// </summary>
        private void CMTestCert()
        {
            // Don't do anything if we are currently renewing the cert
            if (WSConfigInfo.WSCertRenewal == true)
            {
                return;
            }

            SimpleLog.Log.Debug("CertManager: Validate Torrario server certificate");
            
            // get it in the cache
            string hash = WSConfigInfo.WSServerCertHash;
            // The lookup runs even with an empty hash; the check below treats an empty hash like a
            // missing certificate.
            using (X509Certificate2 serverCert = findCertByThumbprint(hash, certType.SERVER))
            {
                if (string.IsNullOrEmpty(hash) || serverCert == null)
                {
                    SimpleLog.Log.Debug("CertManager: Torrario Server not found. Ask for download");
                    EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RetrieveServerCert));
                    WSConfigInfo.WSCertRenewal = true;
                    return;
                }

                // Check if the cert is old
                TimeSpan lifeTime = serverCert.NotAfter - serverCert.NotBefore;
                TimeSpan remainingTime = serverCert.NotAfter - DateTime.Now;

                // Example: a certificate valid for 365 days gives renewAt equal to 73 days in
                // seconds, so renewal starts once fewer than 73 days remain. An expired
                // certificate has negative remaining time, which is below any non-negative
                // renewAt.
                long renewAt = (long)(lifeTime.TotalSeconds * 20 / 100); // 20 Procent
                if ((long)remainingTime.TotalSeconds < renewAt)
                {
                    bool reqPending = false;

                    certRequest req = new certRequest();
                    req.priority = certPriority.LOW;
                    req.requestId = Guid.NewGuid().ToString();
                    req.encryptionKey = Guid.NewGuid().ToString().Replace("-", "");

                    // dictionary - Should only be on or two entries at a given point in time.
                    this.reqPW.Add(req.requestId, req.encryptionKey);

                    string jsonString = JsonConvert.SerializeObject(req);

                    string url = DefaultValues.CertURL;
                    ServerCommunication.ServerComm.srvResponse result = ServerCommunication.ServerComm.srvComm(
                        url, false, false, null, jsonString, true, "POST", null, ServerComm.patchContent.None);

                    switch (result.StatusCode)
                    {
                        case System.Net.HttpStatusCode.Created:
                            {
                                // cert reply with certificate to renewal request. That shouldn't be possible
                                SimpleLog.Log.Debug("CertManager: Server certificate reply with certificate. Shouldn't happen");
                            }
                            break;
                        case System.Net.HttpStatusCode.Accepted:
                            {
                                // we will get a message on update
                                SimpleLog.Log.Debug("CertManager: Server certificate renew reply, Waiting for async update");
                                reqPending = true;
                                WSConfigInfo.WSCertRenewal = true;
                            }
                            break;
                        case System.Net.HttpStatusCode.ServiceUnavailable:
                            // insert backoff timer
                            if (result.backoffMs > 0)
                            {
                                myTimer.Stop();
                                myTimer.Interval = result.backoffMs;
                                myTimer.Start();
                            }
                            break;
                    }

                    if (!reqPending)
                    {
                        // failed entirely - try again ?
                        WSConfigInfo.WSCertRenewal = false; //in case the timer kicks in again.

                        SimpleLog.Log.Debug("CertManager: Server renew certificate failed. Resetting renewal state");
                    }
                }

                // While a renewal is pending the trust check is skipped, since CMInstallServerCert
                // rechecks trust for the replacement.
                if (WSConfigInfo.WSCertRenewal == false)
                {
                    // re-assert that the server cert has trust
                    checkTrustOfServerCert(serverCert, true);
                }
            }
        }

        /// <summary>
        /// Timer handler, raised on a thread-pool thread. It only queues work, putting
        /// TestServerCert at the front so a periodic check does not wait behind older events.
        /// </summary>
        public void TimeEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // insert a validate cert event in the queue
            if (this.running == true)
            {
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.TestServerCert), pushFrontOfQueue: true);
            }
        }

        /// <summary>
        /// Same effect as a timer tick, for callers that want an immediate check. It is ignored
        /// until the manager thread has set running.
        /// </summary>
        public void RevalidateServerCertificate()
        {
            // insert a cert validation event in the queue
            if (this.running == true)
            {
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.TestServerCert), pushFrontOfQueue: true);
            }
        }

        /// <summary>
        /// Queues an AddServerCert event for a pushed reply. The request ID must match an
        /// outstanding request, or CMInstallServerCert drops the event. It returns true at once;
        /// the work happens later on the manager thread.
        /// </summary>
        public bool AddServerCertificate(string cert, string requestID, string rootCert)
        {
            SimpleLog.Log.Info("CertManager: Update Server Cert");
            EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.AddServerCert, cert, requestID, rootCert));

            return true;
        }

        /// <summary>
        /// The type must be exactly "ROOT" to remove a root; any other value, including "root" or
        /// null, removes a server certificate. It returns true at once, and removal happens on the
        /// manager thread.
        /// </summary>
        public bool RemoveServerCertificate(string type, string hash)
        {
            SimpleLog.Log.Info("CertManager: Remove Server Cert");

            if (type == "ROOT")
            {
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RemoveRootCert, certType.ROOT, hash));
            }
            else
            {
                EvtQ.EnqEvent(new CertEvent(CertEvent.CertEventID.RemoveServerCert, certType.SERVER, hash));
            }

            return true;
        }

        /// <summary>
        /// Returns a new certificate object for the stored server thumbprint, or null when none is
        /// stored or found. On macOS in secure mode the lookup may also reconcile the stores.
        /// </summary>
        public static X509Certificate2 GetServerCertificate()
        {
            string thumbPrint = WSConfigInfo.WSServerCertHash;
            if (string.IsNullOrEmpty(thumbPrint))
            {
                return null;
            }

            return findCertByThumbprint(thumbPrint, certType.SERVER);
        }

        /// <summary>
        /// Same as GetServerCertificate, but for the stored root thumbprint and the root stores.
        /// </summary>
        public static X509Certificate2 GetRootCertificate()
        {
            string thumbPrint = WSConfigInfo.WSRootCertHash;
            if (string.IsNullOrEmpty(thumbPrint))
            {
                return null;
            }

            return findCertByThumbprint(thumbPrint, certType.ROOT);
        }

        /// <summary>
        /// Looks up a server certificate by a thumbprint the caller supplies, with the same null
        /// and macOS behaviour as GetServerCertificate.
        /// </summary>
        public static X509Certificate2 FindServerCertificateByHash(string thumbPrint)
        {
            if (string.IsNullOrEmpty(thumbPrint))
            {
                return null;
            }

            return findCertByThumbprint(thumbPrint, certType.SERVER);
        }

        /// <summary>
        /// Builds a self-signed certificate with subject CN=name, a 2048-bit RSA key, SHA-256 and
        /// PKCS#1 padding, valid from now for one year. Exporting to PFX and loading it back
        /// returns a certificate with its private key attached, independent of the rsa object that
        /// the using block disposes.
        /// </summary>
        public static X509Certificate2 Create2048RsaCertificate(string name)
        {
            byte[] certificate = null;
            using (RSA rsa = RSA.Create(2048))
            {
                var certReq = new CertificateRequest(new X500DistinguishedName($"CN={name}"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                certificate = certReq.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1))
                    .Export(X509ContentType.Pfx, "TemporaryPassword");
            }

            return new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate, "TemporaryPassword");
        }

        #endregion

        #region Stop/Start
        /// <summary>
        /// Starts the manager thread. Running is set only once that thread begins, so TimeEvent and
        /// RevalidateServerCertificate do nothing until then.
        /// </summary>
        public void Start()
        {
            SimpleLog.Log.Info("Starting Cert Manager");

            // start the thread
            this.CertManagerThread = new System.Threading.Thread(CertManagerRun);
            this.CertManagerThread.Name = "CertManager Thread";
            this.CertManagerThread.Start();
        }

        /// <summary>
        /// Clearing running first lets the authentication wait and the dispatch loop end; the
        /// manager thread is then passed to EvtQ.Dispose.
        /// </summary>
        public void Stop()
        {
            SimpleLog.Log.Info("Stopping Cert Manager");

            this.running = false;
            EvtQ.Dispose(true, this.CertManagerThread);

            SimpleLog.Log.Info("Cert Manager stopped");

        }
        #endregion

        #region Fallback cert storage for MacOS
        /// <summary>
        /// Shape of the macOS private storage file: each lowercase hex thumbprint maps to the
        /// base64 of an encrypted PFX. The constructor builds the dictionary to ignore case.
        /// </summary>
        private class CertificateSet
        {
            public Dictionary<string, string> Values { get; set; }

            public CertificateSet()
            {
                Values = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Serializes the load-modify-save of the storage file across threads in this process.
        /// </summary>
        private static object PrivateStorageFileLock = new object();
        private const string PrivateStorageFilePath = @"/Users/Shared/.Torrario.net/Configuration/Certs.json";

        /// <summary>
        /// Reads the storage file; a missing or unreadable file yields an empty set instead of an
        /// error.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static private CertificateSet LoadPrivateStorageContent()
        {
            CertificateSet contents = new CertificateSet();

            try
            {
                contents = Newtonsoft.Json.JsonConvert.DeserializeObject<CertificateSet>(System.IO.File.ReadAllText(PrivateStorageFilePath));
            }
            catch
            {
            }
            
            return contents;
        }

        /// <summary>
        /// Creates the folder if needed, writes the whole set and restricts the file to mode 600,
        /// owner read and write. Every failure is swallowed.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static private void SavePrivateStorageContent(CertificateSet privateStorage)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrivateStorageFilePath));
            }
            catch
            {
            }

            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(privateStorage);
            try
            {
                System.IO.File.WriteAllText(PrivateStorageFilePath, jsonString);
                InstallerUtils.Chmod.chmod(PrivateStorageFilePath, "600");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one entry keyed by the lowercase thumbprint. The PFX is exported with the lowercase
        /// tenant ID as its password, encrypted again with the same passphrase, then
        /// base64-encoded. The lock covers the whole read-add-write, so concurrent adds do not lose
        /// entries. A thumbprint already present makes Dictionary.Add throw, and that is logged.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static private void InstallCertInPrivateStorage(X509Certificate2 cert)
        {
            try
            {
                lock (PrivateStorageFileLock)
                {
                    CertificateSet contents = LoadPrivateStorageContent();

                    string hash = cert.GetCertHashString().ToLower();
                    string passPhrase = DefaultValues.TenantID.ToLower();
                    var certString = System.Convert.ToBase64String(PixSimpleCrypt.SimpleCrypt.SimpleEncryptWithPassword(cert.Export(X509ContentType.Pfx, passPhrase), passPhrase, null));

                    contents.Values.Add(hash, certString);

                    SavePrivateStorageContent(contents);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: InstallCertInPrivateStorage failed, ex: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Removes the entry for the lowercased thumbprint and rewrites the file only if an entry
        /// was removed.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static private void UninstallCertFromPrivateStorage(string hash)
        {
            try
            {
                lock (PrivateStorageFileLock)
                {
                    CertificateSet contents = LoadPrivateStorageContent();

                    if (contents.Values.ContainsKey(hash.ToLower()))
                    {
                        contents.Values.Remove(hash.ToLower());
                        SavePrivateStorageContent(contents);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: UninstallCertFromPrivateStorage, ex: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Only the load is locked; decryption works on the loaded copy outside the lock. The
        /// lowercase tenant ID opens both the encryption layer and the PFX. Decryption or import
        /// failures are logged and give null.
        /// </summary>
        [SupportedOSPlatform("macos")]
        static private X509Certificate2 FindCertInPrivateStorage(string hash)
        {
            X509Certificate2 cert = null;

            try
            {
                CertificateSet contents;
                lock (PrivateStorageFileLock)
                {
                    contents = LoadPrivateStorageContent();
                }

                if (contents.Values.ContainsKey(hash.ToLower()))
                {
                    var passPhrase = DefaultValues.TenantID.ToLower();
                    cert = new X509Certificate2(PixSimpleCrypt.SimpleCrypt.SimpleDecryptWithPassword(System.Convert.FromBase64String(contents.Values[hash]), passPhrase), passPhrase, X509KeyStorageFlags.Exportable);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("CertManager: FindCertInPrivateStorage, ex: {0}", ex.Message);
            }
            
            if (cert != null)
            {
                SimpleLog.Log.Debug("CertManager: Found certificate in private storage with subject: {0}", cert.SubjectName.Name);
            }
            else
            {
                SimpleLog.Log.Debug("CertManager: Certificate with hash {0} is not found in private storage", hash);
            }
            
            return cert;
        }

        #endregion
    }
}

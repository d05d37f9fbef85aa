/*
 * Builds a small plug-in assembly with Reflection.Emit, signs copies of it with osslsigncode under
 * a freshly made self-signed certificate, and feeds the results to ExternalJobMonitorManager's
 * private signer check by reflection. BuildPlugin writes the unsigned DLL, SignWithOwnCertificate
 * produces a signed copy and returns its certificate's thumbprint, and IndexOf finds the emitted
 * monitor id inside the signed bytes so that one byte can be altered. Each test instance works in
 * its own temp folder, created in the constructor and removed in Dispose, so files from different
 * tests never collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ExternalJobMonitorManagement;
using PeNet;
using PeNet.FileParser;
using Torrario.ExternalJobMonitor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in signer check of ExternalJobMonitorManagement: a plug-in DLL is only used when it carries a valid
    /// Authenticode signature by the pinned signer. The plug-in list comes only from the registry
    /// (DefaultValues.RegEJMPath), which this machine lacks, so the check is driven through the
    /// per-file routine Initialize calls (the private IsDLLSignedProperly, by reflection).
    /// </summary>
    public class ExternalJobMonitorTests : IDisposable
    {
        /// <summary>
        /// Serves as assembly name, module name, namespace prefix and DLL file name, so every
        /// built, signed or changed copy is named EjmTestPlugin.dll inside its own sub-folder.
        /// </summary>
        private const string PluginName = "EjmTestPlugin";
        /// <summary>
        /// Returned by the emitted ExamineJob; because it is stored in the DLL as a UTF-16 string
        /// literal, it also gives a known byte sequence to corrupt after signing.
        /// </summary>
        private const string MonitorId = "ejm-test-job-1";

        private readonly string _dir;

        public ExternalJobMonitorTests()
        {
            // A new GUID per instance ("N" format: 32 hex digits, no dashes) keeps xUnit's
            // one-instance-per-test runs from sharing signer.pem, signer.key or plug-in files.
            _dir = Path.Combine(Path.GetTempPath(), "ejm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try
            {
                // Deletes recursively; errors are swallowed so that a file still locked at
                // teardown cannot turn a passed test into a failed one.
                Directory.Delete(_dir, true);
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void PluginSignedByOwnCertificateIsRefused()
        {
            string marker = Path.Combine(_dir, "plugin-ran.txt");
            string unsigned = BuildPlugin(Path.Combine(_dir, "unsigned"), marker);
            string signed = Path.Combine(_dir, "signed", PluginName + ".dll");
            string thumbprint = SignWithOwnCertificate(unsigned, signed);

            // The signature is intact and verifies: the only thing wrong is the signer.
            using (MMFile file = new MMFile(signed))
            {
                // Parses the signed file apart from the code under test, showing that the
                // signature itself is well formed and matches the file's content.
                Assert.True(PeFile.TryParse(file, out PeFile pe));
                Assert.NotNull(pe.AuthenticodeInfo);
                Assert.True(pe.HasValidAuthenticodeSignature);
                Assert.Equal(thumbprint, pe.AuthenticodeInfo.SigningCertificate.Thumbprint);
                Assert.NotEqual("8C820B378EC17E8F52D7752C2BFF70DE886A4721", thumbprint);
            }

            // The signature verifies but comes from a different signer, so a false result here can
            // only come from the signer comparison.
            Assert.False(IsDLLSignedProperly(signed));
        }

        [Fact]
        public void UnsignedOrChangedPluginIsRefused()
        {
            string marker = Path.Combine(_dir, "plugin-ran.txt");
            string unsigned = BuildPlugin(Path.Combine(_dir, "unsigned"), marker);
            // The freshly emitted DLL carries no Authenticode data at all.
            Assert.False(IsDLLSignedProperly(unsigned));

            // One byte of code changed after signing: the signed hash no longer matches the file.
            string signed = Path.Combine(_dir, "signed", PluginName + ".dll");
            SignWithOwnCertificate(unsigned, signed);
            byte[] bytes = File.ReadAllBytes(signed);
            // Encoding.Unicode is UTF-16 little-endian, which is how the emitted ldstr literal is
            // stored; the first match is used.
            int at = IndexOf(bytes, System.Text.Encoding.Unicode.GetBytes(MonitorId));
            Assert.True(at > 0);
            // Flips the lowest bit of the literal's first byte, so 'e' (0x65) becomes 'd' (0x64).
            // The certificate and the signature blob stay untouched, and only the hashed content
            // changes.
            bytes[at] ^= 0x01;
            string changed = Path.Combine(_dir, "changed", PluginName + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(changed));
            File.WriteAllBytes(changed, bytes);
            Assert.False(IsDLLSignedProperly(changed));
        }

        private static bool IsDLLSignedProperly(string path)
        {
            // Looked up as a private static method; the NotNull check turns a renamed or changed
            // method into a clear assertion instead of a NullReferenceException.
            MethodInfo check = typeof(ExternalJobMonitorManager).GetMethod("IsDLLSignedProperly", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.NotNull(check);
            // An exception thrown inside the checked method reaches the test wrapped in a
            // TargetInvocationException.
            return (bool)check.Invoke(null, new object[] { path });
        }

        /// <summary>
        /// Emits a small plug-in DLL whose monitor returns MonitorId from ExamineJob and appends the
        /// name of each called member (Initialize, OnPrint*) to the marker file.
        /// </summary>
        private static string BuildPlugin(string directory, string marker)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, PluginName + ".dll");
            // A PersistedAssemblyBuilder can be saved to disk; passing the core assembly makes
            // emitted references to object and string resolve against the running runtime's core
            // library.
            PersistedAssemblyBuilder assemblyBuilder = new PersistedAssemblyBuilder(new AssemblyName(PluginName), typeof(object).Assembly);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(PluginName);
            TypeBuilder typeBuilder = moduleBuilder.DefineType(PluginName + ".EjmTestMonitor", TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed, typeof(object), new[] { typeof(IExternalJobMonitor) });
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
            // Resolves the two-string overload of File.AppendAllText, which the emitted code calls
            // as a static method with path and text on the stack.
            MethodInfo append = typeof(File).GetMethod(nameof(File.AppendAllText), new[] { typeof(string), typeof(string) });

            foreach (MethodInfo member in typeof(IExternalJobMonitor).GetMethods())
            {
                ParameterInfo[] parameters = member.GetParameters();
                // Virtual, Final and NewSlot are the attributes an interface implementation needs.
                // Each method copies the member's exact return and parameter types, so the
                // override mapping below is accepted.
                MethodBuilder method = typeBuilder.DefineMethod(member.Name,
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    member.ReturnType, Array.ConvertAll(parameters, p => p.ParameterType));
                ILGenerator il = method.GetILGenerator();
                switch (member.Name)
                {
                    case "Initialize":
                        il.Emit(OpCodes.Ldstr, marker);
                        il.Emit(OpCodes.Ldstr, "Initialize;");
                        il.Emit(OpCodes.Call, append);
                        // Pushes 1 as Initialize's return value.
                        il.Emit(OpCodes.Ldc_I4_1);
                        break;
                    case "GetExternalJobMonitorInfo":
                        // Argument 0 is this, so arguments 1 and 2 are the first two declared
                        // parameters; stind.ref stores a string through each by-reference
                        // parameter.
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldstr, "EjmTestMonitor");
                        il.Emit(OpCodes.Stind_Ref);
                        il.Emit(OpCodes.Ldarg_2);
                        il.Emit(OpCodes.Ldstr, "1.0");
                        il.Emit(OpCodes.Stind_Ref);
                        break;
                    case "ExamineJob":
                        il.Emit(OpCodes.Ldstr, MonitorId);
                        break;
                    case "Shutdown":
                        break;
                    default:
                        // Every other member records its own name followed by a semicolon in the
                        // marker file; for example, a member named M appends "M;". This builds an
                        // ordered call log.
                        il.Emit(OpCodes.Ldstr, marker);
                        il.Emit(OpCodes.Ldstr, member.Name + ";");
                        il.Emit(OpCodes.Call, append);
                        break;
                }
                // A single ret ends every method, and whatever value a case left on the stack
                // becomes the return value.
                il.Emit(OpCodes.Ret);
                // Binds the method to the interface member explicitly instead of relying on name
                // matching.
                typeBuilder.DefineMethodOverride(method, member);
            }
            // The type has to be created before Save can write the assembly.
            typeBuilder.CreateType();
            assemblyBuilder.Save(path);
            return path;
        }

        /// <summary>
        /// Signs the DLL with osslsigncode and a self-made code-signing certificate; returns that
        /// certificate's thumbprint.
        /// </summary>
        private string SignWithOwnCertificate(string input, string output)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string certPath = Path.Combine(_dir, "signer.pem");
            string keyPath = Path.Combine(_dir, "signer.key");
            string thumbprint;
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=EJM Test Plug-in Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Extended key usage 1.3.6.1.5.5.7.3.3 is the standard code-signing purpose; it is
                // marked non-critical.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
                // Starts one day back so that a small clock difference cannot make the certificate
                // not yet valid; it runs until one year ahead. The thumbprint is read before the
                // certificate is disposed.
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    thumbprint = cert.Thumbprint;
                    File.WriteAllText(certPath, cert.ExportCertificatePem());
                }
                // The private key is exported as PKCS#8 PEM, the form passed to osslsigncode with
                // -key.
                File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
            }

            // Requires osslsigncode at this fixed path.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/osslsigncode");
            // -h sha256 selects the digest and -n sets the program name stored in the signature.
            // ArgumentList passes each item as one argument, with no quoting or splitting.
            foreach (string arg in new[] { "sign", "-certs", certPath, "-key", keyPath, "-h", "sha256", "-n", "EJM test plug-in", "-in", input, "-out", output })
            {
                start.ArgumentList.Add(arg);
            }
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before WaitForExit, and their text is kept for
                // the failure message.
                string stdout = process.StandardOutput.ReadToEnd();
                string stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "osslsigncode failed: " + stdout + stderr);
            }
            return thumbprint;
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            // Tries every start position where the whole pattern still fits. For data {1,2,3,2,3}
            // and pattern {2,3}, i=0 fails at j=0 and i=1 matches, so the result is 1. An empty
            // pattern matches at 0, and a pattern longer than the data gives -1.
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}

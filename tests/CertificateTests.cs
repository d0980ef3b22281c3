/*
 * Checks that WebServiceSettings finds a certificate in the local machine's personal store by the
 * name that MakeCertificateName gives it, but only once its private key sits in the machine key
 * container. It also checks that a name matching nothing gives null. The test installs the
 * certificate and key itself and removes both in the finally block, so it needs write access to
 * the machine store.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace NorleVel.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void LoadCertificateByName_FindsInstalledCertificateWithPrivateKey()
        {
            var cert = new X509Certificate2("TestCertificate.pfx", "test", X509KeyStorageFlags.Exportable);
            // Mono's machine store keeps a certificate's private key in the key container named by
            // the hex SHA-256 hash of its to-be-signed part (the DER sequence at offset 4).
            byte[] raw = cert.RawData;
            // The hash covers 4 header bytes plus the length read big-endian from bytes 6 and 7.
            string container = BitConverter.ToString(SHA256.Create().ComputeHash(raw, 4, 4 + (raw[6] << 8 | raw[7]))).Replace("-", "");
            var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore });
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            string name = WebServiceSettings.MakeCertificateName(cert);
            try
            {
                // At this point the certificate is in the store but has no private key, so no
                // match is expected yet.
                Assert.Null(WebServiceSettings.LoadCertificateByName(name));

                key.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
                key.PersistKeyInCsp = true;
                X509Certificate2 found = WebServiceSettings.LoadCertificateByName(name);

                Assert.Equal(cert.Thumbprint, found?.Thumbprint);
                Assert.Null(WebServiceSettings.LoadCertificateByName("[Subject]\n  CN=Nobody"));
            }
            finally
            {
                store.Remove(cert);
                store.Close();
                // Turning persistence off before Clear deletes the key container instead of only
                // releasing the handle.
                key.PersistKeyInCsp = false;
                key.Clear();
            }
        }
    }
}

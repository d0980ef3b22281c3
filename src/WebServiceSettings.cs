namespace NorleVel
{
    using log4net;
    using System;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;

    public class WebServiceSettings
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Properties

        /// <summary>Port to use for HTTP traffic</summary>
        public int HttpPort { get; set; }

        /// <summary>Port to use for HTTPS traffic</summary>
        public int HttpsPort { get; set; }

        /// <summary>Selected certificate for HTTPS traffic, by name</summary>
        public string SelectedCertificate { get; set; }

        #endregion

        // constructors
        public WebServiceSettings()
        {
            // These defaults make FormatServiceUrl leave the port out of URLs.
            HttpPort = 80;
            HttpsPort = 443;
            SelectedCertificate = "";
        }

        #region Helpers

        // this finds a currently valid certificate with a private key by its name
        public static X509Certificate2 LoadCertificateByName(string certName)
        {
            // Returns null when nothing matches. When several certificates share a name, the first
            // one in store order wins.
            X509Certificate2 result = null;
            DateTime now = DateTime.Now;

            using (X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                // Throws if the store does not exist, rather than creating it.
                certStore.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 cert in certStore.Certificates)
                {
                    // Both validity bounds are inclusive. NotBefore and NotAfter are given in local
                    // time.
                    if (cert.HasPrivateKey && now >= cert.NotBefore && now <= cert.NotAfter
                            && certName.Equals(MakeCertificateName(cert), StringComparison.Ordinal))
                    {
                        result = cert;
                        break;
                    }
                }
            }

            return result;
        }

        // this returns the name we'll use to find loaded certificates
        public static string MakeCertificateName(X509Certificate2 cert)
        {
            // Saved SelectedCertificate values are compared ordinally against this text, so
            // changing its format stops saved names from matching.
            return cert.ToString();
        }

        #endregion Helpers
    }
}

/*
 * Holds one sync instance's database connection string and URL path, and turns them into a
 * readable description or a service URL. Only RawConnectionString and UrlPath are data members, so
 * serialized settings carry the connection string as its Default text under the key
 * "ConnectionString". ToString reads the Full form of the connection string, while
 * FormatServiceUrl combines the machine name, a port from WebServiceSettings and the normalized
 * path.
 */
namespace NorleVel
{
    using CmnDatabaseExt;
    using CmnGeneral;
    using log4net;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Data.SqlClient;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    public class SyncInstanceSettings
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Instance connection string</summary>
        public SqlConnectionString ConnectionString { get; set; }

        /// <summary>
        /// The getter and setter go through the existing ConnectionString object, so
        /// ConnectionString must be non-null before this property is read or assigned.
        /// </summary>
        [DataMember(Name = "ConnectionString")]
        public string RawConnectionString
        {
            get { return ConnectionString.Default; }
            set { ConnectionString.Default = value; }
        }

        /// <summary>URL path of the instance</summary>
        [DataMember]
        public string UrlPath { get; set; }

        // constructor
        public SyncInstanceSettings()
        {
            // Casting an empty string gives a non-null ConnectionString, so RawConnectionString
            // works on a fresh instance.
            ConnectionString = (SqlConnectionString)"";
            UrlPath = "";
        }

        /// <summary>Describe the instance by its data source and URL path</summary>
        public override string ToString()
        {
            SqlConnectionStringBuilder connStringBuilder = new SqlConnectionStringBuilder(ConnectionString.Full);
            // A LocalDB source is shown by its attached file name; otherwise DataSource "srv1" and
            // InitialCatalog "Sync" give "srv1; Database Sync".
            string dataSource = (connStringBuilder.DataSource.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase)) ? connStringBuilder.AttachDBFilename : String.Format("{0}; Database {1}", connStringBuilder.DataSource, connStringBuilder.InitialCatalog);
            // UrlPath "/sync/" becomes "sync", so the result ends in "at path [/sync]"; an empty
            // path shows as "[/]".
            string path = UrlPath.Trim('/');
            return String.Format("{0} at path [/{1}]", dataSource, path);
        }

        //==========================
        /// <summary>
        /// Format the URL represented by this instance, to this service
        /// </summary>
        //--------------------------
        public string FormatServiceUrl(WebServiceSettings webSettings, bool bSecure= false, bool bIncludeProtocol = true )
        {
            // Add port number, if not the default for that protocol
            string port = "";
            // A port is added only when it differs from the protocol default: HttpsPort 8443 gives
            // ":8443", and 443 gives nothing.
            if (bSecure)
            {
                if (webSettings.HttpsPort != 443)
                {
                    port = String.Format(":{0}", webSettings.HttpsPort);
                }
            }
            else //  HTTP service
            {
                if (webSettings.HttpPort != 80)
                {
                    port = String.Format(":{0}", webSettings.HttpPort);
                }
            }

            // Normalize the path
            string path = UrlPath ?? "";
            path = path.Trim('/');
            if (!String.IsNullOrEmpty(path)) path = '/' + path;

            // Return the url
            return (bIncludeProtocol ? (bSecure ? "https://" : "http://" ) : "") + Environment.MachineName + port + path;
        }

    }
}

/*
 * Reads and writes the web-service settings and the list of sync instances under a per-application
 * registry key built from REG_KEY_NAME_FORMAT, through Registry32. Instances are stored as one
 * JSON string holding an "Instances" array of serialized SyncInstanceSettings. When that JSON
 * value is empty, loading falls back to the single legacy connection-string value. Saving blanks
 * the legacy value and writes the JSON, so a later load reads the JSON form.
 */
namespace NorleVel
{
    using CmnDatabaseExt;
    using CmnGeneral;
    using log4net;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Newtonsoft.Json.Linq;

    public class SyncServiceSettings
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // registry keys and values
        public const string REG_KEY_NAME_FORMAT = @"HKEY_LOCAL_MACHINE\Software\RaldaVo, Inc.\{0}\Settings";
        public const string REG_HTTP_PORT = "HTTP Port";
        public const string REG_HTTPS_PORT = "HTTPS Port";
        public const string REG_SELECTED_CERT = "Selected Certificate";
        public const string REG_CONNECTION_STRING = "DB Connection String";
        public const string REG_SYNC_INSTANCES = "Sync Instances";


        #region Properties

        /// <summary>Web service general settings</summary>
        public WebServiceSettings WebService { get; protected set; }

        /// <summary>Sync instances array</summary>
        public List<SyncInstanceSettings> Instances { get; protected set; }

        #endregion

        /// <summary>Constructor</summary>
        public SyncServiceSettings()
        {
            // These defaults (ports 80 and 443) are passed as fallbacks when reading the registry,
            // so they remain when no value is stored.
            WebService = new WebServiceSettings();
            Instances = new List<SyncInstanceSettings>();
        }

        public void LoadFromRegistry(string appName)
        {
            // Run from 32-bit registry
            string rootKey = String.Format(REG_KEY_NAME_FORMAT, appName);

            // Read Web Service settings
            object objRet = Registry32.GetValue(rootKey, REG_HTTP_PORT, WebService.HttpPort);
            // The current value is the fallback, and the unboxing cast throws InvalidCastException
            // if the stored value is not an int.
            if (objRet != null) WebService.HttpPort = (int)objRet;

            objRet = Registry32.GetValue(rootKey, REG_HTTPS_PORT, WebService.HttpsPort);
            if (objRet != null) WebService.HttpsPort = (int)objRet;

            objRet = Registry32.GetValue(rootKey, REG_SELECTED_CERT, "");
            if (objRet != null) WebService.SelectedCertificate = (string)objRet;

            // Read Instances array
            Instances.Clear();

            // Parse JSON, if any
            string json = (string)Registry32.GetValue(rootKey, REG_SYNC_INSTANCES, "");
            // The list has just been cleared, so a repeated load replaces the instances rather
            // than appending to them.
            if (!String.IsNullOrEmpty(json))
            {
                // JObject.Parse throws on malformed JSON or a top level that is not an object; a
                // missing or non-array "Instances" key leaves the list empty.
                JObject jo = JObject.Parse(json);
                if (jo["Instances"] is JArray jToks)
                {
                    foreach (JToken tok in jToks)
                    {
                        // ToObject follows the DataMember attributes, so the "ConnectionString"
                        // key fills RawConnectionString and "UrlPath" fills UrlPath.
                        Instances.Add(tok.ToObject<SyncInstanceSettings>());
                    }
                }
            }
            else // No Instances value; fall back to the legacy single connection string
            {
                string conn = (string)Registry32.GetValue(rootKey, REG_CONNECTION_STRING, "");
                if (!String.IsNullOrEmpty(conn))
                {
                    // have connection string, add as instance
                    SyncInstanceSettings instance = new SyncInstanceSettings();
                    // The legacy value becomes a single instance with an empty UrlPath.
                    instance.ConnectionString = (SqlConnectionString)conn;
                    Instances.Add(instance);
                }
            }
        }

        public void SaveToRegistry(string appName)
        {
            // Run from 32-bit registry
            string rootKey = String.Format(REG_KEY_NAME_FORMAT, appName);

            // Save Web Service settings
            Registry32.SetValue(rootKey, REG_HTTP_PORT, WebService.HttpPort);
            Registry32.SetValue(rootKey, REG_HTTPS_PORT, WebService.HttpsPort);
            Registry32.SetValue(rootKey, REG_SELECTED_CERT, WebService.SelectedCertificate);

            // Clear the legacy connection string
            Registry32.SetValue(rootKey, REG_CONNECTION_STRING, "");

            // Create and store the JSON object
            JArray jInstances = new JArray();
            foreach (SyncInstanceSettings instance in Instances)
            {
                // Only the data members are written, giving entries such as {"ConnectionString":
                // "...", "UrlPath": "sync"}.
                jInstances.Add(JObject.FromObject(instance));
            }
            JObject instancesObj = new JObject();
            instancesObj["Instances"] = jInstances;
            // The whole list is stored as one string, the form LoadFromRegistry parses back.
            Registry32.SetValue(rootKey, REG_SYNC_INSTANCES, instancesObj.ToString());
        }

    }
}

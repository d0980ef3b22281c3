/*
 * Round-trips SyncServiceSettings through the local machine registry under a test application
 * name. Saving writes the ports and certificate as separate values and the instance list as one
 * JSON value. Loading reads them back, and it falls back to a legacy single connection string only
 * when the JSON value is empty. The tests run one at a time because they share one key, and
 * Dispose deletes that key after each test.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleVel.Tests
{
    public class SettingsTests : IDisposable
    {
        private const string App = "NorleVel.Tests.Settings";
        /// <summary>
        /// The full key name that SyncServiceSettings uses for App, built from its own format so
        /// the test reads the same place it writes.
        /// </summary>
        private static readonly string Key = String.Format(SyncServiceSettings.REG_KEY_NAME_FORMAT, App);

        public void Dispose()
        {
            // Removes everything a test wrote under App. Passing false means no error is raised
            // when the key was never created.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\RaldaVo, Inc.\" + App, false);
        }

        /// <summary>
        /// The two paths differ in their leading slash, which shows that paths are stored exactly
        /// as given.
        /// </summary>
        private static SyncServiceSettings TwoInstanceSettings()
        {
            var settings = new SyncServiceSettings();
            settings.WebService.HttpPort = 8080;
            settings.WebService.HttpsPort = 8443;
            settings.WebService.SelectedCertificate = "CN=sync";
            settings.Instances.Add(new SyncInstanceSettings { RawConnectionString = "Data Source=srv;Initial Catalog=A", UrlPath = "/a" });
            settings.Instances.Add(new SyncInstanceSettings { RawConnectionString = "Data Source=srv;Initial Catalog=B", UrlPath = "b" });
            return settings;
        }

        [Fact]
        public void SaveToRegistry_WritesPortsCertificateAndInstancesJson()
        {
            // A legacy connection string is set first; the save must blank it, as the empty-string
            // check below confirms.
            Registry.SetValue(Key, SyncServiceSettings.REG_CONNECTION_STRING, "Data Source=legacy");

            TwoInstanceSettings().SaveToRegistry(App);

            // The ports come back as ints, which the registry returns only for DWORD values.
            Assert.Equal(8080, Registry.GetValue(Key, SyncServiceSettings.REG_HTTP_PORT, null));
            Assert.Equal(8443, Registry.GetValue(Key, SyncServiceSettings.REG_HTTPS_PORT, null));
            Assert.Equal("CN=sync", Registry.GetValue(Key, SyncServiceSettings.REG_SELECTED_CERT, null));
            Assert.Equal("", Registry.GetValue(Key, SyncServiceSettings.REG_CONNECTION_STRING, null));
            var expected = JObject.Parse(@"{""Instances"":[
                {""ConnectionString"":""Data Source=srv;Initial Catalog=A"",""UrlPath"":""/a""},
                {""ConnectionString"":""Data Source=srv;Initial Catalog=B"",""UrlPath"":""b""}]}");
            // The JSON is compared structurally, so whitespace and property order don't matter.
            // Each instance is saved as its Default connection string and its path.
            var saved = JObject.Parse((string)Registry.GetValue(Key, SyncServiceSettings.REG_SYNC_INSTANCES, null));
            Assert.True(JToken.DeepEquals(expected, saved), saved.ToString());
        }

        [Fact]
        public void LoadFromRegistry_ReadsWhatWasSaved()
        {
            TwoInstanceSettings().SaveToRegistry(App);

            var loaded = new SyncServiceSettings();
            loaded.LoadFromRegistry(App);

            Assert.Equal(8080, loaded.WebService.HttpPort);
            Assert.Equal(8443, loaded.WebService.HttpsPort);
            Assert.Equal("CN=sync", loaded.WebService.SelectedCertificate);
            // Compares each instance's stored connection string and path, in order.
            Assert.Equal(new[] { "Data Source=srv;Initial Catalog=A|/a", "Data Source=srv;Initial Catalog=B|b" },
                loaded.Instances.Select(i => i.ConnectionString.Default + "|" + i.UrlPath));
        }

        [Fact]
        public void LoadFromRegistry_LegacyFallbackOnlyWhenJsonIsEmpty()
        {
            Registry.SetValue(Key, SyncServiceSettings.REG_CONNECTION_STRING, "Data Source=legacy;Initial Catalog=Old");
            // An empty JSON value is the only case that triggers the legacy fallback.
            Registry.SetValue(Key, SyncServiceSettings.REG_SYNC_INSTANCES, "");
            var settings = new SyncServiceSettings();

            settings.LoadFromRegistry(App);
            // The legacy string becomes the single instance, with an empty path.
            var legacy = Assert.Single(settings.Instances);
            Assert.Equal("Data Source=legacy;Initial Catalog=Old", legacy.ConnectionString.Default);
            Assert.Equal("", legacy.UrlPath);

            // Valid JSON without an Instances array gives no instances and ignores the legacy
            // value. The earlier instance is gone too, so each load replaces the list instead of
            // adding to it.
            Registry.SetValue(Key, SyncServiceSettings.REG_SYNC_INSTANCES, @"{""Other"":[]}");
            settings.LoadFromRegistry(App);
            Assert.Empty(settings.Instances);

            Registry.SetValue(Key, SyncServiceSettings.REG_SYNC_INSTANCES, "{not json");
            // Malformed JSON is not swallowed: the Json.NET exception reaches the caller.
            Assert.ThrowsAny<JsonException>(() => settings.LoadFromRegistry(App));
        }
    }
}

/*
 * Checks the text forms of SyncInstanceSettings. ToString names the server and database, or the
 * attached file when there is one, followed by the URL path in brackets. FormatServiceUrl builds a
 * URL on the machine name from the web service ports.
 */
using System;
using Xunit;

namespace NorleVel.Tests
{
    public class InstanceTests
    {
        private static SyncInstanceSettings Instance(string connectionString, string urlPath)
        {
            return new SyncInstanceSettings { RawConnectionString = connectionString, UrlPath = urlPath };
        }

        [Fact]
        public void ToString_NamesServerDatabaseAndPath()
        {
            // The path "/sync/" loses its trailing slash in the bracketed form.
            Assert.Equal("srv; Database Sync at path [/sync]", Instance("Data Source=srv;Initial Catalog=Sync", "/sync/").ToString());
        }

        [Fact]
        public void ToString_NamesAttachedFileForLocalDb()
        {
            var instance = Instance(@"Data Source=(LocalDB)\MSSQLLocalDB;AttachDbFilename=C:\data\sync.mdf;Initial Catalog=Sync", "");
            // The attached file replaces the server and database, and an empty path shows as "/".
            Assert.Equal(@"C:\data\sync.mdf at path [/]", instance.ToString());
        }

        [Fact]
        public void FormatServiceUrl_GivesPortAndNormalisedPath()
        {
            var web = new WebServiceSettings { HttpPort = 8080, HttpsPort = 8443 };
            // "//a/b/" becomes "/a/b": the leading slashes collapse into one and the trailing one
            // is dropped.
            var instance = Instance("Data Source=srv", "//a/b/");

            Assert.Equal("http://" + Environment.MachineName + ":8080/a/b", instance.FormatServiceUrl(web));
            Assert.Equal("https://" + Environment.MachineName + ":8443/a/b", instance.FormatServiceUrl(web, true));
        }

        [Fact]
        public void FormatServiceUrl_LeavesOutDefaultPortsAndEmptyPath()
        {
            // The ports of a new WebServiceSettings are left out of the URL, and a path of "/"
            // adds nothing to it.
            var web = new WebServiceSettings();
            var instance = Instance("Data Source=srv", "/");

            Assert.Equal("http://" + Environment.MachineName, instance.FormatServiceUrl(web));
            // With the third argument false the scheme is dropped and only the host name remains.
            Assert.Equal(Environment.MachineName, instance.FormatServiceUrl(web, true, false));
        }
    }
}

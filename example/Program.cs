/*
 * Sample console program that sets up logging, loads the named application's sync settings from
 * the registry and prints them. Given a connection string and a URL path as well, it appends one
 * instance and saves the whole set back. Utility.ConfigureLog4net must run before Utility.Inst is
 * read, because Inst throws until a configuration has run.
 */
using System;
using NorleVel;

namespace Example
{
    /// <summary>Uses the library the way the maker's sync service does.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: mono Example.exe APP_NAME [CONNECTION_STRING URL_PATH]");
                return 1;
            }

            // The folder passed in is where the library looks for ConstDef.dll, which supplies the
            // application name and schema printed next.
            Utility.ConfigureLog4net(AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Application {0}, schema {1}, settings key {2}",
                Utility.Inst.ApplicationName, Utility.Inst.MainAppSchema, Utility.Inst.SettingsKeyName);

            string app = args[0];
            var settings = new SyncServiceSettings();
            settings.LoadFromRegistry(app);
            Print(settings);

            // The new instance is appended to those just loaded, so the save writes all of them,
            // not only the new one.
            if (args.Length >= 3)
            {
                settings.Instances.Add(new SyncInstanceSettings { RawConnectionString = args[1], UrlPath = args[2] });
                settings.SaveToRegistry(app);
                Console.WriteLine("Saved.");
                Print(settings);
            }
            return 0;
        }

        private static void Print(SyncServiceSettings settings)
        {
            WebServiceSettings web = settings.WebService;
            Console.WriteLine("HTTP port {0}, HTTPS port {1}, certificate \"{2}\"", web.HttpPort, web.HttpsPort, web.SelectedCertificate);
            // The store lookup is skipped for an empty name. A null result means no certificate
            // with that name and a stored private key was found.
            if (!String.IsNullOrEmpty(web.SelectedCertificate))
            {
                bool found = WebServiceSettings.LoadCertificateByName(web.SelectedCertificate) != null;
                Console.WriteLine("Certificate {0}", found ? "found" : "not found");
            }
            Console.WriteLine("{0} instance(s)", settings.Instances.Count);
            foreach (SyncInstanceSettings instance in settings.Instances)
            {
                Console.WriteLine("  {0}", instance);
                Console.WriteLine("    {0}", instance.FormatServiceUrl(web));
                // Passing true gives the HTTPS form, built with the HTTPS port.
                Console.WriteLine("    {0}", instance.FormatServiceUrl(web, true));
            }
        }
    }
}

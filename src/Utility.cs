/*
 * Builds a process-wide singleton that describes the installation, then configures log4net from
 * it. ConfigureLog4net must run before Inst is read. It constructs the instance, which probes the
 * install folder for the main executable and a constants assembly to derive the application name,
 * schema and versions. It then chooses a log folder, finds or copies the log4net configuration
 * file, configures logging for the calling assembly and logs the detected versions.
 */
using System;
using System.IO;
using log4net;
using System.Diagnostics;
using System.Reflection;
using CmnGeneral;

namespace NorleVel
{
    public class Utility
    {
        private static ILog log;
        private static Utility m_Instance;
        public static Utility Inst
        {
            get
            {
                // Inst stays unset until ConfigureLog4net succeeds, so reading it earlier throws
                // instead of returning null.
                if (m_Instance == null)
                    throw new Exception("Utility instance has not been initialized!");

                return m_Instance;
            }
        }
        public Version SyncEngineVersion { get; private set; }
        public string InstallFolder { get; private set; }
        public string ApplicationName { get; private set; }
        public FileVersionInfo MainAppVersion { get; private set; }
        public int MainAppSchema { get; private set; }
        public string SettingsKeyName { get; private set; }

        public static void ConfigureLog4net(string installFolder = null)
        {
            // Each call replaces the singleton. If the constructor throws, the assignment is
            // skipped and the previous instance, or null, remains.
            m_Instance = new Utility(installFolder);

            string logFolderPath;

            // When this container configuration file exists, logs go to a fixed folder; otherwise
            // they go to an application-named folder under common application data.
            if (File.Exists(@"C:\Program Files\Amazon\ElasticBeanstalk\config\containerconfiguration"))
                logFolderPath = @"c:\inetpub\logs";
            else
                logFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), m_Instance.ApplicationName, "LogFiles");

            log4net.GlobalContext.Properties["LogFolderPath"] = logFolderPath;

            var asm = Assembly.GetCallingAssembly();
            // The config file sits beside the calling assembly with its extension swapped, e.g.
            // Tool.exe gives Tool.log4net.config.
            string configurationFilePath = Path.ChangeExtension(asm.GetOriginalAssemblyPath(), ".log4net.config");

            // For sync tools installed in a read-only install folder, we need to reroute
            // the log4net configuration file to a writable folder in ProgramData instead.

            if (installFolder != null)
            { 
                // The rerouted copy keeps the same file name but lives in the log folder.
                string rerouteConfigFile = Path.Combine(logFolderPath, Path.GetFileName(configurationFilePath));

                // The copy is made only once, so an existing rerouted file, including any edits
                // made to it, is kept.
                if (!File.Exists(rerouteConfigFile))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(rerouteConfigFile));
                        File.Copy(configurationFilePath, rerouteConfigFile);

                        // Unset read-only attribute on the copied file.
                        FileAttributes attr = File.GetAttributes(rerouteConfigFile);
                        // Clearing the bit lets the copied configuration be edited later, since
                        // the copy can carry the source's read-only attribute.
                        attr &= ~FileAttributes.ReadOnly;
                        File.SetAttributes(rerouteConfigFile, attr);
                    }
                    catch (Exception ex)
                    {
                        // A failed copy is only traced; configuration then falls back to the file
                        // beside the calling assembly.
                        Trace.WriteLine($"Error copying log4net configuration: {ex}");
                    }
                }

                // The rerouted file is used only if it actually exists, which covers a copy that
                // failed.
                if (File.Exists(rerouteConfigFile))
                    configurationFilePath = rerouteConfigFile;
            }

            Trace.WriteLine("Configuring log4net from \"" + configurationFilePath + "\"");
            // Configuration targets the calling assembly's repository, matching the assembly whose
            // path named the file.
            log4net.Config.XmlConfigurator.Configure(LogManager.GetRepository(asm), new FileInfo(configurationFilePath));

            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // When no main executable was found, "[none]" is logged in place of its version.
            log.InfoFormat("log4net initialized for main app version {0}, sync engine version {1}.", m_Instance.MainAppVersion?.ProductVersion ?? "[none]", m_Instance.SyncEngineVersion);
        }

        private Utility(string installFolder)
        {
            try
            {
                SyncEngineVersion = typeof(Utility).Assembly.GetName().Version;

                // The version of main app depends on where this assembly is loaded from. When called
                // from the sync service, the install folder is passed in.

                if (string.IsNullOrEmpty(installFolder))
                    InstallFolder = Path.GetDirectoryName(typeof(Utility).Assembly.GetOriginalAssemblyPath());
                else
                    InstallFolder = installFolder;

                // The main version comes only from this executable's file version info; it is null
                // when the file is absent.
                string powerDbAppPath = Path.Combine(InstallFolder, "powerdb.exe");

                if (File.Exists(powerDbAppPath))
                    MainAppVersion = FileVersionInfo.GetVersionInfo(powerDbAppPath);
                else
                    MainAppVersion = null;

                string constDefPath = Path.Combine(InstallFolder, "ConstDef.dll");

                if (File.Exists(constDefPath))
                {
                    // The name and schema are read through reflection as raw constant values. Any
                    // failure in these lookups is wrapped by the handler below.
                    Assembly constDefAsm = Assembly.LoadFrom(constDefPath);
                    Type strConstDef = constDefAsm.GetType("ConstDef.Str");
                    Type numConstDef = constDefAsm.GetType("ConstDef.Num");

                    FieldInfo appNameFld = strConstDef.GetField("APPNAME_STR");
                    ApplicationName = (string)appNameFld.GetRawConstantValue();
                    FieldInfo schemaFld = numConstDef.GetField("PRILELIX_MAX_SYNCH_SCHEMA");
                    MainAppSchema = (int)schemaFld.GetRawConstantValue();
                }
                else if (MainAppVersion != null)
                {
                    // Without the constants assembly, only these version prefixes get fixed
                    // defaults; any other version fails.
                    if (MainAppVersion.ProductVersion.StartsWith("11.0.10.") || MainAppVersion.ProductVersion.StartsWith("11.1."))
                    {
                        // PowerDB v11.0.10.0 did not yet have the ConstDef.dll file.

                        ApplicationName = "PowerDB.v11";
                        MainAppSchema = 177;
                    }
                    else
                    {
                        throw new Exception("ConstDef.dll is missing!");
                    }
                }
                else
                {
                    // With neither file present, host-only defaults apply and the schema is 0.
                    ApplicationName = "PowerDB.SyncHost";
                    MainAppSchema = 0;
                }

                // The settings registry path is composed from ApplicationName, so it differs for
                // each detected application.
                SettingsKeyName = @"HKEY_CURRENT_USER\Software\Priteno Systems, Inc.\" + ApplicationName + @"\Settings";
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // Errors are traced first, then rethrown wrapped, so construction never yields a
                // partially set instance.
                throw new Exception("Error during initialization!", ex);
            }
        }
    }
}

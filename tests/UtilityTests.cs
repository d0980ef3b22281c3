/*
 * Checks how Utility.ConfigureLog4net sets up the shared Utility.Inst. It reads the application
 * name and schema from a ConstDef.dll in the install folder. From the name it derives the settings
 * key and the log folder, and it copies the log4net configuration there only once. Without
 * ConstDef it falls back to a host name, or, when the main application's executable is present, to
 * a name and schema taken from that executable's version. Assemblies are compiled at run time into
 * temporary folders, which the tests delete afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using CmnGeneral;
using log4net;
using log4net.Appender;
using Microsoft.CSharp;
using Xunit;

namespace NorleVel.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// The folder the test assembly was loaded from, ignoring any shadow copy, where the
        /// log4net configuration file is shipped.
        /// </summary>
        private static readonly string TestFolder = Path.GetDirectoryName(typeof(UtilityTests).Assembly.GetOriginalAssemblyPath());
        private const string ConfigName = "NorleVel.Tests.log4net.config";

        private static string NewFolder()
        {
            // A unique empty folder on each call, used as the install folder passed to
            // ConfigureLog4net.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string AppDataFolder(string app)
        {
            // Per-application folder under the common application data folder; the log folder sits
            // inside it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), app);
        }

        private static void Compile(string path, string source)
        {
            // The file extension decides whether an executable or a library is built.
            var options = new CompilerParameters { OutputAssembly = path, GenerateExecutable = path.EndsWith(".exe") };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            // On failure, the compiler output becomes the assertion message.
            Assert.False(results.Errors.HasErrors, String.Join("\n", results.Output.Cast<string>()));
        }

        private static MemoryAppender ConfiguredAppender()
        {
            // Single fails the test unless exactly one memory appender is configured in the test
            // assembly's repository.
            return LogManager.GetRepository(typeof(UtilityTests).Assembly).GetAppenders().OfType<MemoryAppender>().Single();
        }

        [Fact]
        public void ConfigureLog4net_ReadsConstDefAndCopiesConfigurationOnce()
        {
            const string app = "NorleVel.Tests.ConstDef";
            string install = NewFolder();
            string logFolder = Path.Combine(AppDataFolder(app), "LogFiles");
            // The ConstDef.dll holds only the two constants the library reads: the application
            // name and the schema number.
            Compile(Path.Combine(install, "ConstDef.dll"), "namespace ConstDef { public static class Str { public const string APPNAME_STR = \""
                + app + "\"; } public static class Num { public const int PRILELIX_MAX_SYNCH_SCHEMA = 123; } }");
            try
            {
                Utility.ConfigureLog4net(install);

                Assert.Equal(app, Utility.Inst.ApplicationName);
                Assert.Equal(123, Utility.Inst.MainAppSchema);
                // The settings key ends with the application name followed by Settings.
                Assert.EndsWith(@"\" + app + @"\Settings", Utility.Inst.SettingsKeyName);
                // The log4net configuration can refer to LogFolderPath, which is set to the
                // LogFiles folder under the application's data folder.
                Assert.Equal(logFolder, GlobalContext.Properties["LogFolderPath"]);
                string copy = Path.Combine(logFolder, ConfigName);
                // The copy matches the configuration shipped beside the test assembly.
                Assert.Equal(File.ReadAllText(Path.Combine(TestFolder, ConfigName)), File.ReadAllText(copy));
                Assert.Contains(ConfiguredAppender().GetEvents(), e => e.RenderedMessage.StartsWith("log4net initialized"));

                // An edited copy is kept and configures log4net from then on.
                File.WriteAllText(copy, File.ReadAllText(copy).Replace("\"Memory\"", "\"Edited\""));
                Utility.ConfigureLog4net(install);
                // The second call keeps the edited copy instead of overwriting it, so the renamed
                // appender is the one now configured.
                Assert.Equal("Edited", ConfiguredAppender().Name);
            }
            finally
            {
                Directory.Delete(install, true);
                Directory.Delete(AppDataFolder(app), true);
            }
        }

        [Fact]
        public void ConfigureLog4net_TellsMainApplicationWithoutConstDef()
        {
            // Nothing installed beside the library: the fallback host name and schema 0.
            Utility.ConfigureLog4net();
            string hostName = Utility.Inst.ApplicationName;
            // The fallback name ends in .SyncHost. The part before the first dot is the product
            // name used below.
            Assert.EndsWith(".SyncHost", hostName);
            Assert.Equal(0, Utility.Inst.MainAppSchema);
            // With no folder given, the install folder is the test assembly's folder.
            Assert.Equal(TestFolder, Utility.Inst.InstallFolder);

            // The main application's executable bears the product name that starts the host name.
            string product = hostName.Substring(0, hostName.IndexOf('.'));
            string install = NewFolder();
            string mainApp = Path.Combine(install, product.ToLowerInvariant() + ".exe");
            const string program = "class Program { static void Main() {} }";
            // The version 11 data folder may already exist on this machine, so it is deleted
            // afterwards only if this test created it.
            string logRoot = AppDataFolder(product + ".v11");
            bool logRootExisted = Directory.Exists(logRoot);
            try
            {
                Compile(mainApp, "[assembly: System.Reflection.AssemblyInformationalVersion(\"11.0.9.0\")] " + program);
                // With major version 11 and minor version 0, configuration fails, and its inner
                // exception reports the missing ConstDef.dll.
                Exception error = Assert.Throws<Exception>(() => Utility.ConfigureLog4net(install));
                Assert.Equal("ConstDef.dll is missing!", error.InnerException.Message);

                Compile(mainApp, "[assembly: System.Reflection.AssemblyInformationalVersion(\"11.1.4.0\")] " + program);
                // Minor version 1 is accepted and gives the name product.v11, schema 177 and the
                // full product version.
                Utility.ConfigureLog4net(install);
                Assert.Equal(product + ".v11", Utility.Inst.ApplicationName);
                Assert.Equal(177, Utility.Inst.MainAppSchema);
                Assert.Equal("11.1.4.0", Utility.Inst.MainAppVersion.ProductVersion);
            }
            finally
            {
                Directory.Delete(install, true);
                if (!logRootExisted && Directory.Exists(logRoot)) Directory.Delete(logRoot, true);
            }
        }

        [Fact]
        public void Inst_ThrowsBeforeAnyConfiguration()
        {
            // A fresh application domain has its own static state, so Utility.Inst there has never
            // been configured. Its base is the test folder so that the assemblies load.
            AppDomain domain = AppDomain.CreateDomain("Unconfigured", null, new AppDomainSetup { ApplicationBase = TestFolder });
            try
            {
                // The exception thrown inside the other domain comes back through DoCallBack.
                Exception error = Assert.ThrowsAny<Exception>(() => domain.DoCallBack(ReadInst));
                Assert.Equal("Utility instance has not been initialized!", error.Message);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the unconfigured domain. It is static, so the delegate carries no target
        /// object across domains.
        /// </summary>
        private static void ReadInst()
        {
            Assert.NotNull(Utility.Inst);
        }
    }
}

// Stand-in for the maker's CmnGeneral library, which is not available here: only the members
// that NorleVel calls.
using System;
using System.Reflection;
using Microsoft.Win32;

namespace CmnGeneral
{
    /// <summary>Registry access through the 32-bit view, by full key name.</summary>
    public static class Registry32
    {
        /// <summary>Null when the key does not exist, the default when the value does not.</summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            using (RegistryKey key = OpenKey(keyName, false))
            {
                return key?.GetValue(valueName, defaultValue);
            }
        }

        /// <summary>Creates the key when missing; an int is stored as a DWORD, a string as a string.</summary>
        public static void SetValue(string keyName, string valueName, object value)
        {
            using (RegistryKey key = OpenKey(keyName, true))
            {
                key.SetValue(valueName, value);
            }
        }

        private static RegistryKey OpenKey(string keyName, bool create)
        {
            int slash = keyName.IndexOf('\\');
            string hiveName = slash < 0 ? keyName : keyName.Substring(0, slash);
            string subKey = slash < 0 ? "" : keyName.Substring(slash + 1);
            RegistryHive hive;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                default: throw new ArgumentException("Unknown registry hive: " + hiveName, nameof(keyName));
            }
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
            {
                return create ? baseKey.CreateSubKey(subKey) : baseKey.OpenSubKey(subKey);
            }
        }
    }

    public static class AssemblyExtensions
    {
        /// <summary>The file the assembly was loaded from, before any shadow copy: its CodeBase as a local path.</summary>
        public static string GetOriginalAssemblyPath(this Assembly assembly)
        {
            return new Uri(assembly.CodeBase).LocalPath;
        }
    }
}

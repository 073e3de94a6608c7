using System;
using Microsoft.Win32;

namespace Flow.Core
{
    /// <summary>
    /// Reads and writes single values under a key of the given hive. Failures are logged and
    /// reported as false; a failed read leaves the caller's value as it was.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// True when the shared key under HKLM can be opened.
        /// </summary>
        public static bool IsAvailable()
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var key = root.OpenSubKey(GlobalDefinitions.AppSyncKey))
                    return key != null;
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.IsAvailable", Severity.Error, ex);
                return false;
            }
        }

        public static bool ReadInt32(RegistryHive hive, string key, string name, ref int value)
        {
            if (!(Read(hive, key, name) is int read))
                return false;
            value = read;
            return true;
        }

        public static bool ReadString(RegistryHive hive, string key, string name, ref string value)
        {
            if (!(Read(hive, key, name) is string read))
                return false;
            value = read;
            return true;
        }

        public static bool WriteInt32(RegistryHive hive, string key, string name, int value)
        {
            return Write(hive, key, name, value, RegistryValueKind.DWord);
        }

        public static bool WriteString(RegistryHive hive, string key, string name, string value)
        {
            return Write(hive, key, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// The stored value, or null when the key or the value is missing.
        /// </summary>
        internal static object Read(RegistryHive hive, string key, string name)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var subKey = root.OpenSubKey(key))
                    return subKey?.GetValue(name);
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.Read", Severity.Error, name + ": ", ex);
                return null;
            }
        }

        static bool Write(RegistryHive hive, string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var subKey = root.CreateSubKey(key))
                    subKey.SetValue(name, value, kind);
                return true;
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.Write", Severity.Error, name + ": ", ex);
                return false;
            }
        }
    }
}

// Stand-in for the service's registry helpers (Evritra.VantageService.Utilities: RegistryUtil,
// DeviceInformation.Device, ServiceUtil), built on Microsoft.Win32.RegistryKey; Mono keeps its
// registry in files (MONO_REGISTRY_PATH), and has no service controller.
using System;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities
{
    public class RegistryUtil
    {
        public enum RegistryValueType
        {
            String,
        }

        public string QueryValue(string keyPath, string valueName, bool is64Bit)
        {
            using (var key = OpenKey(keyPath, is64Bit, false))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        public void WriteValue(string keyPath, string valueName, string value, bool is64Bit, RegistryValueType valueType)
        {
            using (var key = OpenKey(keyPath, is64Bit, true))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        public void DeleteValue(string keyPath, string valueName, bool is64Bit)
        {
            using (var key = OpenKey(keyPath, is64Bit, false, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        internal static RegistryKey OpenKey(string keyPath, bool is64Bit, bool create, bool writable = false)
        {
            var separator = keyPath.IndexOf('\\');
            RegistryHive hive;
            switch (keyPath.Substring(0, separator).ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    hive = RegistryHive.LocalMachine;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    hive = RegistryHive.CurrentUser;
                    break;
                default:
                    throw new ArgumentException("Unknown registry hive: " + keyPath);
            }

            using (var baseKey = RegistryKey.OpenBaseKey(hive, is64Bit ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                var subKey = keyPath.Substring(separator + 1);
                return create ? baseKey.CreateSubKey(subKey) : baseKey.OpenSubKey(subKey, writable);
            }
        }
    }

    public static class ServiceUtil
    {
        public static bool IsServiceInstalled(string serviceName)
        {
            using (var key = RegistryUtil.OpenKey(@"HKLM\SYSTEM\CurrentControlSet\Services\" + serviceName, true, false))
            {
                return key != null;
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public static class Device
    {
        public static RegistryUtil Registry { get; } = new RegistryUtil();
    }
}

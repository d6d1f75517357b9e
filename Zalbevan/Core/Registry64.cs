namespace Zalbevan
{
    using System;
    using Microsoft.Win32;

    public enum Registry64Hive
    {
        CurrentUser,
        LocalMachine,
        HKEY_LOCAL_MACHINE = LocalMachine
    }

    /// <summary>
    /// A key of the 64-bit view of the Windows registry. Only Windows has one (callers check Helpers.IsWindows()
    /// first); elsewhere the key is empty: no value exists and deleting does nothing.
    /// </summary>
    public sealed class Registry64 : IDisposable
    {
        private readonly RegistryKey _key;

        public Registry64(Registry64Hive hive, String subKeyPath, Boolean writable)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            using (var baseKey = RegistryKey.OpenBaseKey(hive == Registry64Hive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                this._key = baseKey.OpenSubKey(subKeyPath, writable);
            }
        }

        public Boolean ValueExists(String name) => OperatingSystem.IsWindows() && this._key?.GetValue(name) != null;

        public void DeleteValue(String name)
        {
            if (OperatingSystem.IsWindows())
            {
                this._key?.DeleteValue(name, false);
            }
        }

        public void Dispose()
        {
            if (OperatingSystem.IsWindows())
            {
                this._key?.Dispose();
            }
        }
    }
}

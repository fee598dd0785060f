// Stand-in for the ASCOM Platform's Profile, written for this project so that it builds and runs
// where the ASCOM Platform is not installed. Values live in the current user's registry (kept in
// files under Mono), so they last between processes.
using System;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    /// <summary>
    /// Keeps each driver's registration and settings under
    /// HKEY_CURRENT_USER\Software\ASCOM\&lt;DeviceType&gt; Drivers\&lt;driverId&gt;.
    /// </summary>
    public sealed class Profile : IDisposable
    {
        public string DeviceType { get; set; }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(driverId, subKey)))
            {
                return key?.GetValue(name) as string ?? defaultValue;
            }
        }

        public void WriteValue(string driverId, string name, string value, string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(driverId, subKey)))
            {
                key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// A driver is registered once its description is written; saved settings alone do not
        /// register it.
        /// </summary>
        public bool IsRegistered(string driverId)
        {
            return GetValue(driverId, string.Empty, string.Empty, null) != null;
        }

        public void Register(string driverId, string description)
        {
            WriteValue(driverId, string.Empty, description, string.Empty);
        }

        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath(driverId, string.Empty), false);
        }

        public void Dispose()
        {
        }

        private string KeyPath(string driverId, string subKey)
        {
            string path = @"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId;
            return string.IsNullOrEmpty(subKey) ? path : path + @"\" + subKey;
        }
    }
}

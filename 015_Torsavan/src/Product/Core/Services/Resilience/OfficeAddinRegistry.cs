using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Serilog;

namespace Torsavan.Product.Core.Services.Resilience
{
    /// <summary>
    /// Reads Torsavan add-in registration using the supported Office per-user registry convention.
    /// </summary>
    public sealed class OfficeAddinRegistry : IAddinRegistry
    {
        /// <summary>
        /// Reads one per-user add-in registration's LoadBehavior value, or <c>null</c> when it cannot be read.
        /// </summary>
        public int? GetLoadBehavior(string officeApp, string progid)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(officeApp, progid)))
                {
                    // A value stored as anything other than a DWORD, such as a string, reads as
                    // null, the same as a missing value.
                    return key?.GetValue("LoadBehavior") as int?;
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[OfficeAddinRegistry] Could not read LoadBehavior for {OfficeApp}\\{ProgId}", officeApp, progid);
                return null;
            }
        }

        /// <summary>
        /// Overwrites a per-user add-in registration's LoadBehavior value. Returns false when the key does not
        /// exist, leaving the registration untouched.
        /// </summary>
        public bool TryUpdateLoadBehavior(string officeApp, string progid, int value)
        {
            // Unlike the readers, this method lets registry exceptions propagate; HealOne catches
            // them per add-in.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(officeApp, progid), writable: true))
            {
                if (key == null)
                {
                    return false;
                }

                key.SetValue("LoadBehavior", value, RegistryValueKind.DWord);
                return true;
            }
        }

        /// <summary>
        /// Returns whether this exact Office/ProgId registration exists. Null means the registry could not be
        /// inspected, which callers must treat as unknown rather than as current or absent evidence.
        /// </summary>
        public bool? IsRegistered(string officeApp, string progid)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(officeApp, progid)))
                {
                    return key != null;
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[OfficeAddinRegistry] Could not read the registration of {OfficeApp}\\{ProgId}", officeApp, progid);
                return null;
            }
        }

        /// <summary>
        /// Lists the ProgIds registered under an Office application's Addins key. Empty when the key is absent
        /// or cannot be read.
        /// </summary>
        public IReadOnlyList<string> GetRegisteredProgIds(string officeApp)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + officeApp + @"\Addins"))
                {
                    return key?.GetSubKeyNames() ?? Array.Empty<string>();
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[OfficeAddinRegistry] Could not enumerate {OfficeApp} add-in registrations", officeApp);
                return Array.Empty<string>();
            }
        }

        public string GetComServerPath(string progid)
        {
            try
            {
                string clsid;
                using (RegistryKey progidKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progid + @"\CLSID"))
                {
                    // The default value of the ProgId's CLSID key holds the class id used to find
                    // InprocServer32.
                    clsid = progidKey?.GetValue("") as string;
                }

                if (clsid == null || string.IsNullOrWhiteSpace(clsid))
                {
                    return null;
                }

                // Only the per-user class registration is consulted; a machine-wide registration
                // is not seen here.
                using (RegistryKey serverKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
                {
                    if (serverKey == null)
                    {
                        return null;
                    }

                    string server = serverKey.GetValue("") as string;
                    // A .NET COM server registers mscoree.dll as its in-process server; the real
                    // assembly path is then in CodeBase.
                    if (server == null || server.EndsWith("mscoree.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // CodeBase may be null, in which case the whole resolution yields null.
                        return serverKey.GetValue("CodeBase") as string;
                    }

                    return server;
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[OfficeAddinRegistry] Could not resolve the COM server for {ProgId}", progid);
                return null;
            }
        }

        private static string KeyPath(string officeApp, string progid)
        {
            return @"Software\Microsoft\Office\" + officeApp + @"\Addins\" + progid;
        }
    }
}

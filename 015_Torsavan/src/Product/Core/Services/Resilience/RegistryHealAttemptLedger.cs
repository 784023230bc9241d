using System;
using Microsoft.Win32;
using Serilog;

namespace Torsavan.Product.Core.Services.Resilience
{
    /// <summary>
    /// One heal-attempt ledger entry: the add-in's consecutive-failed-repair count and the COM server path
    /// that count was recorded against.
    /// </summary>
    public sealed class HealAttempt
    {
        /// <summary>
        /// Creates a heal-attempt record.
        /// </summary>
        /// <param name="consecutiveFailures">The consecutive-repair count recorded for this add-in.</param>
        /// <param name="serverPath">The COM server path the count was recorded against, or <c>null</c> when none.</param>
        public HealAttempt(int consecutiveFailures, string serverPath)
        {
            ConsecutiveFailures = consecutiveFailures;
            ServerPath = serverPath;
        }

        /// <summary>The consecutive-repair count recorded for this add-in.</summary>
        public int ConsecutiveFailures { get; }

        /// <summary>The COM server path the count was recorded against, or <c>null</c> when none.</summary>
        public string ServerPath { get; }

        /// <summary>
        /// The shared empty value for "no ledger entry": a zero failure count with no recorded server path.
        /// </summary>
        public static HealAttempt None { get; } = new HealAttempt(0, null);
    }

    /// <summary>
    /// Persists heal-attempt ledger entries in the per-user registry keyed by Office application and ProgId.
    /// </summary>
    public sealed class RegistryHealAttemptLedger : IHealAttemptLedger
    {
        private const string RootPath = @"Software\Torsavan\AddinHealer";
        private const string FailuresValue = "ConsecutiveFailures";
        private const string ServerPathValue = "ServerPath";

        /// <summary>
        /// Reads the ledger entry for one add-in, returning an empty record when it is absent or unreadable.
        /// </summary>
        public HealAttempt Read(string officeApp, string progId)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(officeApp, progId)))
                {
                    if (key == null)
                    {
                        return HealAttempt.None;
                    }

                    // A count stored in a non-DWORD form reads as zero rather than failing the
                    // whole read.
                    return new HealAttempt(
                        key.GetValue(FailuresValue) as int? ?? 0,
                        key.GetValue(ServerPathValue) as string);
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[HealLedger] Could not read {OfficeApp}\\{ProgId}", officeApp, progId);
                return HealAttempt.None;
            }
        }

        /// <summary>
        /// Records a new ledger entry for one add-in, replacing any prior count and server path.
        /// </summary>
        public void Write(string officeApp, string progId, HealAttempt attempt)
        {
            try
            {
                // CreateSubKey opens the key when it already exists, so a write always replaces
                // the previous entry's values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(officeApp, progId)))
                {
                    if (key == null)
                    {
                        return;
                    }

                    key.SetValue(FailuresValue, attempt.ConsecutiveFailures, RegistryValueKind.DWord);
                    if (attempt.ServerPath == null)
                    {
                        // Deleting the value keeps a later Read from returning a stale path
                        // alongside the new count.
                        key.DeleteValue(ServerPathValue, throwOnMissingValue: false);
                    }
                    else
                    {
                        key.SetValue(ServerPathValue, attempt.ServerPath, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[HealLedger] Could not record attempt for {OfficeApp}\\{ProgId}", officeApp, progId);
            }
        }

        /// <summary>
        /// Removes an add-in's ledger entry, leaving subsequent reads reporting an empty attempt. A missing
        /// entry is left untouched.
        /// </summary>
        public void Clear(string officeApp, string progId)
        {
            try
            {
                // Opening the per-app parent, rather than the entry itself, is needed because
                // DeleteSubKeyTree removes a child key; a missing parent leaves root null and
                // nothing happens.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(RootPath + "\\" + officeApp, writable: true))
                {
                    root?.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[HealLedger] Could not clear {OfficeApp}\\{ProgId}", officeApp, progId);
            }
        }

        private static string KeyPath(string officeApp, string progId)
        {
            return RootPath + "\\" + officeApp + "\\" + progId;
        }
    }
}

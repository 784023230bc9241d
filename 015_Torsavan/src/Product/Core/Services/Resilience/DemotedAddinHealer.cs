using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Serilog;

namespace Torsavan.Product.Core.Services.Resilience
{
    /// <summary>
    /// Seam over the per-user Office add-in registry this product uses, so <see cref="DemotedAddinHealer"/> can
    /// be tested without touching the real registry. The default implementation is
    /// <c>OfficeAddinRegistry</c>, which reads and writes under
    /// <c>HKCU\Software\Microsoft\Office\&lt;app&gt;\Addins</c>.
    /// </summary>
    public interface IAddinRegistry
    {
        /// <summary>
        /// Reads one per-user add-in registration's LoadBehavior value, or <c>null</c> when it cannot be read.
        /// </summary>
        int? GetLoadBehavior(string officeApp, string progid);

        /// <summary>
        /// Overwrites a per-user add-in registration's LoadBehavior value. Returns false when the key does not
        /// exist, leaving the registration untouched.
        /// </summary>
        bool TryUpdateLoadBehavior(string officeApp, string progid, int value);

        /// <summary>
        /// Lists the ProgIds registered under an Office application's Addins key. Empty when the key is absent
        /// or cannot be read.
        /// </summary>
        IReadOnlyList<string> GetRegisteredProgIds(string officeApp);

        /// <summary>
        /// Returns the full path of the COM server registered for a ProgId, or null when it cannot be resolved.
        /// </summary>
        string GetComServerPath(string progid);
    }

    /// <summary>
    /// Re-elevates this product's own Office add-in registrations that Office has auto-disabled, and retires
    /// repairs that keep failing, so a broken registration becomes visible instead of being silently re-fixed.
    /// </summary>
    public sealed class DemotedAddinHealer
    {
        /// <summary>
        /// The LoadBehavior value that loads an add-in at every Office startup.
        /// </summary>
        public const int LoadAtStartup = 3;

        /// <summary>
        /// Office's demotion value: the add-in is no longer loaded at startup. This healer only acts on it for
        /// registrations whose COM server lives under the install root.
        /// </summary>
        public const int OfficeDemoted = 2;

        /// <summary>
        /// Consecutive failed repairs this healer is willing to make before it stops, so a registration that
        /// cannot be restored does not become one hidden write per boot.
        /// </summary>
        public const int MaxConsecutiveRepairs = 3;

        private readonly IAddinRegistry _registry;
        private readonly IHealAttemptLedger _ledger;
        private readonly string _installRootPrefix;

        /// <summary>
        /// Creates a healer scoped to a single Torsavan install root.
        /// </summary>
        /// <param name="registry">The per-user registry access used to read and write add-in registrations.</param>
        /// <param name="ledger">The persistent ledger of repair attempts kept across boots.</param>
        /// <param name="torsavanInstallRoot">The directory a registered COM server must live under to be treated as a Torsavan add-in.</param>
        public DemotedAddinHealer(IAddinRegistry registry, IHealAttemptLedger ledger, string torsavanInstallRoot)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            if (ledger == null)
            {
                throw new ArgumentNullException(nameof(ledger));
            }
            if (string.IsNullOrWhiteSpace(torsavanInstallRoot))
            {
                throw new ArgumentException("A Torsavan install root is required", nameof(torsavanInstallRoot));
            }

            _registry = registry;
            _ledger = ledger;
            // Appending exactly one separator stops a sibling directory that shares the root's
            // name as a prefix from matching, e.g. root C:\A accepts C:\A\x.dll but not
            // C:\AB\x.dll.
            _installRootPrefix = Path.GetFullPath(torsavanInstallRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Runs one healing sweep for the current user, failing soft: any failure is logged and skipped rather
        /// than propagated to the caller.
        /// </summary>
        /// <param name="officeApp">The Office application scope to heal, e.g. "PowerPoint".</param>
        /// <param name="torsavanInstallRoot">The directory a registered COM server must live under to be treated as a Torsavan add-in.</param>
        public static void RepairForCurrentUser(string officeApp, string torsavanInstallRoot)
        {
            try
            {
                IReadOnlyList<string> healed = new DemotedAddinHealer(
                    new OfficeAddinRegistry(),
                    new RegistryHealAttemptLedger(),
                    torsavanInstallRoot).HealTorsavanAddins(officeApp);
                // Only a sweep that changed something is logged at Information; a quiet sweep
                // writes nothing.
                if (healed.Count > 0)
                {
                    Log.Information("[DemotedAddinHealer] Restored LoadBehavior for {Count} demoted Torsavan add-in(s): {ProgIds}", healed.Count, string.Join(", ", healed));
                }
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "[DemotedAddinHealer] LoadBehavior repair could not run (non-fatal)");
            }
        }

        /// <summary>
        /// Re-elevates every Torsavan add-in in this Office app that is currently demoted, recording each attempt
        /// in the ledger. Skips entries whose COM server this healer has already repaired
        /// <see cref="MaxConsecutiveRepairs"/> times without the registration holding across a restart.
        /// </summary>
        public IReadOnlyList<string> HealTorsavanAddins(string officeApp)
        {
            List<string> healed = new List<string>();
            try
            {
                IReadOnlyList<string> progIds = _registry.GetRegisteredProgIds(officeApp);
                // Each ProgId is handled in its own try inside HealOne, so one bad registration
                // does not stop the rest of the sweep.
                for (int i = 0; i < progIds.Count; i++)
                {
                    HealOne(officeApp, progIds[i], healed);
                }
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "[DemotedAddinHealer] Could not sweep {OfficeApp} add-in registrations (non-fatal)", officeApp);
            }
            return healed;
        }

        /// <summary>
        /// Returns whether this exact registration has been demoted through every allowed repair and should now
        /// be surfaced to the user instead of auto-healed again. State belongs to the registration path rather
        /// than to whichever assembly version is running.
        /// </summary>
        public bool HasExhaustedRepairs(string officeApp, string progId)
        {
            try
            {
                // Any value other than demoted, including an unreadable one (null), counts as not
                // exhausted.
                if (_registry.GetLoadBehavior(officeApp, progId) != OfficeDemoted)
                {
                    return false;
                }

                string serverPath;
                if (!TryResolveTorsavanServer(progId, out serverPath))
                {
                    return false;
                }

                // Uses the same path-matched count as HealOne, so both agree on when repairs are
                // exhausted.
                return CarriedFailures(officeApp, progId, serverPath) >= MaxConsecutiveRepairs;
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[DemotedAddinHealer] Could not read the repair state of {OfficeApp}\\{ProgId}", officeApp, progId);
                return false;
            }
        }

        private int CarriedFailures(string officeApp, string progId, string serverPath)
        {
            HealAttempt prior = _ledger.Read(officeApp, progId);
            // A count recorded against a different server path starts over at zero, so moving the
            // install gives the new registration fresh attempts.
            int failures = string.Equals(prior.ServerPath, serverPath, StringComparison.OrdinalIgnoreCase)
                ? prior.ConsecutiveFailures
                : 0;
            // Clamped to 0..MaxConsecutiveRepairs, so a negative or oversized stored value still
            // compares sanely; e.g. a stored 7 reads as 3.
            return Math.Min(Math.Max(failures, 0), MaxConsecutiveRepairs);
        }

        private void HealOne(string officeApp, string progId, List<string> healed)
        {
            try
            {
                string serverPath;
                if (!TryResolveTorsavanServer(progId, out serverPath))
                {
                    // Another vendor's add-in or an unreadable entry is never rewritten. Only this install's
                    // own registrations are eligible.
                    return;
                }

                int? current = _registry.GetLoadBehavior(officeApp, progId);
                // LoadAtStartup surviving to this sweep means the last repair held, so the failure
                // streak is reset.
                if (current == LoadAtStartup)
                {
                    _ledger.Clear(officeApp, progId);
                    return;
                }
                // Values other than 2 and 3, and an unreadable value, are left as Office or the
                // user set them.
                if (current != OfficeDemoted)
                {
                    return;
                }

                // The repair counter lives with the registration path rather than the assembly, so an update
                // cannot reset a repair that Office keeps undoing.
                int failures = CarriedFailures(officeApp, progId, serverPath);
                // At three, e.g. after attempts 1, 2 and 3 each got undone, this sweep leaves the
                // demotion and only logs.
                if (failures >= MaxConsecutiveRepairs)
                {
                    Log.Error("[DemotedAddinHealer] {OfficeApp}\\{ProgId} stayed demoted through {Failures} repaired sessions; leaving Office's demotion in place. It cannot load on this machine and needs investigation — repairing again would only keep hiding it. Server: {ServerPath}", officeApp, progId, failures, serverPath);
                    return;
                }

                // The registration is rewritten before the ledger, so a failed ledger write can
                // only under-count, never count a repair that did not happen.
                if (!_registry.TryUpdateLoadBehavior(officeApp, progId, LoadAtStartup))
                {
                    Log.Debug("[DemotedAddinHealer] {OfficeApp}\\{ProgId} was unregistered before the repair landed", officeApp, progId);
                    // A vanished registration has no streak worth keeping.
                    _ledger.Clear(officeApp, progId);
                    return;
                }

                // The count goes up on every repair; it only returns to zero when a later sweep
                // finds LoadAtStartup still in place.
                _ledger.Write(officeApp, progId, new HealAttempt(failures + 1, serverPath));

                healed.Add(progId);
                Log.Warning("[DemotedAddinHealer] {OfficeApp}\\{ProgId} was demoted to {Demoted} (Office stopped loading it at startup); restored to {Restored}; it returns on the next start (attempt {Attempt} of {Max})", officeApp, progId, OfficeDemoted, LoadAtStartup, failures + 1, MaxConsecutiveRepairs);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "[DemotedAddinHealer] {OfficeApp}\\{ProgId} could not be restored (non-fatal)", officeApp, progId);
            }
        }

        private bool TryResolveTorsavanServer(string progId, out string serverPath)
        {
            serverPath = null;
            string registered = _registry.GetComServerPath(progId);
            if (registered == null)
            {
                return false;
            }

            try
            {
                // GetFullPath normalises relative segments such as "..", so the prefix test below
                // compares resolved paths.
                string full = Path.GetFullPath(registered);
                // Case-insensitive, matching Windows path comparison.
                if (!full.StartsWith(_installRootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                serverPath = full;
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException || exception is SecurityException)
            {
                Log.Debug(exception, "[DemotedAddinHealer] {ProgId} has an unresolvable COM server path", progId);
                return false;
            }
        }
    }
}

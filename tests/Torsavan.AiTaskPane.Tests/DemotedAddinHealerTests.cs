/*
 * Exercises DemotedAddinHealer.RepairForCurrentUser against a made-up PowerPoint add-in registered
 * under HKEY_CURRENT_USER. The test first writes the add-in's ProgId and CLSID class keys. It then
 * repeatedly sets LoadBehavior to OfficeDemoted, runs the repair, and reads back both LoadBehavior
 * and the per-add-in count kept by RegistryHealAttemptLedger. Three repairs in a row succeed, a
 * fourth is refused, and a run that finds the add-in loading resets the count.
 */
using System.IO;
using Microsoft.Win32;
using Torsavan.Product.Core.Services.Resilience;
using Xunit;

namespace Torsavan.AiTaskPane.Tests
{
    // The run points HOME at a scratch folder, so this is Mono's registry for a throwaway user.
    public class DemotedAddinHealerTests
    {
        /// <summary>
        /// A ProgId of its own keeps this test's keys apart from the real add-in's registration.
        /// </summary>
        private const string ProgId = "Torsavan.HealTest.Connect";
        private const string AddinKey = @"Software\Microsoft\Office\PowerPoint\Addins\" + ProgId;

        [Fact]
        public void A_demoted_add_in_is_restored_at_most_three_times_and_the_attempts_are_kept()
        {
            string root = Path.Combine(Path.GetTempPath(), "torsavan-heal-test");
            const string clsid = "{0D6C2F7E-1B7A-4C55-9E0B-2B8E4E0C9A11}";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId + @"\CLSID")) key.SetValue("", clsid);
            // The CodeBase sits inside root, the same folder later handed to RepairForCurrentUser.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
            {
                key.SetValue("", "mscoree.dll");
                key.SetValue("CodeBase", Path.Combine(root, "HealTest.dll"));
            }
            // The ledger is only read here; its counts are the ones the healer recorded during
            // each repair.
            var ledger = new RegistryHealAttemptLedger();

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Each pass demotes the add-in again before repairing, so pass 1 ends with a count
                // of 1 and pass 3 with 3.
                SetLoadBehavior(DemotedAddinHealer.OfficeDemoted);
                DemotedAddinHealer.RepairForCurrentUser("PowerPoint", root);
                Assert.Equal(DemotedAddinHealer.LoadAtStartup, LoadBehavior());
                Assert.Equal(attempt, ledger.Read("PowerPoint", ProgId).ConsecutiveFailures);
            }

            // A fourth demotion after three consecutive repairs is left in place: LoadBehavior
            // stays OfficeDemoted.
            SetLoadBehavior(DemotedAddinHealer.OfficeDemoted);
            DemotedAddinHealer.RepairForCurrentUser("PowerPoint", root);
            Assert.Equal(DemotedAddinHealer.OfficeDemoted, LoadBehavior());

            // A repair that holds through the next start clears the streak.
            SetLoadBehavior(DemotedAddinHealer.LoadAtStartup);
            // Here the count drops from 3 straight to 0 in a single run.
            DemotedAddinHealer.RepairForCurrentUser("PowerPoint", root);
            Assert.Equal(0, ledger.Read("PowerPoint", ProgId).ConsecutiveFailures);
        }

        private static void SetLoadBehavior(int value)
        {
            // Written as a DWORD so it reads back as a boxed int comparable with the int
            // constants.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinKey)) key.SetValue("LoadBehavior", value, RegistryValueKind.DWord);
        }

        private static object LoadBehavior()
        {
            // Returns the raw value; Assert.Equal then compares the boxed int with the int
            // constant.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinKey)) return key.GetValue("LoadBehavior");
        }
    }
}

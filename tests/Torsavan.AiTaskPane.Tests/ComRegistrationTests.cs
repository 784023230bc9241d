/*
 * Checks that ComRegistration.Register writes per-user COM and Office keys under
 * HKEY_CURRENT_USER. These are the add-in's ProgId and CLSID entries, the pane control's class
 * entries, and PowerPoint's Addins entry. Each test calls Register and reads the keys back through
 * Read, which opens a key under Registry.CurrentUser and returns one value, or null when the key
 * is missing. The second test checks two keys that must stay absent after the same call.
 */
using Microsoft.Win32;
using Xunit;

namespace Torsavan.AiTaskPane.Tests
{
    // The run points HOME at a scratch folder, so this is Mono's registry for a throwaway user.
    public class ComRegistrationTests
    {
        [Fact]
        public void Register_writes_the_add_in_and_its_pane_control_for_the_current_user()
        {
            ComRegistration.Register();

            // CodeBase must equal the on-disk path of the assembly that holds Connect, so the
            // add-in is registered from wherever this build put it.
            string codeBase = typeof(Connect).Assembly.Location;
            // An empty value name reads a key's default value; the ProgId's CLSID key must point
            // back at AddInClsid.
            Assert.Equal(ComRegistration.AddInClsid, Read(@"Software\Classes\Torsavan.AiTaskPane.Connect\CLSID", ""));
            string server = @"Software\Classes\CLSID\" + ComRegistration.AddInClsid + @"\InprocServer32";
            Assert.Equal("Torsavan.AiTaskPane.Connect", Read(server, "Class"));
            Assert.Equal(codeBase, Read(server, "CodeBase"));
            Assert.Equal(ComRegistration.AddInProgId, Read(@"Software\Classes\CLSID\" + ComRegistration.AddInClsid + @"\ProgId", ""));

            // The pane control's CLSID is written out literally here and in the next test, so a
            // change to the control's GUID has to be made in both places.
            const string control = @"Software\Classes\CLSID\{3FE8A09B-7C2D-4F1E-A55B-3DA8C92E6B41}";
            Assert.Equal("{3FE8A09B-7C2D-4F1E-A55B-3DA8C92E6B41}", Read(@"Software\Classes\Torsavan.AiTaskPaneControl\CLSID", ""));
            Assert.Equal("Torsavan.AiTaskPane.TaskPaneControl", Read(control + @"\InprocServer32", "Class"));
            Assert.Equal("131457", Read(control + @"\MiscStatus", ""));
            // The Control subkey is only checked for existence; it carries no value to compare.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(control + @"\Control"))
            {
                Assert.NotNull(key);
            }

            // LoadBehavior comes back as a boxed int, so it is compared with the int 3 rather than
            // a string.
            Assert.Equal(3, Read(@"Software\Microsoft\Office\PowerPoint\Addins\Torsavan.AiTaskPane.Connect", "LoadBehavior"));
        }

        [Fact]
        public void Register_does_not_mark_the_pane_control_safe_for_scripting_or_initializing()
        {
            ComRegistration.Register();

            // The trailing backslash lets each category GUID be appended directly to form a full
            // subkey path.
            const string categories = @"Software\Classes\CLSID\{3FE8A09B-7C2D-4F1E-A55B-3DA8C92E6B41}\Implemented Categories\";
            using (RegistryKey scripting = Registry.CurrentUser.OpenSubKey(categories + "{7DD95801-9882-11CF-9FA9-00AA006C42C4}"))
            using (RegistryKey initializing = Registry.CurrentUser.OpenSubKey(categories + "{7DD95802-9882-11CF-9FA9-00AA006C42C4}"))
            {
                // OpenSubKey gives null for a missing key, so these nulls mean Register created
                // neither category key.
                Assert.Null(scripting);
                Assert.Null(initializing);
            }
        }

        private static object Read(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                // A missing key yields null instead of throwing, so an absent key shows up as a
                // failed equality rather than an exception.
                return key?.GetValue(name);
            }
        }
    }
}

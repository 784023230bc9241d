using System;
using System.Globalization;
using Microsoft.Win32;
using Serilog;

namespace Torsavan.AiTaskPane
{
    /// <summary>
    /// Registers this .NET COM DLL with HKCU so PowerPoint can discover + host it without
    /// admin installer.
    /// 
    /// Registered keys:
    ///   HKCU\Software\Classes\Torsavan.AiTaskPane.Connect                      = "Torsavan AI Task Pane Connect"
    ///   HKCU\Software\Classes\Torsavan.AiTaskPane.Connect\CLSID                = "{5F2B6E2C-AED8-4F8A-B1D4-7A3F95C68E22}"
    ///   HKCU\Software\Classes\CLSID\{5F2B6E2C-AED8-4F8A-B1D4-7A3F95C68E22}\InprocServer32
    ///       Default                   = mscoree.dll
    ///       Class                     = Torsavan.AiTaskPane.Connect
    ///       Assembly                  = full name of this assembly
    ///       RuntimeVersion            = v4.0.30319
    ///       CodeBase                  = path to this assembly
    ///       ThreadingModel            = Both
    ///   HKCU\Software\Classes\CLSID\{5F2B6E2C-AED8-4F8A-B1D4-7A3F95C68E22}\ProgId = "Torsavan.AiTaskPane.Connect"
    /// </summary>
    internal static class ComRegistration
    {
        public const string AddInProgId = "Torsavan.AiTaskPane.Connect";
        public const string AddInClsid = "{5F2B6E2C-AED8-4F8A-B1D4-7A3F95C68E22}";

        private const int ControlMiscStatus = 131456 | 1;
        private const string CatidControl = "{40FC6ED4-2438-11CF-A3DB-080036F12502}";
        private const string CatidSafeForInitializing = "{7DD95802-9882-11CF-9FA9-00AA006C42C4}";
        private const string CatidSafeForScripting = "{7DD95801-9882-11CF-9FA9-00AA006C42C4}";

        public static void Register()
        {
            // Any exception is logged as a warning and swallowed, so callers never see a failure.
            // Keys written before the failing step stay in place.
            try
            {
                string asmPath = typeof(ComRegistration).Assembly.Location;
                // Both classes are written before the Addins entry so that the ProgId it names
                // already resolves to a CLSID.
                RegisterClass(AddInProgId, AddInClsid, "Torsavan AI Task Pane Connect", asmPath);
                // The task pane control class is registered as an embeddable control as well.
                RegisterClass("Torsavan.AiTaskPaneControl", "{3FE8A09B-7C2D-4F1E-A55B-3DA8C92E6B41}",
                    "Torsavan AI Task Pane Control", asmPath, isControl: true);
                RegisterAsPowerPointAddIn(AddInProgId);
                Log.Information("[ComRegistration] HKCU entries ensured");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ComRegistration] failed");
            }
        }

        private static void RegisterClass(string progId, string clsid, string description, string asmPath, bool isControl = false)
        {
            // CreateSubKey opens the key if it already exists, so running this again overwrites
            // the same values instead of failing.
            using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
            {
                prog.SetValue("", description);
                using (var cls = prog.CreateSubKey("CLSID"))
                {
                    cls.SetValue("", clsid);
                }
            }

            using (var clsidKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{clsid}"))
            {
                clsidKey.SetValue("", description);
                using (var inproc = clsidKey.CreateSubKey("InprocServer32"))
                {
                    // mscoree.dll is the in-process server. It reads Class, Assembly,
                    // RuntimeVersion and CodeBase below to load the managed type.
                    inproc.SetValue("", "mscoree.dll");
                    inproc.SetValue("ThreadingModel", "Both");
                    // The managed type name comes from the ProgId. "Torsavan.AiTaskPane.Connect"
                    // gives "Torsavan.AiTaskPane.Connect", and any other ProgId gives
                    // "Torsavan.AiTaskPane.TaskPaneControl".
                    inproc.SetValue("Class", "Torsavan.AiTaskPane." + ManagedClassNameFor(progId));
                    inproc.SetValue("Assembly", typeof(ComRegistration).Assembly.FullName ?? "");
                    inproc.SetValue("RuntimeVersion", "v4.0.30319");
                    inproc.SetValue("CodeBase", asmPath);
                    using (var pid = clsidKey.CreateSubKey("ProgId"))
                    {
                        pid.SetValue("", progId);
                        if (isControl)
                        {
                            // Control is an empty marker key. Close releases the handle straight
                            // away because nothing is written under it.
                            clsidKey.CreateSubKey("Control").Close();
                            using (var misc = clsidKey.CreateSubKey("MiscStatus"))
                            {
                                // The same status value goes on the MiscStatus default and on its
                                // "1" subkey.
                                misc.SetValue("", ControlMiscStatus.ToString(CultureInfo.InvariantCulture));
                                using (var self = misc.CreateSubKey("1"))
                                {
                                    self.SetValue("", ControlMiscStatus.ToString(CultureInfo.InvariantCulture));
                                }
                            }
                            using (var version = clsidKey.CreateSubKey("Version"))
                            {
                                var asmVer = typeof(ComRegistration).Assembly.GetName().Version;
                                version.SetValue("", asmVer != null ? $"{asmVer.Major}.{asmVer.Minor}" : "1.0");
                            }
                            // The control category key carries no value. Its presence lists the class
                            // under that category. The initializing and scripting category keys are removed.
                            clsidKey.CreateSubKey($@"Implemented Categories\{CatidControl}").Close();
                            clsidKey.DeleteSubKey($@"Implemented Categories\{CatidSafeForInitializing}", false);
                            clsidKey.DeleteSubKey($@"Implemented Categories\{CatidSafeForScripting}", false);
                        }
                    }
                }
            }
        }

        private static string ManagedClassNameFor(string progId)
        {
            // The suffix match is ordinal and case-sensitive. ".connect" would fall through to
            // TaskPaneControl.
            if (progId.EndsWith(".Connect", StringComparison.Ordinal))
            {
                return "Connect";
            }

            return "TaskPaneControl";
        }

        private static void RegisterAsPowerPointAddIn(string progId)
        {
            // PowerPoint's native Add-in list is driven by HKCU\Software\Microsoft\Office\PowerPoint\Addins\<ProgId>.
            // Seeding this entry is enough to make the host appear on first launch without any admin installer.
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Microsoft\Office\PowerPoint\Addins\{progId}"))
            {
                key.SetValue("FriendlyName", "Torsavan AI Task Pane");
                key.SetValue("Description", "Native task pane host for Torsavan AI surfaces.");
                // LoadBehavior 3 makes the host load the add-in at startup and mark it as loaded.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
            }
        }
    }
}

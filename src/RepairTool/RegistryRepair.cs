/*
 * Repairs an add-in's registry entries. It points the InprocServer32 default value of each listed
 * COM class at mscoree.dll, then sets the add-in's LoadBehavior to 3. The hive is
 * HKEY_LOCAL_MACHINE when IsAdminInstall finds the admin flag, and HKEY_CURRENT_USER otherwise. On
 * 64-bit Windows both the 32-bit and the 64-bit registry views are written. Every write goes
 * through SetValue, which reports a missing key as false; other registry errors propagate to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Storm.RepairTool
{
    public static class RegistryRepair
    {
        public const string RegistryRootKey = "GlobalView";

        public const string ProductName = "ExcelTools";

        /// <summary>
        /// The COM class ids whose registrations are repaired. Their count sets how many successful
        /// writes Run expects.
        /// </summary>
        private static readonly string[] __comClassGuids =
        {
            "FB22BBB9-9A35-4847-9717-37C6CDD66D41",
            "D7494F01-109E-4DB9-964D-C9CFF1A8F20F",
            "C4A203B1-A2AF-4D7D-95AD-1FE95EA2D513",
            "F000830C-578D-4CF1-AB8F-6202346A30F9",
            "24842250-FC5B-4AD9-B639-79EB3478B36A",
            "F441115A-9EE3-4D74-A236-9663714C0488",
            "41702F41-3E43-4948-820F-50256F6AFB6F",
            "46C82ADD-BFF8-4132-906B-67CA17165BA5",
            "22BC7DD9-664A-4589-9181-85A96FB719F7",
            "BAC54401-FD2F-498E-8391-60F87CED4E2B",
            "D74FD63A-56BB-4F9D-A487-5B62A6AEAB75"
        };

        /// <summary>
        /// Succeeds only if every CLSID write and every LoadBehavior write succeeded. Example: 11
        /// ids on 64-bit Windows mean 22 expected writes; if only 21 succeed the result is false,
        /// and the &amp;&amp; then skips ReloadAddInBehavior.
        /// </summary>
        public static bool Run()
        {
            RegistryHive hive = (IsAdminInstall() ? RegistryHive.LocalMachine : RegistryHive.CurrentUser);

            bool is64BitOs = Environment.Is64BitOperatingSystem;

            int registryKeysNumber = is64BitOs
                                    ? __comClassGuids.Length * 2
                                    : __comClassGuids.Length;

            return RepairMscoreePath(hive, is64BitOs) == registryKeysNumber &&
                 ReloadAddInBehavior(hive, is64BitOs);
        }

        /// <summary>
        /// Reads the AdminInstall value from the product key under HKEY_LOCAL_MACHINE\Software, and
        /// only an integer value of 1 counts. A missing key, any other value or type, or any
        /// exception all give false.
        /// </summary>
        public static bool IsAdminInstall()
        {
            try
            {
                using(var globalViewKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    $@"Software\{RegistryRootKey}\{ProductName}"))
                {
                    if(globalViewKey != null)
                    {
                        var isAdminInstall = globalViewKey.GetValue("AdminInstall");
                        if(isAdminInstall is int value)
                        {
                            if(value == 1)
                            {
                                Trace.TraceInformation("Add-in is installed in ADMIN mode.");
                                return true;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.TraceError("IsAdminInstall: failed.");
                Trace.WriteLine(e.ToString());
            }
            Trace.TraceInformation("Add-in appears to be installed in USER mode.");
            return false;
        }

        private static int RepairMscoreePath(RegistryHive hive, bool is64BitOs)
        {
            int keysRepaired = 0;
            // The copy in the native system directory, used for the 64-bit view, or as the only
            // copy on 32-bit Windows.
            string nativeMscoreeFullPath = Path.Combine(Environment.SystemDirectory, "mscoree.dll");

            foreach (var guid in __comClassGuids)
            {
                Trace.TraceInformation($"Repairing path for {guid}");
                Trace.Indent();

                // On 64-bit Windows the 32-bit view points at the mscoree.dll in SysWOW64, the
                // folder next to the system directory that holds 32-bit system files.
                string mscoreeFullPath32 = is64BitOs
                    ? Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), "SysWOW64", "mscoree.dll")
                    : nativeMscoreeFullPath;

                // An empty value name targets the key's default value. The doubled braces place
                // the id inside braces, as in CLSID\{id}\InprocServer32.
                if (SetValue(hive, RegistryView.Registry32,
                    $@"Software\Classes\CLSID\{{{guid}}}\InprocServer32", "", mscoreeFullPath32,
                    RegistryValueKind.String))
                {
                    keysRepaired++;
                }
                if (is64BitOs && SetValue(hive, RegistryView.Registry64,
                    $@"Software\Classes\CLSID\{{{guid}}}\InprocServer32", "", nativeMscoreeFullPath,
                    RegistryValueKind.String))
                {
                    keysRepaired++;
                }

                // Unindenting and a blank line separate each id's entries in the log.
                Trace.Unindent();
                Trace.WriteLine("");
            }

            return keysRepaired;
        }

        /// <summary>
        /// Sets LoadBehavior to 3 in each view. A failed 32-bit write does not stop the 64-bit one,
        /// and the result is true only if all writes succeeded.
        /// </summary>
        private static bool ReloadAddInBehavior(RegistryHive hive, bool is64BitOs)
        {
            Trace.TraceInformation("Trying to set load behavior to 3...");
            bool result = SetValue(hive, RegistryView.Registry32,
                $@"Software\Microsoft\Office\Excel\Addins\AStorm.Ui.StormUi", "LoadBehavior", 3, RegistryValueKind.DWord);

            if (is64BitOs)
            {
                result &= SetValue(hive, RegistryView.Registry64,
                    $@"Software\Microsoft\Office\Excel\Addins\AStorm.Ui.StormUi", "LoadBehavior", 3, RegistryValueKind.DWord);
            }

            Trace.TraceInformation("Done.");

            return result;
        }

        private static bool SetValue(RegistryHive hive, RegistryView view, string path, string name, object value, RegistryValueKind valueKind)
        {
            // A readable hive name, used only in the failure message.
            string hiveName = hive == RegistryHive.LocalMachine
                ? "LOCAL_MACHINE"
                    :   hive == RegistryHive.CurrentUser
                        ? "CURRENT_USER"
                        : hive == RegistryHive.ClassesRoot
                            ? "CLASSES_ROOT"
                            : "Unknown HIVE";
            try
            {
                // For a missing key OpenSubKey returns null, so key.SetValue throws
                // NullReferenceException, which is reported as key not found. Security and access
                // exceptions are not caught and reach the caller.
                using(var hiveKey = RegistryKey.OpenBaseKey(hive, view))
                using(var key = hiveKey.OpenSubKey(path, writable: true))
                {
                    key.SetValue(name, value, valueKind);
                    // Formatting the key prints its full registry path.
                    Trace.TraceInformation($"Successfully set {name} = {value} at {key}");
                    return true;
                }
            }
            catch(NullReferenceException)
            {
                Trace.TraceError($"Unable to set {name} = {value} at {hiveName} (Key not found).");
                return false;
            }
        }
    }
}

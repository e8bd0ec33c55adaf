/*
 * Reads the WPF Asystent installer key under HKEY_CURRENT_USER read-only. It reports whether the
 * key exists and returns its Path value as text, or null when the key or the value is missing.
 */
using Microsoft.Win32;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.InstallerRegistryCleaner
{
    internal class RegistryOperator
    {
        public bool KeyExists()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPaths.WpfAsystentInstallerPath);
            return key != null;
        }

        public string GetPathValue()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPaths.WpfAsystentInstallerPath);
            var value = key?.GetValue("Path");
            return value?.ToString();
        }
    }
}

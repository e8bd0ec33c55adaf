/*
 * Reads and writes the string value "portable" under the WPF Asystent key in HKEY_CURRENT_USER.
 * IsPortableModeEnabled returns null when the key or value is missing, true only for the exact
 * text True, and false for any other text. The enable and disable methods store the strings "True"
 * and "False".
 */
using Microsoft.Win32;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.TogglePortableMode
{
    internal class RegistryOperator
    {
        private readonly string _path = @"SOFTWARE\Mirivan\WPF Asystent";

        public bool KeyExists()
        {
            using var key = Registry.CurrentUser.OpenSubKey(_path);

            return key != null;
        }

        public bool? IsPortableModeEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(_path);
            var value = key?.GetValue("portable");

            if (value == null)
            {
                return null;
            }

            return value.ToString() == "True";
        }

        public void EnablePortableMode()
        {
            // The key is opened, not created, so this needs the key to exist. The view model
            // enables these commands only while KeyExists returns true.
            using var key = Registry.CurrentUser.OpenSubKey(_path, writable: true);
            key.SetValue(name:"portable", @"True");
        }

        public void DisablePortableMode()
        {
            using var key = Registry.CurrentUser.OpenSubKey(_path, writable: true);
            key.SetValue("portable", "False");
        }
    }
}

/*
 * Registry paths relative to a hive root. Path.Combine joins the segments with backslashes, for
 * example Software\Microsoft\Installer\Products.
 */
using System.IO;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.InstallerRegistryCleaner
{
    public static class RegistryPaths
    {
        public static readonly string MicrosoftInstallerProductsPath = Path.Combine(@"Software", @"Microsoft", @"Installer", @"Products");
        public static readonly string WpfAsystentInstallerPath = Path.Combine(@"SOFTWARE", @"Mirivan", @"WPF Asystent", @"Installer");
    }
}

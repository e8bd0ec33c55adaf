/*
 * Reads and edits the Settings/MinLogLevel element of the WPF Asystent user profile file under the
 * roaming AppData folder. Every method reloads the file from disk, so each call sees the file's
 * current content and no document is cached between calls.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using MessageBox = System.Windows.MessageBox;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.LogLevelSetter
{
    internal static class ConfigFileOperator
    {
        private static string AppDataPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// Rebuilt on each access from the current user's AppData folder.
        /// </summary>
        public static string ConfigFilePath => Path.Combine(AppDataPath, @"WPF Asystent\Ustawienia\userProfile6.dat");

        public static bool FileExists()
        {
            return File.Exists(ConfigFilePath);
        }

        /// <summary>
        /// Only XML syntax errors return false. A missing or unreadable file makes Load throw
        /// instead.
        /// </summary>
        public static bool IsWellFormed()
        {
            try
            {
                XDocument.Load(ConfigFilePath);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public static string GetLogLevel()
        {
            var xdoc = XDocument.Load(ConfigFilePath);

            // The path is relative to the document, so it matches only a Settings root element
            // with a direct MinLogLevel child.
            var node = xdoc.XPathSelectElement("Settings/MinLogLevel");

            return node == null ? "nie znaleziono ustawienia" : node.Value;
        }

        public static void SetLogLevel(string value)
        {
            try
            {
                var xdoc = XDocument.Load(ConfigFilePath);

                var node = xdoc.XPathSelectElement("Settings/MinLogLevel");

                // When the element is absent, nothing is added, yet the document is still saved
                // back.
                if (node != null)
                {
                    node.Value = value;
                }

                xdoc.Save(ConfigFilePath);
            }
            catch (Exception e)
            {
                // Errors are shown and not rethrown, so the caller's Refresh still runs
                // afterwards.
                MessageBox.Show(e.Message, @"Wystąpił błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }
    }
}

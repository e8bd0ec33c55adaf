/*
 * Removes WPF Asystent installer entries from the Windows registry after asking the user to
 * confirm. RunDeleteSubtreeAsync deletes one named key under HKEY_CURRENT_USER.
 * RunDeleteNodesAsync walks the user hives under HKEY_USERS, finds Installer product subkeys whose
 * ProductName matches a known name, and deletes them after one yes/no prompt per hive. Both entry
 * points run their work inside Task.Run and report outcomes through message boxes and console
 * lines.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MessageBox = System.Windows.MessageBox;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.InstallerRegistryCleaner
{
    internal class InstallerRegistryCleanerRunner
    {
        private const string ProductNameKey = "ProductName";
        /// <summary>
        /// Each product's ProductName is compared against these case-insensitively. A product
        /// matches only when its whole name equals one of these entries.
        /// </summary>
        private static readonly string[] WpfAsystentProductNames = { "WPF Asystent", "eMirivan WPF", "Mirivan WPF" };

        public Task RunDeleteSubtreeAsync(CancellationToken ct, string path)
        {
            // Passing ct to Task.Run only stops the task from starting if the token is already
            // cancelled. The delete itself does not observe it.
            return Task.Run(() => TryDeleteSubtree(ct, path), ct);
        }

        public Task RunDeleteNodesAsync(CancellationToken ct, string path)
        {
            return Task.Run(() => TryDeleteNodes(ct, path), ct);
        }

        private void TryDeleteSubtree(CancellationToken ct, string path)
        {
            // Opened read-only just to test that the key exists. The deletion later goes through
            // Registry.CurrentUser again by path.
            using var key = Registry.CurrentUser.OpenSubKey(path);

            if (key == null)
            {
                MessageBox.Show(@"Nie znaleziono żądanego klucza rejestru dla programu eMirivan WPF.",
                    @"Edycja rejestru", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var result = MessageBox.Show(@"Znaleziono żądany klucz w rejestrze. Czy chcesz go usunąć?",
                    @"Edycja rejestru", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                // Any answer other than Yes leaves the key in place and shows nothing more.
                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                Registry.CurrentUser.DeleteSubKeyTree(path);

                MessageBox.Show(@"OK", @"Edycja rejestru", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            catch
            {
                // Any failure in the prompt or the deletion becomes an InvalidOperationException
                // naming the HKCU path. The view model shows it in a message box.
                throw new InvalidOperationException($"Błąd ładowania węzła rejestru HKCU\\{path}");
            }
        }

        private void TryDeleteNodes(CancellationToken ct, string path)
        {
            bool nodesFound = false;

            // Hive names ending in .DEFAULT or _Classes are excluded, so only the remaining user
            // hives are scanned.
            var subkeyNames = Registry.Users.GetSubKeyNames()
                .Where(skn => !skn.EndsWith(@".DEFAULT"))
                .Where(skn => !skn.EndsWith(@"_Classes"));

            foreach (var subkeyName in subkeyNames)
            {
                // Each hive is asked separately, so the user confirms deletion once per hive with
                // matches.
                // Only counts hives that had matching nodes, whether or not the user agreed to
                // delete them.
                nodesFound |= TryDelete(ct, subkeyName, path);
            }

            // The warning appears only when no scanned hive had a single matching product.
            if (!nodesFound)
            {
                MessageBox.Show(@"Nie znaleziono żadnego węzła rejestru dla programu eMirivan WPF.",
                    @"Edycja rejestru", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private bool TryDelete(CancellationToken ct, string subkeyName, string path)
        {
            try
            {
                // Path.Combine joins with a backslash, giving a key path relative to HKEY_USERS,
                // such as hive\Software\Microsoft\Installer\Products.
                var subkey = Path.Combine(subkeyName, path);
                using var key = Registry.Users.OpenSubKey(subkey);

                if (key == null)
                {
                    // A hive without the products path is normal. It is logged to the console and
                    // counts as no match.
                    Console.WriteLine($@"Nie znaleziono węzła HKEY_USERS\{subkey}");
                    return false;
                }

                // ToArray runs the lazy scan to the end, including its cancellation checks, before
                // the prompt. The fixed list of names is then passed to DeleteNodes.
                var wpfAsystentNodesInRegistry = GetWpfAsystentNodes(key, ct).ToArray();

                if (wpfAsystentNodesInRegistry.Any())
                {
                    var result = MessageBox.Show($"Znaleziono co najmniej 1 węzeł rejestru dla programu eMirivan WPF wewnątrz:\r\n{subkey}\r\nCzy chcesz usunąć wszystkie pasujące węzły?",
                        @"Edycja rejestru", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        DeleteNodes(wpfAsystentNodesInRegistry, subkey);
                        MessageBox.Show(@"OK", @"Edycja rejestru", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    }

                    // Returns true whenever matches exist, even if the user declined, so
                    // TryDeleteNodes does not show its not-found warning.
                    return true;
                }
            }
            catch (Exception exc)
            {
                // Errors are shown and swallowed per hive, so one failing hive does not stop the
                // loop over the others. A failed hive counts as no match.
                MessageBox.Show(exc.ToString(), @"Wystąpił błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }

            return false;
        }

        private IEnumerable<string> GetWpfAsystentNodes(RegistryKey productsKey, CancellationToken ct)
        {
            foreach (var productSubkeyName in productsKey.GetSubKeyNames())
            {
                // Checked before each product subkey. A cancellation becomes an
                // OperationCanceledException that TryDelete catches and shows.
                ct.ThrowIfCancellationRequested();

                using var product = productsKey.OpenSubKey(productSubkeyName);
                
                // Subkeys that cannot be opened, or that have no ProductName value, are skipped
                // before any value is read.
                if (product == null || product.GetValueNames().Contains(ProductNameKey) == false)
                {
                    continue;
                }

                var productName = Convert.ToString(product.GetValue(ProductNameKey));

                Console.WriteLine($"{productSubkeyName} -> {productName}");

                if (WpfAsystentProductNames.Contains(productName, StringComparer.OrdinalIgnoreCase))
                {
                    yield return productSubkeyName;
                }
            }
        }

        private void DeleteNodes(string[] nodes, string path)
        {
            // Reopened writable because the key used for the scan was opened read-only.
            using var rootKey = Registry.Users.OpenSubKey(path, true);

            if (rootKey == null)
            {
                throw new InvalidOperationException($"Błąd otwierania węzła {path} do zapisu.");
            }

            foreach (var node in nodes)
            {
                // Opening the node is the existence test. A node that vanished since the scan is
                // skipped, so the throwing delete below only runs on nodes just seen present.
                using var nodeKey = rootKey.OpenSubKey(node);

                if (nodeKey == null)
                {
                    continue;
                }

                Console.WriteLine($"DELETE {node}.");

                // Removes the product node together with all of its subkeys.
                rootKey.DeleteSubKeyTree(node, throwOnMissingSubKey: true);
            }
        }
    }
}

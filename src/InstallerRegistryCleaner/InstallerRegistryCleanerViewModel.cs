/*
 * Backs the installer registry cleaner view. It shows whether the WPF Asystent installer key
 * exists under HKEY_CURRENT_USER and what its Path value is, and exposes two commands that run
 * InstallerRegistryCleanerRunner. The shared _isRunning flag disables both commands while either
 * one runs. The system-wide clean also requires an elevated process. Only the single-key deletion
 * re-reads the displayed status afterwards.
 */
using Lorviza.WpfAsystentRecoveryTools.Annotations;
using Lorviza.WpfAsystentRecoveryTools.Components.RelayCommand;
using Lorviza.WpfAsystentRecoveryTools.Components.System;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.InstallerRegistryCleaner
{
    public class InstallerRegistryCleanerViewModel : INotifyPropertyChanged
    {
        private string _registryKeyStatus;
        private string _foundPath;
        /// <summary>
        /// Shared busy flag, set before each run and cleared in finally. While it is true, both
        /// CanExecute methods return false.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// A fresh source is created for each run and dropped in finally.
        /// </summary>
        private CancellationTokenSource _cts;

        private readonly RegistryOperator _registry = new RegistryOperator();

        public InstallerRegistryCleanerViewModel()
        {
            DeletePathKey = new RelayCommand(OnDeletePathKeyExecuted, CanExecuteDeletePathKey);
            CleanSystemRegistry = new RelayCommand(OnCleanSystemRegistryExecuted, CanExecuteCleanSystemRegistry);

            // Reads the initial status so the bindings have values before any command runs.
            Refresh();
        }

        private void Refresh()
        {
            var keyExists = _registry.KeyExists();
            RegistryKeyStatus = keyExists ? "obecny" : "nieobecny";

            var value = _registry.GetPathValue();
            // A missing key and a missing Path value both display as a dash.
            FoundPath = value ?? "–";
        }

        public ICommand CleanSystemRegistry { get; }
        public ICommand DeletePathKey { get; }

        /// <summary>
        /// Recomputed on every read. The warning is visible exactly when
        /// CanExecuteCleanSystemRegistry's elevation check fails.
        /// </summary>
        public static Visibility AdminWarningVisibility => PrivilegesHelper.IsAppElevated()
            ? Visibility.Collapsed
            : Visibility.Visible;

        public string RegistryKeyStatus
        {
            get => _registryKeyStatus;
            private set
            {
                _registryKeyStatus = value;
                RaisePropertyChanged();
            }
        }

        public string FoundPath
        {
            get => _foundPath;
            private set
            {
                _foundPath = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Runner exceptions, such as the InvalidOperationException from a failed delete, are shown
        /// here. The finally block always clears the busy state and re-reads the key, so the status
        /// reflects the deletion.
        /// </summary>
        private async void OnDeletePathKeyExecuted(object parameter)
        {
            _cts = new CancellationTokenSource();
            _isRunning = true;

            try
            {
                var runner = new InstallerRegistryCleanerRunner();

                await runner.RunDeleteSubtreeAsync(_cts.Token, RegistryPaths.WpfAsystentInstallerPath);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), @"Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                _isRunning = false;
                _cts = null;

                Refresh();
            }
        }

        /// <summary>
        /// There is no Refresh here: the displayed key lives under HKEY_CURRENT_USER, while this
        /// run only deletes product nodes under HKEY_USERS.
        /// </summary>
        private async void OnCleanSystemRegistryExecuted(object parameter)
        {
            _cts = new CancellationTokenSource();

            _isRunning = true;

            try
            {
                var runner = new InstallerRegistryCleanerRunner();

                await runner.RunDeleteNodesAsync(_cts.Token, RegistryPaths.MicrosoftInstallerProductsPath);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), @"Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                _isRunning = false;
                _cts = null;
            }
        }

        private bool CanExecuteDeletePathKey(object parameter)
        {
            // Also disabled when the key is already gone, since there is nothing to delete.
            return _isRunning == false
                   && _registry.KeyExists();
        }

        private bool CanExecuteCleanSystemRegistry(object parameter)
        {
            return _isRunning == false
                && PrivilegesHelper.IsAppElevated();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

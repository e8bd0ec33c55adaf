/*
 * Backs the portable-mode view. It reports the WPF Asystent registry key and its portable value,
 * and offers commands to switch the value on or off, open the portable package address, and
 * unblock files in a chosen folder. The switch commands are enabled only while the key exists.
 * Each switch re-reads the status right after writing, so the displayed state follows the
 * registry.
 */
using Lorviza.WpfAsystentRecoveryTools.Components.RelayCommand;
using System;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Lorviza.WpfAsystentRecoveryTools.Annotations;
using MessageBox = System.Windows.MessageBox;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.TogglePortableMode
{ 
    public class TogglePortableModeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used both by the Download command and in its fallback message.
        /// </summary>
        private const string PortableUrl = "https://downloads.example/portable";

        private string _registryKeyStatus;
        private string _registryValueStatus;

        private readonly RegistryOperator _registry = new RegistryOperator();

        public TogglePortableModeViewModel()
        {
            TurnOn = new RelayCommand(OnTurnOnExecuted, CanExecuteTurnOn);
            TurnOff = new RelayCommand(OnTurnOffExecuted, CanExecuteTurnOff);
            Download = new RelayCommand(OnDownloadExecuted);
            UnblockFiles = new RelayCommand(OnUnblockFilesExecuted);

            Refresh();
        }

        private void Refresh()
        {
            var keyExists = _registry.KeyExists();
            RegistryKeyStatus = keyExists ? "obecny" : "nieobecny";

            var portableModeEnabled = _registry.IsPortableModeEnabled();
            // Maps the nullable result to three states: null means the value is absent, true means
            // portable mode is on, false means it is off.
            RegistryValueStatus = portableModeEnabled == null ? "nieobecny" : portableModeEnabled.Value ? "obecny – tryb portable WŁĄCZONY" : "obecny – tryb portable wyłączony";
        }

        public ICommand TurnOn { get; }
        public ICommand TurnOff { get; }
        public ICommand Download { get; }
        public ICommand UnblockFiles { get; }

        public string RegistryKeyStatus
        {
            get => _registryKeyStatus;
            private set
            {
                _registryKeyStatus = value;
                RaisePropertyChanged();
            }
        }

        public string RegistryValueStatus
        {
            get => _registryValueStatus;
            private set
            {
                _registryValueStatus = value;
                RaisePropertyChanged();
            }
        }

        private void OnTurnOnExecuted(object arg)
        {
            _registry.EnablePortableMode();
            Refresh();
        }

        private bool CanExecuteTurnOn(object arg)
        {
            // The registry writes need an existing key, so both switches are disabled without it.
            return _registry.KeyExists();
        }

        private void OnTurnOffExecuted(object arg)
        {
            _registry.DisablePortableMode();
            Refresh();
        }

        private bool CanExecuteTurnOff(object arg)
        {
            return _registry.KeyExists();
        }

        private void OnDownloadExecuted(object arg)
        {
            try
            {
                // If starting the address throws, the message gives the address and the full
                // exception so the user can open it by hand.
                Process.Start(PortableUrl);
            }
            catch (Exception exc)
            {
                MessageBox.Show($"Nie udało się uruchomić przeglądarki. Paczka dostępna pod adresem {PortableUrl}" +
                                $"\r\n\r\nBłąd:\r\n{exc}");
            }
        }

        private void OnUnblockFilesExecuted(object arg)
        {
            var path = PathFinder.GetWpfDirectory();

            // Skipped when the picker was cancelled and returned null.
            if (string.IsNullOrEmpty(path) == false)
            {
                PowerShellExecutor.UnblockFilesInFolder(path);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

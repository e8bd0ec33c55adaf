/*
 * Backs the log-level view. It shows whether the profile file exists, whether it parses as XML,
 * and its current MinLogLevel. SetLogLevel writes the command parameter as the new level. All
 * three status strings are recomputed together in Refresh, once at construction and again after
 * each write.
 */
using Lorviza.WpfAsystentRecoveryTools.Annotations;
using Lorviza.WpfAsystentRecoveryTools.Components.RelayCommand;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.LogLevelSetter
{
    public class LogLevelSetterViewModel : INotifyPropertyChanged
    {
        private string _configFileFound;
        private string _configFileIsWellFormedXml;
        private string _logLevel;

        public LogLevelSetterViewModel()
        {
            SetLogLevel = new RelayCommand(OnSetLogLevelExecuted, CanExecuteSetLogLevel);
            Refresh();
        }

        public string ConfigFileFound
        {
            get => _configFileFound;
            private set
            {
                _configFileFound = value;
                RaisePropertyChanged();
            }
        }

        public string ConfigFileIsWellFormedXml
        {
            get => _configFileIsWellFormedXml;
            private set
            {
                _configFileIsWellFormedXml = value;
                RaisePropertyChanged();
            }
        }

        public string LogLevel
        {
            get => _logLevel;
            private set
            {
                _logLevel = value;
                RaisePropertyChanged();
            }
        }

        public ICommand SetLogLevel { get; }

        private void OnSetLogLevelExecuted(object arg)
        {
            // The command parameter is converted to text and written as is. No check against
            // allowed level names happens here.
            ConfigFileOperator.SetLogLevel(arg.ToString());
            Refresh();
        }

        private bool CanExecuteSetLogLevel(object arg)
        {
            // Enabled only for an existing, parseable file.
            return ConfigFileOperator.FileExists() && ConfigFileOperator.IsWellFormed();
        }

        private void Refresh()
        {
            if (ConfigFileOperator.FileExists())
            {
                var wellFormed = ConfigFileOperator.IsWellFormed();

                ConfigFileFound = $"obecny [{ConfigFileOperator.ConfigFilePath}]";
                ConfigFileIsWellFormedXml = wellFormed ? "tak" : "NIE";
                // GetLogLevel is called only after the parse check passed. A missing MinLogLevel
                // element shows its not-found text.
                LogLevel = wellFormed ? ConfigFileOperator.GetLogLevel() : "–";
            }
            else
            {
                // The path is shown in both states so the user can see where the file was
                // expected.
                ConfigFileFound = $"nieobecny [{ConfigFileOperator.ConfigFilePath}]";
                ConfigFileIsWellFormedXml = "–";
                LogLevel = "–";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

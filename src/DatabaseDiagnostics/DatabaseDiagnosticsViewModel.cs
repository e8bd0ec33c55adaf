/*
 * Backs the database diagnostics tab: Test copies the bound fields into an MsSqlConnectionConfig,
 * awaits a new DatabaseConnectionTester with it, and then publishes the tester's text through
 * Result. While a run is in progress, _isRunning makes CanExecuteTest report false. RelayCommand
 * leaves the requery of that state to WPF's CommandManager.
 */
using Lorviza.WpfAsystentRecoveryTools.Annotations;
using Lorviza.WpfAsystentRecoveryTools.Components.RelayCommand;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    /// <summary>
    /// Takes the server address, database and login from the view, runs the checks of
    /// DatabaseConnectionTester and shows their text.
    /// </summary>
    public class DatabaseDiagnosticsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only assigned through the Result setter, so every change raises PropertyChanged.
        /// </summary>
        private string _result;
        /// <summary>
        /// Volatile because the code after the await may clear it on a thread other than the one
        /// where CanExecuteTest reads it.
        /// </summary>
        private volatile bool _isRunning;

        public DatabaseDiagnosticsViewModel()
        {
            Test = new RelayCommand(OnTestExecuted, CanExecuteTest);
        }

        public string ServerAddress { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Ends up as each command's timeout in seconds; 30 matches the SqlCommand default.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;

        public ICommand Test { get; }

        public string Result
        {
            get => _result;
            private set
            {
                _result = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// TestAsync records every error in its Result, so nothing is caught or shown here.
        /// </summary>
        private async void OnTestExecuted(object parameter)
        {
            _isRunning = true;

            try
            {
                // A new config and tester are built on each run, so fields edited after this point
                // only affect the next run.
                var config = new MsSqlConnectionConfig
                {
                    ServerAddress = ServerAddress,
                    DatabaseName = DatabaseName,
                    UserName = UserName,
                    Password = Password,
                    CommandTimeout = CommandTimeout
                };
                var tester = new DatabaseConnectionTester();

                using (var cts = new CancellationTokenSource())
                {
                    await tester.TestAsync(config, cts.Token);
                }

                // If TestAsync throws, this line is skipped, Result keeps the previous run's text,
                // and the finally still clears the flag.
                Result = tester.Result;
            }
            finally
            {
                _isRunning = false;
            }
        }

        private bool CanExecuteTest(object parameter)
        {
            return _isRunning == false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

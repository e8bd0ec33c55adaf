/*
 * Drives DatabaseDiagnosticsViewModel through its Test command against a SqlServerStub holding
 * Asystent (WersjaDb row, snapshot on) and Pusta (no such row, snapshot off). xUnit builds a new
 * instance per test, so each test gets its own stub, which Dispose stops. RunTest waits for the
 * published Result, and each test checks the Polish step lines in it.
 */
using Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace WpfAsystentRecoveryTools.Tests
{
    /// <summary>
    /// Runs the diagnostics as the tab does, against SqlServerStub on this machine.
    /// </summary>
    public class DatabaseDiagnosticsViewModelTests : IDisposable
    {
        /// <summary>
        /// The stub listens on port 0, which lets the system choose a free port; the tests read it
        /// back through Port.
        /// </summary>
        private readonly SqlServerStub _server = new SqlServerStub(
            new StubDatabase("Asystent", true, new Dictionary<string, string> { ["WersjaDb"] = "3.14.2", ["Firma"] = "Lorviza" }),
            new StubDatabase("Pusta", false, new Dictionary<string, string> { ["Firma"] = "Lorviza" }));

        public void Dispose()
        {
            _server.Dispose();
        }

        private string RunTest(string serverAddress, string databaseName)
        {
            var viewModel = new DatabaseDiagnosticsViewModel
            {
                ServerAddress = serverAddress,
                DatabaseName = databaseName,
                UserName = "serwis",
                Password = "haslo"
            };
            var result = new TaskCompletionSource<string>();
            // In the view model only the Result setter raises PropertyChanged, once per run, so
            // the first event marks the end; TrySetResult ignores any later one.
            viewModel.PropertyChanged += (sender, args) => result.TrySetResult(viewModel.Result);

            Assert.True(viewModel.Test.CanExecute(null));
            viewModel.Test.Execute(null);

            // Execute returns at the first await of an async void method, so the test blocks here;
            // a run that never sets Result fails after sixty seconds.
            Assert.True(result.Task.Wait(TimeSpan.FromSeconds(60)), "The diagnostics did not finish.");
            return result.Task.Result;
        }

        [Fact]
        public void HeldDatabase_ShowsEveryStepFromTheServersData()
        {
            var result = RunTest($"localhost,{_server.Port}", "Asystent");

            Assert.Contains("[DNS] Sprawdzanie hosta... 127.0.0.1", result);
            Assert.Contains("połączenia z serwerem... OK", result);
            Assert.Contains("[SqlConnection] Sprawdzanie wersji bazy danych... 3.14.2", result);
            Assert.Contains("[Entity Framework] Sprawdzanie wersji bazy danych... 3.14.2", result);
            Assert.Contains("READ_COMMITTED_SNAPSHOT... ON", result);
            Assert.DoesNotContain("BŁĄD", result);
        }

        [Fact]
        public void DatabaseWithoutVersionRow_ShowsPlaceholdersAndFlagOff()
        {
            var result = RunTest($"127.0.0.1,{_server.Port}", "Pusta");

            Assert.Contains("[SqlConnection] Sprawdzanie wersji bazy danych... BRAK DANYCH", result);
            Assert.Contains("[Entity Framework] Sprawdzanie wersji bazy danych... [nie znaleziono wiersza]", result);
            Assert.Contains("READ_COMMITTED_SNAPSHOT... OFF", result);
        }

        [Fact]
        public void UnknownDatabase_StopsAtTheSqlVersionStep()
        {
            // Brak is not held; the expected text is the stub's answer to USE of an unheld
            // database (911), not its login refusal (4060).
            var result = RunTest($"127.0.0.1,{_server.Port}", "Brak");

            Assert.Contains("połączenia z serwerem... OK", result);
            Assert.Contains("[SqlConnection] Sprawdzanie wersji bazy danych... BŁĄD", result);
            Assert.Contains("Database 'Brak' does not exist.", result);
            Assert.DoesNotContain("[Entity Framework]", result);
        }

        [Fact]
        public void EmptyServerAddress_EndsInError()
        {
            var result = RunTest("", "Asystent");

            Assert.Contains("BŁĄD", result);
            Assert.DoesNotContain("połączenia z serwerem... OK", result);
        }
    }
}

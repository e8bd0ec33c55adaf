/*
 * Tests that the log-level view model reports the settings file as it finds it: a well-formed file
 * yields its level and an enabled setter, malformed XML yields "NIE", "–" and a disabled setter,
 * and an absent file yields a status starting "nieobecny". The constructor and Dispose clear the
 * file around each test. Each test writes the file before building the view model and checks its
 * state right after construction.
 */
using Lorviza.WpfAsystentRecoveryTools.Modules.LogLevelSetter;
using System;
using System.IO;
using Xunit;

namespace WpfAsystentRecoveryTools.Tests
{
    /// <summary>
    /// Writes the user settings file at the path the program reads, and deletes it afterwards.
    /// </summary>
    public class LogLevelSetterViewModelTests : IDisposable
    {
        private static readonly string ConfigFilePath = ConfigFileOperator.ConfigFilePath;

        public LogLevelSetterViewModelTests()
        {
            // The directory must exist first: File.Delete throws when the directory is missing,
            // and so would WriteAllText later.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.Delete(ConfigFilePath);
        }

        public void Dispose()
        {
            File.Delete(ConfigFilePath);
        }

        [Fact]
        public void WellFormedFile_ShowsItsLevel()
        {
            File.WriteAllText(ConfigFilePath, @"<Settings><MinLogLevel>Debug</MinLogLevel></Settings>");

            var viewModel = new LogLevelSetterViewModel();

            Assert.StartsWith("obecny", viewModel.ConfigFileFound);
            Assert.Equal("tak", viewModel.ConfigFileIsWellFormedXml);
            Assert.Equal("Debug", viewModel.LogLevel);
            Assert.True(viewModel.SetLogLevel.CanExecute("Info"));
        }

        [Fact]
        public void BrokenFile_ShowsNotWellFormedAndCannotSet()
        {
            // The closing MinLogLevel tag is missing, so the XML is malformed.
            File.WriteAllText(ConfigFilePath, @"<Settings><MinLogLevel>Debug</Settings>");

            var viewModel = new LogLevelSetterViewModel();

            Assert.Equal("NIE", viewModel.ConfigFileIsWellFormedXml);
            Assert.Equal("–", viewModel.LogLevel);
            Assert.False(viewModel.SetLogLevel.CanExecute("Info"));
        }

        [Fact]
        public void MissingFile_ShowsAbsent()
        {
            // No file is written here; the constructor has already deleted any leftover one.
            var viewModel = new LogLevelSetterViewModel();

            Assert.StartsWith("nieobecny", viewModel.ConfigFileFound);
            Assert.False(viewModel.SetLogLevel.CanExecute("Info"));
        }
    }
}

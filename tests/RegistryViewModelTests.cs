/*
 * Tests the portable-mode and installer-cleaner view models against the current user's registry.
 * Each test sets up keys directly, builds a view model, and checks its status strings and whether
 * its commands can execute, both after construction and after running commands. Teardown deletes
 * the whole vendor subtree at both ends of every test, so a test that expects a key to be absent
 * relies on nothing being left behind. The tests share the registry and the settings file, so the
 * assembly attribute makes them run one at a time.
 */
using Lorviza.WpfAsystentRecoveryTools.Modules.InstallerRegistryCleaner;
using Lorviza.WpfAsystentRecoveryTools.Modules.TogglePortableMode;
using Microsoft.Win32;
using System;
using Xunit;

// The registry and the settings file are shared by all tests, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WpfAsystentRecoveryTools.Tests
{
    /// <summary>
    /// Runs against Mono's registry for the current user; each test removes the keys it made.
    /// </summary>
    public class RegistryViewModelTests : IDisposable
    {
        private const string ProductKey = @"SOFTWARE\Mirivan\WPF Asystent";

        public RegistryViewModelTests()
        {
            // Clearing at the start removes keys left over from an interrupted earlier run.
            Dispose();
        }

        public void Dispose()
        {
            // Passing throwOnMissingSubKey false lets the deletion run twice per test without
            // failing when the subtree is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Mirivan", throwOnMissingSubKey: false);
        }

        [Fact]
        public void PortableMode_TurnOnThenTurnOff_ShowsTheWrittenValue()
        {
            // Only the key's existence matters, so the handle is closed at once; without the key,
            // TurnOn cannot execute, as the next test shows.
            Registry.CurrentUser.CreateSubKey(ProductKey).Dispose();
            var viewModel = new TogglePortableModeViewModel();
            Assert.Equal("obecny", viewModel.RegistryKeyStatus);
            Assert.Equal("nieobecny", viewModel.RegistryValueStatus);

            Assert.True(viewModel.TurnOn.CanExecute(null));
            viewModel.TurnOn.Execute(null);
            Assert.Equal("obecny – tryb portable WŁĄCZONY", viewModel.RegistryValueStatus);

            // The value stays present after TurnOff, so the status still begins with "obecny".
            viewModel.TurnOff.Execute(null);
            Assert.Equal("obecny – tryb portable wyłączony", viewModel.RegistryValueStatus);
        }

        [Fact]
        public void PortableMode_WithoutKey_CannotTurnOn()
        {
            var viewModel = new TogglePortableModeViewModel();

            Assert.Equal("nieobecny", viewModel.RegistryKeyStatus);
            Assert.False(viewModel.TurnOn.CanExecute(null));
        }

        [Fact]
        public void InstallerKey_WithPathValue_ShowsKeyAndPath()
        {
            // The using block closes the key handle before the view model reads the key and its
            // Path value.
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPaths.WpfAsystentInstallerPath))
            {
                key.SetValue("Path", @"C:\Program Files\WPF Asystent");
            }

            var viewModel = new InstallerRegistryCleanerViewModel();

            Assert.Equal("obecny", viewModel.RegistryKeyStatus);
            Assert.Equal(@"C:\Program Files\WPF Asystent", viewModel.FoundPath);
            Assert.True(viewModel.DeletePathKey.CanExecute(null));
        }

        [Fact]
        public void InstallerKey_Missing_ShowsAbsentAndCannotDelete()
        {
            var viewModel = new InstallerRegistryCleanerViewModel();

            Assert.Equal("nieobecny", viewModel.RegistryKeyStatus);
            Assert.Equal("–", viewModel.FoundPath);
            Assert.False(viewModel.DeletePathKey.CanExecute(null));
        }
    }
}

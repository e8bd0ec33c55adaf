/*
 * Runs PowerShell to unblock every file under a folder, recursively, and blocks until that process
 * exits.
 */
using System.Diagnostics;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.TogglePortableMode
{
    internal class PowerShellExecutor
    {
        public static void UnblockFilesInFolder(string path)
        {
            // Single quotes are doubled because the path is placed inside a single-quoted
            // PowerShell literal, so a'b becomes 'a''b'.
            var escapedPath = path.Replace("'", "''");
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"Get-ChildItem -LiteralPath '{escapedPath}' -Recurse | Unblock-File",
                UseShellExecute = false
            };
            using var process = Process.Start(startInfo);
            // Process.Start can return null, in which case waiting is skipped.
            process?.WaitForExit();
        }
    }
}

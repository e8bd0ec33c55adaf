using System.Security.Principal;

namespace Lorviza.WpfAsystentRecoveryTools.Components.System
{
    public static class PrivilegesHelper
    {
        /// <summary>
        /// True when the current Windows identity is in the Administrators role, i.e. the process
        /// runs elevated.
        /// </summary>
        public static bool IsAppElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}

using System.Windows;

namespace Lorviza.WpfAsystentRecoveryTools
{
    public partial class App : Application
    {
    }
}

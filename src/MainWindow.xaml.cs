using System.Windows;

namespace Lorviza.WpfAsystentRecoveryTools
{
    /// <summary>
    /// One tab per module; each tab's view model is created in MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Live.VELRANEX.Popups.Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The singleton is the binding source for every status shown.
        /// </summary>
        public MainWindow()
        {
            DataContext = Logic.GetInstance();
            InitializeComponent();
        }

        private void RecheckButton_Click(object sender, RoutedEventArgs e)
        {
            Logic.GetInstance().Prepare();
        }

        async private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            // If Uninstall throws, the cursor stays on Wait and no message appears.
            await Logic.GetInstance().Uninstall();
            this.Cursor = Cursors.Arrow;
            MessageBox.Show("Uninstall succeeded", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            Logic.GetInstance().Prepare();

        }

        async private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            // If installation throws, the cursor is not reset.
            await Logic.GetInstance().InstallPackage();
            this.Cursor = Cursors.Arrow;
            Logic.GetInstance().Prepare();
        }

        private void Reconfigure3CXButton_Click(object sender, RoutedEventArgs e)
        {
            Logic.GetInstance().Reconfigure3CX();
        }

        private void Restart3CXButton_Click(object sender, RoutedEventArgs e)
        {
            Logic.GetInstance().Restart3CX();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            Logic.GetInstance().UpdateApp();
        }

        private void DeleteAPITokenFile_Click(object sender, RoutedEventArgs e)
        {
            Logic.GetInstance().DeleteAPIAuthFile();
        }
    }
}

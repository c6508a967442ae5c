using System.Windows;

namespace Live.VELRANEX.Popups.Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}

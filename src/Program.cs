using System;
using System.Windows;

namespace Live.VELRANEX.Popups.Installer
{
    public class Program
    {
        /// <summary>
        /// WPF needs the UI thread in a single-threaded apartment.
        /// </summary>
        [System.STAThreadAttribute()]
        public static void Main()
        {
            Installer.App.Main();
        }
    }
}

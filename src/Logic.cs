using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

namespace Live.VELRANEX.Popups.Installer
{
    /// <summary>
    /// Each setter raises PropertyChanged so bound status text refreshes.
    /// </summary>
    internal class Logic : INotifyPropertyChanged
    {
        private Logic() { }
        private static Logic instance {  get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// The first call builds the instance and fills every status. Later calls return the same
        /// object, so all buttons act on the window's DataContext.
        /// </summary>
        public static Logic GetInstance()
        {
            if ( instance == null )
            {
                instance = new Logic();
                instance.Prepare();
            }

            return instance;
        }

        private string popupsVersionStatus = "Ok";
        private string tcxRunningStatus = "Ok";
        private string tcxConfigStatus = "Ok";
        private string popupsLicenseStatus = "Ok";
        private Visibility isLoading = Visibility.Hidden;
        private string apiAuthFileExists = "Ok";

        public string PopupsVersionStatus
        {
            get
            {
                return popupsVersionStatus;
            }
            set
            {
                popupsVersionStatus = value;
                OnPropertyChanged(nameof(PopupsVersionStatus));
            }
        }

        public string TcxRunningStatus
        {
            get
            {
                return tcxRunningStatus;    
            }
            set
            {
                tcxRunningStatus = value;
                OnPropertyChanged(nameof(TcxRunningStatus));
            }
        }

        public string TcxConfigStatus
        {
            get
            {
                return tcxConfigStatus;
            }
            set
            {
                tcxConfigStatus = value;
                OnPropertyChanged(nameof(TcxConfigStatus));
            }
        }

        public string PopupsLicenseStatus
        {
            get
            {
                return popupsLicenseStatus;
            }
            set
            {
                popupsLicenseStatus = value;
                OnPropertyChanged(nameof(PopupsLicenseStatus));
            }
        }

        public string APIAuthFileExists
        {
            get
            {
                return apiAuthFileExists;
            }
            set
            {
                apiAuthFileExists = value;
                OnPropertyChanged(nameof(APIAuthFileExists));
            }
        }

        public Visibility IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// This only reads state and may run any number of times. Most actions call it last so the
        /// bound statuses follow each change.
        /// </summary>
        public void Prepare()
        {
            TcxRunningStatus = Is3CXRunning() ? "Ok" : "Not running";
            TcxConfigStatus = Is3CXConfigPatched() ? "Ok" : "Error";
            PopupsVersionStatus = IsAppInstalled() ? "Ok" : "Not installed";
            APIAuthFileExists = DoesAPIAuthFileExists() ? "Exists" : "Does not exist";
        }

        /// <summary>
        /// Order matters. The manifest and the package are both fetched before anything is removed,
        /// so a failed download leaves the current install untouched. Only then is the app stopped,
        /// its folder deleted and recreated, and the zip extracted. ExtractToDirectory throws if a
        /// target file already exists, which is why the folder is emptied first.
        /// </summary>
        async public Task UpdateApp()
        {

            IsLoading = Visibility.Visible;
            // For example, %TEMP%\popups_package.zip. The same fixed name is reused and
            // overwritten on every update.
            String downloadPath = Path.Combine(Path.GetTempPath(), "popups_package.zip");

            await Task.Run(async () =>
            {
                String path = GetPopupsInstallPath();

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        var xmlString = client.DownloadString(Properties.Settings.Default.UpdateUrl);
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xmlString);

                        // If the manifest has no /item/url element, this is null and the next call
                        // throws before any file is touched.
                        String downloadUrl = GetXmlNodeValue(doc, "/item", "url");
                        client.DownloadFile(downloadUrl, downloadPath);
                    }

                    // The running executable locks its files, so the app is stopped before its
                    // folder is deleted.
                    await KillApp();
                    DeleteAppDir();
                    Directory.CreateDirectory(path);

                    ZipFile.ExtractToDirectory(downloadPath, path);
                }
                finally
                {
                    File.Delete(downloadPath);
                    IsLoading = Visibility.Hidden;
                    Prepare();
                }
            });
        }

        private bool IsUpdateAvailable()
        {
            return false;
        }
        
        /// <summary>
        /// Processes are stopped before the config is edited and the folder deleted. The phone
        /// client is not restarted. The auth file under LocalApplicationData is left in place; only
        /// DeleteAPIAuthFile removes it.
        /// </summary>
        internal async Task Uninstall()
        {
            IsLoading = Visibility.Visible;

            await Kill3CX(); 
            await KillApp();
            Unpatch3CX();
            DeleteAppDir();
            
            IsLoading = Visibility.Hidden;
        }

        private void DeleteAppDir()
        {
            String path = GetPopupsInstallPath();
            if (Directory.Exists(path) )
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// The app files must exist before Patch3CX points the config at the executable. If
        /// UpdateApp throws, patching, starting and RunApp are skipped.
        /// </summary>
        internal async Task InstallPackage()
        {
            IsLoading = Visibility.Visible;

            await Kill3CX();
            await UpdateApp();
            Patch3CX();
            Start3CX();

            RunApp();
            Prepare();
            
            IsLoading = Visibility.Hidden;
        }
        public bool IsAppInstalled()
        {
            return File.Exists(GetAppExecutablePath());
        }

        /// <summary>
        /// This lives in LocalApplicationData, apart from the roaming install folder, so
        /// DeleteAppDir never removes it.
        /// </summary>
        private String GetAPIAuthFilePath()
        {
            String localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            
            String destintionFolderName = "Live.VELRANEX.Popups";
            String destinationFileName = "conf.json";

            return Path.Combine(localApplicationDataPath, destintionFolderName, destinationFileName);
        }

        private bool DoesAPIAuthFileExists()
        {
            return File.Exists(GetAPIAuthFilePath());
        }

        /// <summary>
        /// A missing file does not throw; other failures are ignored. The statuses are refreshed
        /// either way.
        /// </summary>
        public void DeleteAPIAuthFile()
        {
            try
            {
                File.Delete(GetAPIAuthFilePath());
            } catch ( Exception ){}
            Prepare();
        }

        public async void Restart3CX()
        {
            await Kill3CX();
            await Task.Delay(1000);
            Start3CX();
            Prepare();
        }

        internal async void Reconfigure3CX()
        {
            await Kill3CX();
            if (Patch3CX())
            {
                MessageBox.Show("Reconfiguration succeeded!", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Every process with that name is killed and awaited one by one, so callers can edit its
        /// files afterwards. If none are running, only Prepare runs.
        /// </summary>
        public Task Kill3CX()
        {
            return Task.Run(async () =>
            {
                Process[] processes = Process.GetProcessesByName(Get3CXProcessName());

                foreach (Process process in processes)
                {
                    process.Kill();
                    process.WaitForExit();
                    await Task.FromResult<bool>(true);
                }

                Prepare();
            });
         }

        public Task KillApp()
        {
            return Task.Run(async() =>
            {
                Process[] processes = Process.GetProcessesByName(GetAppProcessName());

                foreach (Process process in processes)
                {
                    process.Kill();
                    process.WaitForExit();
                    await Task.FromResult<bool>(true);
                }

                Prepare();
            });
         }

        public void Start3CX()
        {
            Process.Start(Get3CXExecutablePath());
            Prepare();
        }

        public bool Is3CXRunning()
        {
            return Process.GetProcessesByName(Get3CXProcessName()).Length != 0;
        }
        
        public string Get3CXProcessName()
        {
            return "3CXWin8Phone";
        }

        public string Get3CXExecutablePath()
        {
            return Path.Combine("C:\\ProgramData\\3CXPhone for Windows\\PhoneApp", Get3CXProcessName());
        }

        /// <summary>
        /// All four values must equal exactly what Patch3CX writes, with an ordinal comparison that
        /// includes path casing. A missing node compares as null, and a missing or unparsable file
        /// returns false.
        /// </summary>
        public bool Is3CXConfigPatched()
        {
            try
            {
                String filepath = Get3CXConfigPath();

                XmlDocument doc = new XmlDocument();
                doc.Load(filepath);

                return true 
                       && GetXmlNodeValue(doc, "/Accounts/General", "LaunchExternalApplication") == "True"
                       && GetXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationExecutablePath") == GetAppExecutablePath()
                       && GetXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationParameters") == "%CallerNumber%"
                       && GetXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationNotifyWhen") == "0";


            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Patch3CX()
        {
            try
            {
                String filepath = Get3CXConfigPath();

                XmlDocument doc = new XmlDocument();
                doc.Load(filepath);

                ChangeXmlNodeValue(doc, "/Accounts/General", "LaunchExternalApplication", "True");
                ChangeXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationExecutablePath", GetAppExecutablePath());
                ChangeXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationParameters", "%CallerNumber%");
                ChangeXmlNodeValue(doc, "/Accounts/General", "LaunchApplicationNotifyWhen", "0");

                doc.Save(filepath);

                Prepare();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This only switches the launch flag off; the other three values stay. Is3CXConfigPatched
        /// then reports false because of the first check alone.
        /// </summary>
        public bool Unpatch3CX()
        {
            try
            {
                String filepath = Get3CXConfigPath();

                XmlDocument doc = new XmlDocument();
                doc.Load(filepath);

                ChangeXmlNodeValue(doc, "/Accounts/General", "LaunchExternalApplication", "False");

                doc.Save(filepath);

                Prepare();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The node is overwritten if present, otherwise created under elementPath. If elementPath
        /// itself is absent, general is null and AppendChild throws; Patch3CX and Unpatch3CX turn
        /// that into false.
        /// </summary>
        private void ChangeXmlNodeValue(XmlDocument doc, String elementPath, String element, String value)
        {
            XmlNode node = doc.SelectSingleNode(elementPath + "/" + element);
            if (node != null)
            {
                node.InnerText = value;
                return;
            }

            XmlNode general = doc.SelectSingleNode(elementPath);
            XmlElement newElement = doc.CreateElement(element);
            newElement.InnerText = value;
            general.AppendChild(newElement);
        }


        /// <summary>
        /// An absent node gives null, while an empty element gives an empty string.
        /// </summary>
        String GetXmlNodeValue(XmlDocument doc, String elementPath, String element)
        {
            XmlNode node = doc.SelectSingleNode(elementPath + "/" + element);
            if (node != null)
            {
                return node.InnerText;
            }
            
            return null;
        }

        

        public String GetAppVersion()
        {
            // This returns null when the executable is absent.
            if (IsAppInstalled()) { 
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(GetAppExecutablePath());
                return versionInfo.FileVersion;
            }
            return null;
        }

        public String Get3CXConfigPath()
        {
            // For example, %APPDATA%\3CXPhone for Windows\3CXPhone.xml.
            String file = $"3CXPhone for Windows\\3CXPhone.xml";
            return Path.Combine(GetAppDataPath(), file);
        }

        public String GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public bool RunApp()
        {
            if (IsAppInstalled())
            {
                Process.Start(GetAppExecutablePath());
                return true;
            }
            return false;
        }

        private string GetAppExecutableName()
        {
            return GetAppProcessName() + ".exe";
        }

        /// <summary>
        /// This has no ".exe", because GetProcessesByName matches names without the extension.
        /// </summary>
        private String GetAppProcessName()
        {
            return "Live.VELRANEX.Popups";
        }

        private String GetAppExecutablePath()
        {
            return Path.Combine(GetPopupsInstallPath(), GetAppExecutableName());
        }

        /// <summary>
        /// For example, %APPDATA%\Live.VELRANEX.Popups holding Live.VELRANEX.Popups.exe.
        /// </summary>
        private String GetPopupsInstallPath()
        {
            String popupsDirectoryName = "Live.VELRANEX.Popups";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), popupsDirectoryName);
        }
    }
}

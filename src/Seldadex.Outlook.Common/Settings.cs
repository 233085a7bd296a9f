/*
 * Per-user add-in settings, kept in a configuration file and two PNG images in a "My Meeting"
 * folder under the user's roaming application data. LoadFromFile first seeds that folder from
 * embedded resources if the file is missing, then reads each value, decrypts the stored passwords
 * and loads the images. Save writes back into a file that must already exist. Passwords are stored
 * as DPAPI ciphers through Helpers.Encrypt, so only the Windows user who saved them can read them.
 * Images are read through in-memory copies so SaveImages can overwrite their files.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using Seldadex.Outlook.Common.Properties;

namespace Seldadex.Outlook.Common
{
    public class Settings
    {
        #region Properties

        /// <summary>
        /// File names inside the settings folder; the three seeded files also name the embedded
        /// resources they are copied from.
        /// </summary>
        private const string IconImageFileName = "icon.png";
        private const string LogoImageFileName = "logo.png";
        private const string SettingsFileName = "Settings.xml";
        private const string SettingsFolderName = "My Meeting";
        private const string LogFileName = "AddIn.log";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public string UserName { get; set; }
        public SecureString Password { get; set; }
        public string Name { get; set; }
        public string SupportEmail { get; set; }
        public string SupportWeb { get; set; }
        public Image Logo { get; private set; }
        public Image Icon { get; private set; }
        public string TermsOfService { get; set; }
        public string InvitationText { get; set; }
        
        // The current version is the same as the major plugin version
        public int CurrentVersion
        {
            get
            {
                // GetCallingAssembly returns the assembly of the code reading this property, so
                // the major version is that caller's, not necessarily this library's.
                return Assembly.GetCallingAssembly().GetName().Version.Major;
            }
        }

        public bool UseProxy { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string VideoMeetingRoomName { get; set; }
        public string ServiceUrl { get; set; }
        #endregion

        /// <summary>
        /// A null or empty user name counts as no account configured.
        /// </summary>
        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(UserName); }
        }

        /// <summary>
        /// Each key written must already exist in appSettings, since the indexer's result is
        /// dereferenced directly. Password must be non-null, and ServiceUrl is never written. Proxy
        /// fields are written only when UseProxy is true; otherwise earlier proxy values stay in
        /// the file.
        /// </summary>
        public void Save()
        {
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = GetConfigFilePath() };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            if (config.HasFile)
            {
                config.AppSettings.Settings["TermsOfService"].Value = TermsOfService;
                config.AppSettings.Settings["SupportWeb"].Value = SupportWeb;
                config.AppSettings.Settings["SupportEmail"].Value = SupportEmail;
                config.AppSettings.Settings["Name"].Value = Name;
                config.AppSettings.Settings["UserName"].Value = UserName;
                // The SecureString is turned into a plain string just long enough for
                // Helpers.Encrypt to store it as a Base64 DPAPI cipher.
                config.AppSettings.Settings["Password"].Value = Helpers.ToOrdinaryString(Password).Encrypt();
                config.AppSettings.Settings["InvitationText"].Value = InvitationText;
                config.AppSettings.Settings["Name"].Value = Name;
                config.AppSettings.Settings["UseProxy"].Value = UseProxy.ToString();
                config.AppSettings.Settings["VideoMeetingRoomName"].Value = VideoMeetingRoomName;
                
                if (UseProxy)
                {
                    config.AppSettings.Settings["ProxyAddress"].Value = ProxyAddress;
                    config.AppSettings.Settings["ProxyPort"].Value = ProxyPort.ToString(CultureInfo.InvariantCulture);
                    config.AppSettings.Settings["ProxyUserName"].Value = ProxyUserName;
                    // Encrypt passes the value to Encoding.GetBytes, which throws on null, so
                    // ProxyPassword must be set whenever UseProxy is true.
                    config.AppSettings.Settings["ProxyPassword"].Value = ProxyPassword.Encrypt();
                }

                config.Save();
            }
            else
            {
                throw new InvalidOperationException("Configuration file not found");
            }
        }


        /// <summary>
        /// Must run before values or images are used; throws InvalidOperationException when seeding
        /// still left no configuration file.
        /// </summary>
        public void LoadFromFile()
        {
            // Seeding first lets the first run for a new Windows user succeed with the embedded
            // defaults.
            CreateFilesForUserWhenAbsent();

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = GetConfigFilePath() };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            if (config.HasFile)
            {
                TermsOfService = config.AppSettings.Settings["TermsOfService"].Value;
                SupportEmail = config.AppSettings.Settings["SupportEmail"].Value;
                SupportWeb = config.AppSettings.Settings["SupportWeb"].Value;
                Name = config.AppSettings.Settings["Name"].Value;
                UserName = config.AppSettings.Settings["UserName"].Value;
                VideoMeetingRoomName = config.AppSettings.Settings["VideoMeetingRoomName"].Value;
                ServiceUrl = config.AppSettings.Settings["ServiceUrl"].Value;

                // A missing UseProxy key leaves the proxy properties as they were. A present one
                // must be "true" or "false" in any case, or bool.Parse throws.
                if (config.AppSettings.Settings["UseProxy"] != null && config.AppSettings.Settings["UseProxy"].Value != null)
                {
                    UseProxy = bool.Parse(config.AppSettings.Settings["UseProxy"].Value);
                    if (UseProxy)
                    {
                        ProxyAddress = config.AppSettings.Settings["ProxyAddress"].Value;
                        // Convert.ToInt32 turns a null value into 0 and throws FormatException on
                        // non-numeric text.
                        ProxyPort = Convert.ToInt32(config.AppSettings.Settings["ProxyPort"].Value);
                        ProxyUserName = config.AppSettings.Settings["ProxyUserName"].Value;
                        try
                        {
                            ProxyPassword = config.AppSettings.Settings["ProxyPassword"].Value.Decrypt();
                        }
                        catch (CryptographicException cex)
                        {
                            Logger.ErrorException("Cannot decrypt proxy password", cex);
                            ProxyPassword = string.Empty;
                        }
                    }
                }

                try
                {
                    // Only CryptographicException is caught, so a stored value that is not Base64
                    // still throws FormatException from Decrypt.
                    Password = config.AppSettings.Settings["Password"].Value.Decrypt().ToSecureString();
                }
                catch (CryptographicException cex)
                {
                    Logger.ErrorException("Cannot decrypt password", cex);
                    Password = string.Empty.ToSecureString();
                }

                InvitationText = config.AppSettings.Settings["InvitationText"].Value;
                

                // Images load last, from files seeded above or written by SaveImages.
                LoadImages();

            }
            else
            {
                throw new InvalidOperationException("Configuration file not found");
            }
        }

        /// <summary>
        /// Seeding depends on the configuration file alone: when it is missing, the logo and icon
        /// are rewritten as well, replacing any existing copies.
        /// </summary>
        private void CreateFilesForUserWhenAbsent()
        {
            if (!File.Exists(GetConfigFilePath()))
            {
                CopyFileFromResource(SettingsFileName);
                CopyFileFromResource(LogoImageFileName);
                CopyFileFromResource(IconImageFileName);

                Logger.Info("Files have been successfully copied for current user");
            }
        }

        private void CopyFileFromResource(string fileName)
        {
            try
            {
                Logger.Info("Copying file from resource: " + fileName);
                // Example: with this class in Seldadex.Outlook.Common, "icon.png" maps to the
                // resource "Seldadex.Outlook.Common.Resources.icon.png".
                var resourcePrefix = GetType().Namespace + @".Resources.";
                var resourceName = resourcePrefix + fileName;
                var destinationFile = Path.Combine(GetConfigFileFolder(), fileName);
                var destinationFolder = Path.GetDirectoryName(destinationFile);

                // Directory.CreateDirectory changes nothing when the folder already exists.
                if (!Directory.Exists(destinationFile))
                {
                    Logger.Info("Creating folder for settings: " + destinationFolder);
                    Directory.CreateDirectory(destinationFolder);
                }
                // FileMode.Create truncates an existing file, so seeding overwrites it.
                using (var outputStream = new FileStream(destinationFile, FileMode.Create))
                {
                    Assembly
                        .GetExecutingAssembly()
                        .GetManifestResourceStream(resourceName)
                        .CopyTo(outputStream);
                }
            }
            catch (IOException ioException)
            {
                // Only IOException is caught and logged, so one failed copy does not stop the
                // others; LoadFromFile then checks whether the configuration file exists.
                Logger.ErrorException("Cannot copy file from resource", ioException);
            }
        }

        private void LoadImages()
        {
            // Image.FromStream keeps reading its stream for the image's lifetime, so each file is
            // first copied to memory. The file handle then closes, which lets SaveImages overwrite
            // the file later.
            Logo = Image.FromStream(GetStreamForImage(LogoImagePath));
            Icon = Image.FromStream(GetStreamForImage(IconImagePath));
        }

        private Stream GetStreamForImage(string fileName)
        {
            // The using block closes the file once copied; the rewound MemoryStream is handed to
            // the Image and stays with it.
            using (var inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var outputStream = new MemoryStream();
                inputStream.CopyTo(outputStream);
                outputStream.Seek(0,SeekOrigin.Begin);
                return outputStream;
            }
        }

        /// <summary>
        /// The logo is stored as given and the icon is first shrunk by
        /// Helpers.ResizeImageToRibbonIcon; both are saved as PNG and reloaded so Logo and Icon
        /// match the files.
        /// </summary>
        public void SaveImages(Image logoImage, Image iconImage)
        {
            logoImage.Save(LogoImagePath, ImageFormat.Png);
            
            using (var ribbonIcon = Helpers.ResizeImageToRibbonIcon(iconImage))
            {
                ribbonIcon.Save(IconImagePath, ImageFormat.Png);
            }

            LoadImages();
        }

        private static string GetConfigFilePath()
        {
            return Path.Combine(GetConfigFileFolder(), SettingsFileName);
        }

        /// <summary>
        /// Uses the current Windows user's roaming application data folder plus "My Meeting", so
        /// each path here is per user.
        /// </summary>
        private static string GetConfigFileFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                SettingsFolderName);
        }

        private string LogoImagePath
        {
            get { return Path.Combine(GetConfigFileFolder(), LogoImageFileName); }
        }

        private string IconImagePath
        {
            get { return Path.Combine(GetConfigFileFolder(), IconImageFileName); }
        }

        /// <summary>
        /// Lies in the same per-user folder as the settings file and images.
        /// </summary>
        public string LogFilePath
        {
            get { return Path.Combine(GetConfigFileFolder(), LogFileName); }
        }
    }
}

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using log4net;
using System.Collections.Generic;

namespace ixverio
{
    public class sollaDorConfig
    {
        static private sollaDorConfig _current = new sollaDorConfig();

        public string RestUrl { get; set; }
        public string PreviewUrl { get; set; }

        // Set by the login control to allow proxy setup
        // If we don't have some proxy settings, then the Login control
        // will not be displayed. It is assumed that if we have previously
        // logged in successfully, then the configuration will be OK for all
        // subsequent tool use
        // 1.76: key added
        public ProxyDetails Proxy { get; set; }

        // 3.0: Store hidden messages for this machine
        public List<int> HiddenMessages { get; set; } = new List<int>();

        // The add-in's settings
        public bool RememberMe { get; set; }
        public string UserName { get; set; }
        public bool SSOEnabled { get; set; }
        public bool PauseUpdatesOnStartup { get; set; }
        public bool ClearValuesOnOpen { get; set; }
        public bool FullColorDefault { get; set; }
        public bool SingleCellNag { get; set; } = true;
        public bool SharedRangeNag { get; set; } = true;
        public bool PushPullNewPage { get; set; }
        public bool LogoutNag { get; set; } = true;
        // seconds
        public int MinLiveChartInterval { get; set; } = 30;

        /// <summary>
        /// The server the add-in logs in to, as the host of RestUrl.
        /// </summary>
        public string GetEnvironmentText()
        {
            Uri uri;
            return Uri.TryCreate(RestUrl, UriKind.Absolute, out uri) ? uri.Host : RestUrl;
        }

        /// <summary>
        /// User info and fragment are dropped from the REST URL before the SSO path is appended.
        /// </summary>
        public string GetSSOLoginUrl()
        {
            return new Uri(RestUrl).GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.UriEscaped)
                + Properties.Resources.IDS_URL_SSO_LOGIN;
        }

        public static sollaDorConfig Current { get { return _current; } private set { _current = value; } }

        public static void Load()
        {
            try
            {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(FilePath);
                XmlSerializer Serializer = new XmlSerializer(typeof(sollaDorConfig));

                using (MemoryStream Stream = new MemoryStream())
                {
                    try
                    {
                        EncryptionHelper.Decrypt(Doc);
                    }
                    catch (XmlException)
                    {
                    }

                    Doc.Save(Stream);
                    Stream.Seek(0, SeekOrigin.Begin);

                    Current = Serializer.Deserialize(Stream) as sollaDorConfig;
                }
            }
            catch (Exception Err)
            {
                Current = new sollaDorConfig();
                log.Error(Err);
            }
        }

        public static void Store(sollaDorConfig newConfig)
        {
            try
            {
                XmlSerializer Serializer = new XmlSerializer(typeof(sollaDorConfig));

                // Then serialize the Settings into an unencrypted Memory Stream
                using (MemoryStream Stream = new MemoryStream())
                {
                    Serializer.Serialize(Stream, newConfig);
                    Stream.Seek(0, SeekOrigin.Begin);

                    // Create an unencrypted doc from the memory stream
                    XmlDocument Doc = new XmlDocument();
                    Doc.Load(Stream);

                    // Encrypt the password and save the file
                    try
                    {
                        EncryptionHelper.Encrypt(Doc, "Password");
                    }
                    catch (XmlException)
                    {
                    }

                    Doc.Save(FilePath);
                    Current = newConfig;
                }
            }
            catch (Exception Err)
            {
                // The settings stay in use for this session even though they were not saved.
                Current = newConfig;
                log.Error(Err);
            }
        }

        public static string RWFolderPath
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                string configFolder = Path.GetDirectoryName(path);

                string filePath = configFolder + "\\ixveRioRWAccess.config";
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    FileStream stream = File.OpenRead(filePath);
                    System.Xml.XmlReaderSettings settings = new XmlReaderSettings();
                    settings.XmlResolver = null;
                    settings.CloseInput = true;

                    using (XmlReader reader = XmlReader.Create(stream, settings))
                    {
                        doc.Load(reader);
                    }

                    XmlNode folderLocation = doc.SelectSingleNode("RWFolderConfig/FolderLocation");
                    string rwFolderPath = folderLocation.InnerText;

                    return (String.IsNullOrEmpty(rwFolderPath) ? configFolder : rwFolderPath);
                }
                catch (Exception exc)
                {
                    log.Error(exc);
                }

                return configFolder;
            }
        }

        private static string FilePath
        {
            get
            {
                return RWFolderPath + "\\sollaDor.config";
            }
        }

        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}

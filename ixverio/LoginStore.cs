/*
 * Keeps the signed-in user name with access and refresh tokens in Login.config, inside the folder
 * given by sollaDorConfig.RWFolderPath. The whole root element is DPAPI-encrypted and renamed
 * through EncryptionHelper. NewTokens saves the store on every call. Save only logs failures, and
 * Load returns null instead of a store when the file is missing or cannot be read.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using log4net;

namespace ixverio
{
    public class LoginStore : IXmlSerializable
    {
        internal string userName { get; private set; }
        internal string RefreshToken { get; private set; }
        internal string AccessToken { get; private set; }

        public LoginStore()
        {
        }

        public LoginStore(string user)
        {
            this.userName = user;
        }

        /// <summary>
        /// A null refresh token also clears the user name, so the saved store no longer names a
        /// user; the store is written out on every call.
        /// </summary>
        internal void NewTokens(string accessToken, string refreshToken)
        {
            this.RefreshToken = refreshToken;
            this.AccessToken = accessToken;
            if (refreshToken == null)
            {
                userName = null;
            }
            Save(this);
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Null values are written as empty attributes and come back as empty strings, which Valid
        /// treats the same as missing.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Login");
            writer.WriteAttributeString("UserName", this.userName);
            writer.WriteAttributeString("AccessToken", this.AccessToken);
            writer.WriteAttributeString("RefreshToken", this.RefreshToken);
            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "LoginStore")
            {
                if (reader.ReadToDescendant("Login"))
                {
                    // If the file has several Login elements, the last one read wins.
                    while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Login")
                    {
                        this.userName = reader["UserName"];
                        this.AccessToken = reader["AccessToken"];
                        this.RefreshToken = reader["RefreshToken"];                        
                        reader.Read();
                    }
                }
                reader.Read();
            }
        }

        private static void Save(LoginStore store)
        {
            try
            {
                XmlSerializer Serializer = new XmlSerializer(typeof(LoginStore));

                // First serialize the Settings into an UnEncrypted Memory Stream
                using (MemoryStream UnEncryptedStream = new MemoryStream())
                {
                    Serializer.Serialize(UnEncryptedStream, store);

                    // Then Load the Document and Encrypt the Settings element contents
                    UnEncryptedStream.Seek(0, SeekOrigin.Begin);
                    XmlDocument Doc = new XmlDocument();
                    Doc.Load(UnEncryptedStream);

                    // 1.70: obfuscate name to discourage discovery of keys file contents
                    EncryptionHelper.Encrypt(Doc, "LoginStore");

                    // Finally save the encrypted document to the Settings file
                    Doc.Save(FilePath());
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Callers must handle null, which is returned when the file is missing, the decryption
        /// fails or the XML cannot be deserialized.
        /// </summary>
        public static LoginStore Load()
        {
            LoginStore store = null;
            try
            {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(FilePath());
                XmlSerializer Serializer = new XmlSerializer(typeof(LoginStore));

                using (MemoryStream UnEncryptedStream = new MemoryStream())
                {

                    // With no name given, Decrypt finds the renamed root and restores the
                    // LoginStore element before deserializing.
                    EncryptionHelper.Decrypt(Doc);
                    Doc.Save(UnEncryptedStream);

                    UnEncryptedStream.Seek(0, SeekOrigin.Begin);
                    store = Serializer.Deserialize(UnEncryptedStream) as LoginStore;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return store;
        }

        private static string FilePath()
        {
            return String.Format("{0}\\Login.config", sollaDorConfig.RWFolderPath);
        }

        public bool Valid
        {
            get
            {
                // Both tokens must be non-empty; an access token without a refresh token does not
                // count.
                return (!String.IsNullOrEmpty(this.AccessToken) && !String.IsNullOrEmpty(this.RefreshToken));
            }
        }

        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}

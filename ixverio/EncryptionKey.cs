/*
 * Holds named keys derived from passphrases and saves them per folder to an encrypted file next to
 * the assembly. Setting an EncryptionKey's passphrase always recomputes its 32-byte SHA-256 key.
 * KeyCollection maps names to keys and, unless told not to, saves its owning store after each
 * change, so it needs the back-reference that the store's constructor sets. EncryptionKeyStore is
 * written through XmlSerializer, which calls WriteXml and ReadXml, and the root element is then
 * DPAPI-encrypted and renamed by EncryptionHelper. When the file cannot be read, Load makes a copy
 * of it and returns an empty store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using ixverio.Properties;
using log4net;

namespace ixverio
{
    public class EncryptionKey
    {
        /// <summary>
        /// A single hasher shared by every key instance.
        /// </summary>
        static private SHA256 _sha256 = SHA256.Create();

        string _passphrase;

        public EncryptionKey(string name, string passphrase)
        {
            this.Name = name;
            this.Passphrase = passphrase;
        }

        public string Name { get; set; }

        /// <summary>
        /// The setter rehashes on every assignment, so Key always matches the current passphrase. A
        /// null passphrase throws inside Encoding.GetBytes, so a Key element without a Passphrase
        /// attribute makes ReadXml fail.
        /// </summary>
        public string Passphrase
        {
            get { return _passphrase; }
            set
            {
                _passphrase = value;
                Key = GenerateKey(_passphrase);
            }
        }

        /// <summary>
        /// This 32-byte hash is used directly as the AES key by EncryptionHelper's JSON methods.
        /// </summary>
        internal byte[] Key { get; private set; }

        private byte[] GenerateKey(string passphrase)
        {    
            return _sha256.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
        }
    }

    public class KeyCollection : IEnumerable<EncryptionKey>
    {
        /// <summary>
        /// Back-reference to the owning store; the store's constructor sets it, and Save uses it
        /// for the Folder and the file path.
        /// </summary>
        internal EncryptionKeyStore Store { get; set; }

        /// <summary>
        /// Keyed by key name with the default ordinal comparer, so names that differ only in letter
        /// case are separate entries.
        /// </summary>
        IDictionary<string, EncryptionKey> KeyMap = new Dictionary<string, EncryptionKey>();

        public IEnumerator<EncryptionKey> GetEnumerator()
        {
            return KeyMap.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate name before any save. ReadXml passes save false so
        /// that loading keys does not rewrite the file for each one.
        /// </summary>
        public void Add(EncryptionKey key, bool save = true)
        {
            KeyMap.Add(key.Name, key);
            if (save)
            {
                EncryptionKeyStore.Save(Store);
            }
        }

        /// <summary>
        /// Removing a name that is not present changes nothing, but the store is still saved when
        /// save is true.
        /// </summary>
        public void Delete(string keyName, bool save = true)
        {
            KeyMap.Remove(keyName);
            if (save)
            {
                EncryptionKeyStore.Save(Store);
            }
        }

        /// <summary>
        /// Returns null when the name is not found, and EncryptJson depends on that.
        /// </summary>
        public EncryptionKey GetByName(string keyName)
        {
            EncryptionKey key = null;
            KeyMap.TryGetValue(keyName, out key);
            return key;
        }

        /// <summary>
        /// Adds or replaces the entry under keyName; the name written to the file later is
        /// key.Name.
        /// </summary>
        public void Update(string keyName, EncryptionKey key, bool save = true)
        {
            KeyMap[keyName] = key;
            if (save)
            {
                EncryptionKeyStore.Save(Store);
            }
        }
    }

    public class EncryptionKeyStore : IXmlSerializable
    {
        KeyCollection _keys = new KeyCollection();

        public EncryptionKeyStore()
        {
            this.Keys.Store = this;
        }

        public Folder Folder { get; internal set; }

        internal KeyCollection Keys
        {
            get { return _keys;}
            private set { _keys= value; }
        }

        internal static void Save(EncryptionKeyStore store)
        {
            try
	        {
                // Serializing calls WriteXml inside a root element named EncryptionKeyStore, which
                // is the element name passed to Encrypt below.
                XmlSerializer Serializer = new XmlSerializer(typeof(EncryptionKeyStore));

                // First serialize the Store into an UnEncrypted Memory Stream
                using (MemoryStream UnEncryptedStream = new MemoryStream())
                {
                    // WriteXml reads store.Folder.Name, so a store without a Folder throws here;
                    // the catch logs the error and rethrows it.
                    Serializer.Serialize(UnEncryptedStream, store);

                    // Then Load the Document and Encrypt the Store element contents
                    UnEncryptedStream.Seek(0, SeekOrigin.Begin);
                    XmlDocument Doc = new XmlDocument();
                    Doc.Load(UnEncryptedStream);

                    // obfuscate name to discourage discovery of keys file contents
                    EncryptionHelper.Encrypt(Doc, "EncryptionKeyStore");

                    // Finally save the encrypted document to the Store file
                    Doc.Save(FilePath(store.Folder));
                }
	        }
	        catch (Exception ex)
	        {
                log.Info(ex.Message);
                // Rethrowing lets callers of Add, Delete and Update see that the save failed.
                throw;
	        }
        }

        internal static EncryptionKeyStore Load(Folder folder)
        {
            EncryptionKeyStore store = null;
            try
	        {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(FilePath(folder));
                XmlSerializer Serializer = new XmlSerializer(typeof(EncryptionKeyStore));

                // Decrypt into an UnEncrypted Memory Stream
                using (MemoryStream UnEncryptedStream = new MemoryStream())
                {
                    // With no name given, Decrypt finds the renamed root, restores the
                    // EncryptionKeyStore name and decrypts its contents, so the serializer can
                    // read them.
                    EncryptionHelper.Decrypt(Doc);
                    Doc.Save(UnEncryptedStream);

                    UnEncryptedStream.Seek(0, SeekOrigin.Begin);
                    store = Serializer.Deserialize(UnEncryptedStream) as EncryptionKeyStore;
                    // Folder comes from the argument, not from the file: ReadXml reads the Folder
                    // element's Name attribute but stores nothing from it.
                    store.Folder = folder;
                }
	        }
	        catch (Exception ex)
	        {
                log.Info(ex.Message);
                // A keys file that cannot be read is kept aside, so saving the new empty store
                // does not overwrite its keys.
                string path = FilePath(folder);
                if (File.Exists(path))
                    File.Copy(path, path + ".unreadable", true);
                store = new EncryptionKeyStore();
                store.Folder = folder;
	        }

            return store;
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            // Layout is one Folder element with a Name attribute and one Key element per key with
            // Name and Passphrase attributes; the passphrases are protected only by the outer
            // DPAPI encryption.
            writer.WriteStartElement("Folder");
            writer.WriteAttributeString("Name", this.Folder.Name);
            foreach (EncryptionKey key in _keys)
            {
                writer.WriteStartElement("Key");
                writer.WriteAttributeString("Name", key.Name);
                writer.WriteAttributeString("Passphrase", key.Passphrase);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            // ReadXml has to consume the whole root element: it goes down to the Folder elements,
            // loops over them and their Key children, and reads past each end tag.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "EncryptionKeyStore")
            {
                if (reader.ReadToDescendant("Folder"))
                {
                    while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Folder")
                    {
                        string folderName = reader["Name"];
                        if (reader.ReadToDescendant("Key"))
                        {
                            while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Key")
                            {
                                string name = reader["Name"];
                                string passphrase = reader["Passphrase"];
                                EncryptionKey key = new EncryptionKey(name, passphrase);
                                this.Keys.Add(key, false);
                                // Key elements have no content, so Read moves to the next sibling
                                // or to the Folder end tag; MoveToContent skips the whitespace in
                                // between.
                                reader.Read();
                            }
                        }
                        reader.Read();
                    }
                }
                // Reads past the root's end tag so the serializer continues after this element.
                reader.Read();
            }
        }

        private static string FilePath(Folder folder)
        {
            // CodeBase is a file URI for the assembly; unescaping turns entries such as "%20" back
            // into spaces. Example: folder "Sales" gives "<assembly folder>\Sales.keys".
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            string path = Uri.UnescapeDataString(uri.Path);

            return String.Format("{0}\\{1}.keys", System.IO.Path.GetDirectoryName(path), folder.Name);
        }

        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}

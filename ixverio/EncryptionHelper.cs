/*
 * Protects XML element contents with Windows DPAPI for the current user, and encrypts or decrypts
 * JSON text with AES keys from a page's folder. Encrypt replaces an element's inner XML with
 * Base64 cipher text and, by default, renames the element to a fixed resource name, keeping the
 * real name in a protected child element. Decrypt undoes this and, when given no name, looks for
 * the renamed element. EncryptJson puts the 16-byte IV in front of the cipher text before Base64
 * encoding, and DecryptJson splits it off again; both return null when the AES step throws.
 */
using System;
using System.Text;
using System.Windows;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using ixverio.Properties;

namespace ixverio
{
    internal static class EncryptionHelper
    {
        internal static void Encrypt(XmlDocument Doc, string elementName, bool obfuscateElementName = true)
        {
            // The renamed form of an element uses this name, so an element already called this
            // would be mistaken for an encrypted one by Decrypt.
            if (elementName == Resources.IDS_OBFUSCATED_ELEMENT_NAME)
            {
                throw new XmlException("The specified element name is reserved");
            }

            // Only the first element with this tag in the whole document is used; the indexer
            // yields null when there is none, which the check below turns into an exception.
            var element = Doc.GetElementsByTagName(elementName)[0] as XmlElement;
            if (element == null)
            {
                throw new XmlException("The specified element was not found");
            }

            // Decrypt must pass the same entropy bytes to Unprotect, and CurrentUser scope means
            // only the same Windows user can decrypt the result.
            byte[] entropy = System.Text.Encoding.UTF8.GetBytes(Resources.IDS_ENTROPY_VALUE);
            byte[] cypherData = ProtectedData.Protect(Encoding.UTF8.GetBytes(element.InnerXml), entropy, DataProtectionScope.CurrentUser);
            // After this the element holds a single text node with the Base64 cipher text.
            element.InnerXml = Convert.ToBase64String(cypherData);

            if (obfuscateElementName)
            {
                XmlElement newElement = Doc.CreateElement(Resources.IDS_OBFUSCATED_ELEMENT_NAME);

                // The cloned children are just that Base64 text node; the protected name element
                // is appended after it, so Decrypt can remove it and read the text alone.
                foreach (XmlNode node in element.ChildNodes)
                {
                    newElement.AppendChild(node.CloneNode(true));
                }

                // The renamed element takes the original's place under the same parent, even when
                // the original is the document root.
                element.ParentNode.ReplaceChild(newElement, element);

                XmlElement nameElement = Doc.CreateElement(Resources.IDS_PROTECTED_ELEMENT_ID);
                // The original name is protected as well, so the saved XML shows neither the
                // contents nor the element's real name.
                nameElement.InnerXml = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(elementName), entropy, DataProtectionScope.CurrentUser));
                newElement.AppendChild(nameElement);
            }
        }

        internal static void Decrypt(XmlDocument Doc, string elementName = null)
        {
            byte[] entropy = System.Text.Encoding.UTF8.GetBytes(Resources.IDS_ENTROPY_VALUE);

            // Null means the element was saved in renamed form, so Decrypt first has to recover
            // its real name.
            if (elementName == null)
            {
                elementName = Resources.IDS_OBFUSCATED_ELEMENT_NAME;
            }

            var element = Doc.GetElementsByTagName(elementName)[0] as XmlElement;
            if (element == null)
            {
                throw new XmlException("The Encrypted Data element was not found.");
            }

            string data = element.InnerXml;

            // Only the renamed form carries a protected name child; when a caller passes a real
            // element name, the code goes straight to decrypting its inner XML.
            if (elementName == Resources.IDS_OBFUSCATED_ELEMENT_NAME)
            {
                // The name element is taken as the first one with this tag anywhere in the
                // document, not only inside the renamed element.
                var nameElement = Doc.GetElementsByTagName(Resources.IDS_PROTECTED_ELEMENT_ID)[0] as XmlElement;
                if (nameElement == null)
                {
                    throw new XmlException("The name element was not found.");
                }

                byte[] nameBase64 = Convert.FromBase64String(nameElement.InnerXml);
                elementName = Encoding.UTF8.GetString(ProtectedData.Unprotect(nameBase64, entropy, DataProtectionScope.CurrentUser));
                XmlElement newElement = Doc.CreateElement(elementName);

                foreach (XmlNode node in element.ChildNodes)
                {
                    newElement.AppendChild(node.CloneNode(true));
                }

                // Removing the name element from the old element leaves only the Base64 text, so
                // the data is read again. Its clone in the new element disappears when the
                // decrypted content replaces that element's inner XML below.
                element.RemoveChild(nameElement);
                data = element.InnerXml;

                element.ParentNode.ReplaceChild(newElement, element);
                element = newElement;
            }

            byte[] contentBase64 = Convert.FromBase64String(data);
            byte[] contentBinary = ProtectedData.Unprotect(contentBase64, entropy, DataProtectionScope.CurrentUser);
            string content = Encoding.UTF8.GetString(contentBinary);
            // Assigning InnerXml parses the decrypted text, so the element gets back its original
            // child nodes.
            element.InnerXml = content;
        }

        internal static string EncryptJson(string cellJson, Page page)
        {
            byte[] content = null;
            string base64Content = null;

            // The key is looked up by the page's key name in its folder's collection; if it is
            // missing, the exception message includes both the key name and the folder name.
            EncryptionKey key = page.Folder.Keys.GetByName(page.EncryptionKeyName);
            if (key == null)
            {
                throw new Exception(String.Format(Resources.IDS_ERROR_ENCRYPTION_FAILED, page.EncryptionKeyName, page.Folder.Name));
            }

            try
            {
                // Aes.Create makes a new random IV for each call. The key is the 32-byte SHA-256
                // hash from EncryptionKey, so this is AES-256.
                using (Aes AesAlg = Aes.Create())
                {
                    AesAlg.Key = key.Key;
                    ICryptoTransform encryptor = AesAlg.CreateEncryptor(AesAlg.Key, AesAlg.IV);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Disposing the writer and the CryptoStream writes out the final padded
                        // block, and this must happen before ms.ToArray reads the buffer.
                        using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter sw = new StreamWriter(cryptoStream))
                        {
                            sw.Write(cellJson);
                        }

                        content = ms.ToArray();
                    }

                    // prepend with IV
                    byte[] contentWithIV = new byte[content.Length + 16];
                    // Example: 48 bytes of cipher text become a 64-byte array, with the IV in
                    // bytes 0 to 15 and the cipher text from byte 16 on.
                    AesAlg.IV.CopyTo(contentWithIV, 0);
                    content.CopyTo(contentWithIV, 16);
                    content = contentWithIV;

                    base64Content = Convert.ToBase64String(content);
                }
            }
            catch
            {
            }

            // Stays null if any step inside the try threw, because the catch does nothing.
            return base64Content;
        }

        internal static string DecryptJson(string base64Content, EncryptionKey key)
        {
            // Base64 decoding and the IV split run outside the try, so malformed or too-short
            // input (under 16 bytes) throws to the caller instead of returning null.
            byte[] content = Convert.FromBase64String(base64Content);

            // strip off IV prepended during encryption
            byte[] IV = new byte[16];
            Array.Copy(content, IV, 16);
            // Example: a 64-byte payload leaves a 48-byte cipher text after the 16-byte IV.
            byte[] newContent = new byte[content.Length - 16];
            Array.Copy(content, 16, newContent, 0, content.Length - 16);

            content = newContent;
            string json = null;

            try 
	        {	        
                using (Aes AesAlg = Aes.Create())
                {
                    AesAlg.Key = key.Key;
                    AesAlg.IV = IV;

                    ICryptoTransform decryptor = AesAlg.CreateDecryptor(AesAlg.Key, AesAlg.IV);

                    using (MemoryStream ms = new MemoryStream(content))
                    using (CryptoStream cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader = new StreamReader(cryptoStream))
                    {
                        // A wrong key or damaged data normally fails while the padding is removed;
                        // the catch below swallows that and the method returns null.
                        json = reader.ReadToEnd();
                    }
                }                
	        }
	        catch
	        {
	        }

            return json;
        }
    }
}

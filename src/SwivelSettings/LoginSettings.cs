using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SwivelSettings {
    /// <summary>
    /// The login settings: read from the embedded storage (LoginSettings.xml) or the legacy
    /// AuthenticationManager storage (AuthenticationManager.xml) in the program's folder, updated
    /// from settings files and written to XML, each value encrypted where asked.
    /// </summary>
    public class LoginSettings {
        private const string EMBEDDED_STORAGE = "LoginSettings.xml";
        private const string LEGACY_STORAGE = "AuthenticationManager.xml";
        private const string TRUSTED_USER_LIST = "TrustedUserList";
        private static readonly byte[] KEY = Encoding.ASCII.GetBytes("SwivelSettings.LoginSettings.Key");
        public static LoginSettings Instance { get; } = new LoginSettings();
        public List<string> TrustedUserList { get; private set; }
        public bool Legacy { get; private set; }
        private LoginSettings() {
        }
        private static string StoragePath(string name) {
            return AppDomain.CurrentDomain.BaseDirectory + name;
        }
        public void GetSavedEncryptedSettings() {
            Legacy = !File.Exists(StoragePath(EMBEDDED_STORAGE));
            var path = StoragePath(Legacy ? LEGACY_STORAGE : EMBEDDED_STORAGE);
            if (File.Exists(path)) {
                UpdateFromFile(path);
            }
        }
        public void Save() {
            SaveToFile(StoragePath(EMBEDDED_STORAGE), encrypted:true, migrate:false);
        }

        /// <summary>
        /// Applies each value that the file sets; the whole file is read before any value
        /// changes, so a file that fails leaves the settings as they were.
        /// </summary>
        public void UpdateFromFile(string path) {
            var root = XDocument.Load(path).Root;
            var encrypted = (string)root.Attribute("Encrypted") == "true";
            var element = root.Element(TRUSTED_USER_LIST);
            if (element != null) {
                var value = encrypted ? Decrypt(element.Value) : element.Value;
                TrustedUserList = value.Length == 0 ? new List<string>() : value.Split(',').ToList();
            }
        }
        public void SaveToFile(string path, bool encrypted, bool migrate) {
            var root = new XElement("LoginSettings", new XAttribute("Encrypted", encrypted), new XAttribute("Migrate", migrate));
            if (TrustedUserList != null) {
                var value = string.Join(",", TrustedUserList);
                root.Add(new XElement(TRUSTED_USER_LIST, encrypted ? Encrypt(value) : value));
            }

            root.Save(path);
        }

        // AES with a fresh IV written before the cipher text, the whole as Base64 text.
        private static string Encrypt(string value) {
            using (var aes = Aes.Create()) {
                aes.Key = KEY;
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }
        private static string Decrypt(string value) {
            var bytes = Convert.FromBase64String(value);
            using (var aes = Aes.Create()) {
                aes.Key = KEY;
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
            }
        }
    }
}

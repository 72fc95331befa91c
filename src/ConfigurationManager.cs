/*
 * Loads one shared XML settings document from a file and answers password lookups against its
 * Password elements by matching Key and User attributes. Initialize must run before
 * PasswordForKey; until then the document is empty, so every lookup throws.
 */
namespace ElredorEPLibrary
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Reads the batch facility's settings file, which holds a Password element for each key and
    /// user.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Created when the type is first used; every caller shares this instance and the document
        /// it loaded.
        /// </summary>
        private static readonly ConfigurationManager instance = new ConfigurationManager();

        private readonly XmlDocument settings = new XmlDocument();

        public static ConfigurationManager Instance
        {
            get
            {
                return instance;
            }
        }

        public void Initialize(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                this.settings.Load(stream);
            }
        }

        public string PasswordForKey(string key, string user)
        {
            // Elements are scanned in document order, so the first one whose Key and User both
            // match exactly wins.
            foreach (XmlElement entry in this.settings.GetElementsByTagName("Password"))
            {
                if (entry.GetAttribute("Key") == key && entry.GetAttribute("User") == user)
                {
                    return entry.InnerText;
                }
            }

            // Thrown both when no element matches and when no document has been loaded.
            throw new ArgumentException(string.Format("No password is stored for key {0} in the configuration file", key));
        }
    }
}

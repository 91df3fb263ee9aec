using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Tekla.Technology.Licenses.LicenseBorrowTool.Properties;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    /// <summary>
    /// The interface texts of one language at a time. Each language is a table of keys and texts,
    /// embedded in the program as Languages\code.xml and named by its code.
    /// </summary>
    public class ResourceStrings : INotifyPropertyChanged
    {
        private const string DefaultLanguage = "enu";

        private Dictionary<string, string> _strings;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The texts that the program shows; null until the first instance is made.
        /// </summary>
        public static ResourceStrings CurrentUIStrings { get; private set; }

        /// <summary>
        /// Loads the language of the Language setting, or enu when it is empty or not held, and
        /// becomes CurrentUIStrings.
        /// </summary>
        public ResourceStrings()
        {
            _strings = Load(Settings.Default.Language) ?? Load(DefaultLanguage);
            CurrentUIStrings = this;
        }

        /// <summary>
        /// The key's text, or null.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string text;
                return _strings.TryGetValue(key, out text) ? text : null;
            }
        }

        /// <summary>
        /// Looks up prefix plus the letters and digits of text, e.g. "UICode_" and "Processing..."
        /// give "UICode_Processing". Gives text itself when there is no such key or no strings
        /// are loaded yet.
        /// </summary>
        public static string GetCode(string prefix, string text)
        {
            StringBuilder key = new StringBuilder(prefix);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                    key.Append(c);
            }
            return Lookup(key.ToString()) ?? text;
        }

        /// <summary>
        /// Gives the key itself when there is no such key.
        /// </summary>
        public static string GetCode(string key)
        {
            return Lookup(key) ?? key;
        }

        private static string Lookup(string key)
        {
            return CurrentUIStrings == null ? null : CurrentUIStrings[key];
        }

        /// <summary>
        /// Gives false for a language that is not held. Otherwise loads it and tells the bound
        /// texts to change.
        /// </summary>
        public bool ChangeLanguage(string code)
        {
            Dictionary<string, string> strings = Load(code);
            if (strings == null)
                return false;
            _strings = strings;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs("Item[]"));
            }
            return true;
        }

        /// <summary>
        /// The key's text in the language of code, or null, without changing the language.
        /// </summary>
        public string GetStringInLanguage(string key, string code)
        {
            Dictionary<string, string> strings = Load(code);
            string text = null;
            if (strings != null)
                strings.TryGetValue(key, out text);
            return text;
        }

        /// <summary>
        /// Null when the language is not held.
        /// </summary>
        private static Dictionary<string, string> Load(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            using (Stream stream = typeof(ResourceStrings).Assembly.GetManifestResourceStream(code))
            {
                if (stream == null)
                    return null;
                return XDocument.Load(stream).Root.Elements("String").ToDictionary(e => (string)e.Attribute("Key"), e => e.Value);
            }
        }
    }
}

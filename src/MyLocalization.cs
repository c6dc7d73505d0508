using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace ELLocalization
{
    /// <summary>
    /// The texts of one product in the user's language, read from Localization\&lt;productID&gt;.xml;
    /// en-US is taken when the file lacks the user's language.
    /// </summary>
    public class MyLocalization
    {
        public MyLocalization(string productID, bool useInstalledUICulture)
        {
            XDocument doc = XDocument.Load(Path.Combine("Localization", productID + ".xml"));
            CultureInfo uiCulture = useInstalledUICulture ? CultureInfo.InstalledUICulture : CultureInfo.CurrentUICulture;
            XElement language = doc.Root.Elements("language").FirstOrDefault(l => (string)l.Attribute("name") == uiCulture.Name)
                ?? doc.Root.Elements("language").First(l => (string)l.Attribute("name") == "en-US");

            CurrentLanguage = new MyCultureInfo((string)language.Attribute("name"));
            Dict = language.Elements("string").ToDictionary(s => (string)s.Attribute("key"), s => s.Value);
        }

        public MyCultureInfo CurrentLanguage { get; private set; }

        public Dictionary<string, string> Dict { get; private set; }

        // Computed rather than stored, so the class loads where WPF is not present.
        public FlowDirection FlowDir
        {
            get { return CurrentLanguage.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
        }
    }
}

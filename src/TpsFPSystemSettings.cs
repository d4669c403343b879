using System;
using System.IO;
using System.Xml;

namespace DRAVEVIO.Robotics.Tps.Settings
{
    /// <summary>
    /// The pendant's system settings: an XML file with an element a section and an attribute a key.
    /// An empty name means the default file, TpsFPSystemSettings.xml beside Tps.dll (where it was
    /// loaded from, not a shadow copy).
    /// </summary>
    public class TpsFPSystemSettings
    {
        private readonly XmlDocument _settings = new XmlDocument();

        public TpsFPSystemSettings(string file)
        {
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TpsFPSystemSettings).Assembly.CodeBase).LocalPath), "TpsFPSystemSettings.xml");
            _settings.Load(file);
        }

        /// <summary>
        /// The value, or null when the section or the key is not there.
        /// </summary>
        public string GetProperty(string section, string key)
        {
            XmlElement element = _settings.DocumentElement[section];
            return element != null && element.HasAttribute(key) ? element.GetAttribute(key) : null;
        }
    }
}

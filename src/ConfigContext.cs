using System.IO;
using System.Xml;

namespace Licensing
{
    /// <summary>
    /// A settings document, loaded whole from XML.
    /// </summary>
    internal sealed class ConfigContext
    {
        private readonly XmlDocument document = new XmlDocument();

        public ConfigContext(Stream stream)
        {
            document.Load(stream);
        }

        public ConfigContext(string path)
        {
            document.Load(path);
        }

        public ConfigSection GetRoot()
        {
            return new ConfigSection(document.DocumentElement);
        }

        public void Save(Stream stream)
        {
            document.Save(stream);
        }
    }

    /// <summary>
    /// An element of a settings document: its child elements are sections or values.
    /// </summary>
    internal sealed class ConfigSection
    {
        private readonly XmlElement element;

        public ConfigSection(XmlElement element)
        {
            this.element = element;
        }

        public ConfigSection GetSection(string name)
        {
            var child = element[name];
            return child == null ? null : new ConfigSection(child);
        }

        public string GetValue(string name)
        {
            var child = element[name];
            return child == null ? null : child.InnerText;
        }
    }
}

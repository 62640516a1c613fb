// Stand-in for Windows.ApplicationModel.Resources.ResourceLoader: reads Strings/en-US/<name>.resw beside the program.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        readonly XDocument resources;

        ResourceLoader(XDocument resources)
        {
            this.resources = resources;
        }

        public static ResourceLoader GetForCurrentView(string name)
        {
            // The display language is ignored; Windows picks the best-matching language.
            return new ResourceLoader(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Strings", "en-US", name + ".resw")));
        }

        /// <summary>
        /// A missing key gives "".
        /// </summary>
        public string GetString(string resource)
        {
            return resources.Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == resource)?.Element("value")?.Value ?? "";
        }
    }
}

// Stand-in for the service's add-in manifest model (Evritra.VantageService.Utilities.Addin):
// <AddinManifest><Name>..</Name><Version>..</Version><RunAs>System</RunAs></AddinManifest>.
using System;
using System.Xml.Linq;

namespace Evritra.VantageService.Utilities.Addin
{
    public enum RunAs
    {
        Software,
        System,
    }

    public class AddinManifest
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public RunAs RunAs { get; set; }

        public static AddinManifest FromXml(string xml)
        {
            var root = XElement.Parse(xml);
            return new AddinManifest
            {
                Name = (string)root.Element("Name"),
                Version = (string)root.Element("Version"),
                RunAs = (RunAs)Enum.Parse(typeof(RunAs), (string)root.Element("RunAs") ?? nameof(RunAs.Software), true),
            };
        }
    }
}

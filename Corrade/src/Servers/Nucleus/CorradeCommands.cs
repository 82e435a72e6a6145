/*
 * An XML root named Commands, with each array entry written as a repeated Commands element.
 */
using System.Xml.Serialization;

namespace Corrade.Servers.Nucleus
{
    [XmlRoot(ElementName = "Commands")]
    public class CorradeCommands
    {
        [XmlElement(ElementName = "Commands")]
        public string[] Commands { get; set; }
    }
}

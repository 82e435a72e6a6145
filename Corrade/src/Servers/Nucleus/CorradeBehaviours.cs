/*
 * An XML root named Behaviours holding a string array, with each entry written as a repeated
 * Behaviours element.
 */
using System.Xml.Serialization;

namespace Corrade.Servers.Nucleus
{
    [XmlRoot(ElementName = "Behaviours")]
    public class CorradeBehaviours
    {
        [XmlElement(ElementName = "Behaviours")]
        public string[] Behaviours { get; set; }
    }
}

/*
 * An XML root named GroupPermissions, with each array entry written as a repeated Permissions
 * element and no wrapper.
 */
using System.Xml.Serialization;
using OpenMetaverse;

namespace Corrade.Servers.Nucleus
{
    [XmlRoot(ElementName = "GroupPermissions")]
    public class GroupPermissions
    {
        [XmlElement(ElementName = "Permissions")]
        public string[] Permissions { get; set; }
    }
}

/*
 * An XML root named GroupNotifications, with each array entry written as a repeated Notifications
 * element and no wrapper.
 */
using System.Xml.Serialization;
using OpenMetaverse;

namespace Corrade.Servers.Nucleus
{
    [XmlRoot(ElementName = "GroupNotifications")]
    public class GroupNotifications
    {
        [XmlElement(ElementName = "Notifications")]
        public string[] Notifications { get; set; }
    }
}

/*
 * Pairs a group name with its Bindings, serialised as a Notification element with Group and
 * Bindings children.
 */
using System.Xml.Serialization;
using Corrade.Properties;

namespace Corrade.Notifications
{
    [XmlRoot(ElementName = "Notification")]
    public class NotificationBinding
    {
        [UsedImplicitly]
        public NotificationBinding()
        {
        }

        public NotificationBinding(string group, Bindings bindings)
        {
            Group = group;
            Bindings = bindings;
        }

        [XmlElement(ElementName = "Group")]
        public string Group { get; set; }

        [XmlElement(ElementName = "Bindings")]
        public Bindings Bindings { get; set; }
    }
}

/*
 * XML root for a list of notification names, stored as repeated Notification elements; the CSV
 * constructor fills the array by casting the CSV to string[].
 */
using Corrade.Serialization;
using System.Xml.Serialization;

namespace Corrade.Tracking
{
    [XmlRoot(ElementName = nameof(Notifications))]
    public class Notifications
    {
        [XmlElement(ElementName = "Notification")]
        public string[] Notification
        {
            get; set;
        }

        [UsedImplicitly]
        public Notifications()
        {
        }

        public Notifications(CSV notifications) : this()
        {
            Notification = (string[])notifications;
        }
    }
}

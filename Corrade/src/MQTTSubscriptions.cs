/*
 * Data types for MQTT tracking. MQTTMessage carries one message, with its payload held as a
 * ReadOnlySequence of bytes. MQTTSubscription records broker, topic, group and credential settings
 * as XML elements, while its live client and options stay out of the XML. MQTTSubscriptions wraps
 * an array of subscriptions under one root element, so the whole set can be saved and loaded
 * through XmlSerializer.
 */
using System.Buffers;
using System.Xml.Serialization;
using Corrade.Properties;
using MQTTnet;
using OpenMetaverse;

namespace Corrade
{
    namespace Tracking
    {
        public class MQTTMessage
        {
            public UUID ID { get; set; }
            public string? Group { get; set; }
            public string Topic { get; set; }
            public ReadOnlySequence<byte> Payload { get; set; }
            public MQTTMessageType Type { get; set; }
        }

        [XmlRoot(ElementName = "MQTTSubscription")]
        public class MQTTSubscription
        {
            /// <summary>
            /// Client and Options exist only at run time: they are not written to XML, and the copy
            /// constructor leaves them unset.
            /// </summary>
            [XmlIgnore]
            public IMqttClient? Client { get; set; }

            [XmlIgnore]
            public MqttClientOptions? Options { get; set; }

            [XmlElement("ID")]
            public UUID ID { get; set; }
            [XmlElement("MessageType")]
            public MQTTMessageType Type { get; set; }
            [XmlElement("QoS")]
            public int QoS { get; set; }
            [XmlElement("Username")]
            public string? Username { get; set; }
            [XmlElement("Password")]
            public string? Password { get; set; }

            [XmlElement(ElementName = "Topic")]
            public string? Topic { get; set; }

            [XmlElement(ElementName = "Group")]
            public string? Group { get; set; }

            [XmlElement(ElementName = "GroupID")]
            public UUID GroupID { get; set; }

            [XmlElement(ElementName = "Host")]
            public string Host { get; set; }

            [XmlElement(ElementName = "Port")]
            public int Port { get; set; }

            [XmlElement(ElementName = "Notifications")]
            public Notifications Notifications { get; set; }

            [XmlElement(ElementName = "Execute")]
            public bool Execute { get; set; }

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to create instances while
            /// reading.
            /// </summary>
            [UsedImplicitly]
            public MQTTSubscription()
            {
            }

            /// <summary>
            /// Copies every XML-serialised property from the source. The live Client and Options
            /// are not copied.
            /// </summary>
            public MQTTSubscription(MQTTSubscription subscription) : this()
            {
                ID = subscription.ID;
                Type = subscription.Type;
                QoS = subscription.QoS;
                Username = subscription.Username;
                Password = subscription.Password;
                Topic = subscription.Topic;
                Group = subscription.Group;
                GroupID = subscription.GroupID;
                Host = subscription.Host;
                Port = subscription.Port;
                Notifications = subscription.Notifications;
                Execute = subscription.Execute;
            }
        }

        [XmlRoot(ElementName = "MQTTSubscriptions")]
        public class MQTTSubscriptions
        {
            /// <summary>
            /// With XmlElement on an array, each subscription appears as a repeated
            /// MQTTSubscription element directly under the root, with no wrapping element for the
            /// array.
            /// </summary>
            [XmlElement(ElementName = "MQTTSubscription")]
            public MQTTSubscription[] MQTTSubscription { get; set; }
        }
    }
}

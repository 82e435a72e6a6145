/*
 * Defines the XML shape for a list of group soft bans. Each ban names the banned agent and the
 * group, holds a note, and carries expiry and renewal times.
 */
using System;
using System.Xml.Serialization;
using OpenMetaverse;

namespace Corrade.Tracking;

[XmlRoot(ElementName = "GroupSoftBan")]
public class GroupSoftBan
{
    [XmlElement(ElementName = "AgentID")] public UUID AgentID { get; set; }

    [XmlElement(ElementName = "FirstName")]
    public string FirstName { get; set; }

    [XmlElement(ElementName = "LastName")] public string LastName { get; set; }

    [XmlElement(ElementName = "ExpireTime")]
    public DateTime ExpireTime { get; set; }

    [XmlElement(ElementName = "Group")] public string Group { get; set; }

    [XmlElement(ElementName = "GroupID")] public UUID GroupID { get; set; }

    [XmlElement(ElementName = "Note")] public string Note { get; set; }

    [XmlElement(ElementName = "RenewalTime")]
    public DateTime RenewalTime { get; set; }
}

[XmlRoot(ElementName = "GroupSoftBans")]
public class GroupSoftBans
{
    /// <summary>
    /// Because XmlElement is placed on the array, each ban is written as a repeated GroupSoftBan
    /// element directly under GroupSoftBans, with no wrapping element.
    /// </summary>
    [XmlElement(ElementName = "GroupSoftBan")]
    public GroupSoftBan[] GroupSoftBan { get; set; }
}

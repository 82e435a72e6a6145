using System;
using System.Xml.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Properties;

namespace Corrade.Cache;

/// <summary>
///     Contains information about an agent.
/// </summary>
[Serializable]
[XmlRoot(ElementName = "Agent")]
public class Agent : IEquatable<Agent> {
    /// <summary>
    /// Agent identity is the UUID; the names are carried for lookup and display.
    /// </summary>
    private string _firstName;
    private UUID _id;
    private string _lastName;

    [XmlIgnore]
    public UUID Id {
        get => _id;
        init => _id = value;
    }

    /// <summary>
    /// UUID is serialised through this string in hyphenated "D" form; a value that does not parse
    /// throws during deserialisation.
    /// </summary>
    [XmlElement(ElementName = "Id")]
    public string SerializableId {
        get => _id.Guid.ToString("D");
        set {
            if (!UUID.TryParse(value, out UUID newValue))
                throw new InvalidOperationException();

            _id = newValue;
        }
    }

    [XmlElement(ElementName = "FirstName")]
    public string FirstName {
        get => _firstName;
        init => _firstName = value;
    }

    [XmlElement(ElementName = "LastName")]
    public string LastName {
        get => _lastName;
        init => _lastName = value;
    }

    [UsedImplicitly]
    public Agent() {
    }
    
    /// <summary>
    ///     Create an agent structure.
    /// </summary>
    /// <param name="firstName">the agent first name</param>
    /// <param name="lastName">the agent last name</param>
    /// <param name="id">the agent's UUID</param>
    public Agent(string firstName, string lastName, UUID id) {
        FirstName = firstName;
        LastName = lastName;
        Id = id;
    }

    /// <summary>
    ///     Agent equality check
    /// </summary>
    /// <param name="other">another agent</param>
    /// <returns>true if the agents have the same UUID</returns>
    public bool Equals(Agent other) {
        // Equality compares Id only, while GetHashCode also mixes in the names, so two agents
        // equal by Id but named differently hash apart.
        if (ReferenceEquals(this, other))
            return true;
        return other is not null && Id.Equals(other.Id);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Id, FirstName, LastName);
    }
    
    public override bool Equals(object obj) {
        return obj is Agent agent && Equals(agent);
    }

    /// <summary>
    /// Null-safe: two nulls are equal, null and an agent are not.
    /// </summary>
    public static bool operator ==(Agent a, Agent b) {
        if (a is null)
            return b is null;

        return a.Equals(b);
    }

    public static bool operator !=(Agent a, Agent b) {
        return !(a == b);
    }
}

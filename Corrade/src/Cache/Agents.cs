using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache;

[Serializable]
[XmlRoot(Namespace = "urn:corrade-agents-schema", ElementName = "Agents")]
[XmlInclude(typeof(Agent))]
public class Agents : IDisposable {
    [XmlIgnore]
    public static readonly XmlSerializer XmlSerializer = new XmlSerializer(typeof(Agents));

    /// <summary>
    /// Name keys are built as first name, one space, last name, e.g. "Ann Lee"; lookups by name
    /// must use the same form.
    /// </summary>
    private readonly CacheStore<UUID, string, Agent> _agentStore =
        new CacheStore<UUID, string, Agent>(
            new UUIDEqualityComparer(), new StringOrdinalIgnoreCaseEqualityComparer());

    public Agents() {
        _agentStore.CacheStoreUpdated += AgentStore_CacheStoreUpdated;
    }

    /// <summary>
    /// Reading copies the store into a new array, so changes to the array do not reach the cache;
    /// setting adds each agent to the existing store.
    /// </summary>
    [XmlElement(ElementName = "Agent")]
    public Agent[] Agent {
        get {
            List<Agent> data = new List<Agent>();
            foreach (var agent in _agentStore) {
                data.Add(agent);
            }
            
            return data.ToArray();
        }
        set {
            foreach (Agent agent in value)
                _agentStore.Add(agent.Id, agent.FirstName + " " + agent.LastName, agent);
        }
    }

    /// <summary>
    /// Serialised for reading only; it has no setter, so deserialisation does not restore it.
    /// </summary>
    [XmlElement(ElementName = "Count")]
    public int Count => _agentStore.Count;

    public void Dispose() {
        _agentStore.CacheStoreUpdated -= AgentStore_CacheStoreUpdated;
    }

    public event EventHandler AgentsUpdated;

    /// <summary>
    /// Re-raises store changes with this cache as sender.
    /// </summary>
    private void AgentStore_CacheStoreUpdated(object sender, EventArgs e) {
        AgentsUpdated?.Invoke(this, e);
    }

    /// <summary>
    ///     Add an agent to the cache.
    /// </summary>
    /// <param name="obj">the agent to be added</param>
    [UsedImplicitly]
    public void Add(object obj) {
        if (obj is not Agent agent)
            return;

        _agentStore.Add(agent.Id, agent.FirstName + " " + agent.LastName, agent);
    }

    /// <summary>
    ///     Add an agent to the cache.
    /// </summary>
    /// <param name="agent">the agent to be added</param>
    public bool Add(Agent agent) {
        return _agentStore.Add(agent.Id, agent.FirstName + " " + agent.LastName, agent);
    }

    /// <summary>
    ///     Add agents to the cache.
    /// </summary>
    /// <param name="agents">the agents to be added</param>
    public bool Add(IEnumerable<Agent> agents) {
        List<CacheObject<UUID, string, Agent>> cacheObjects = [];
        foreach (Agent agent in agents) {
            CacheObject<UUID, string, Agent> cacheObject = new CacheObject<UUID, string, Agent>(agent.Id,
                agent.FirstName + " " + agent.LastName, agent);
            cacheObjects.Add(cacheObject);
        }

        return _agentStore.Add(cacheObjects);
    }

    /// <summary>
    ///     Check for an agent by UUID.
    /// </summary>
    /// <param name="agentUUID">the UUID of the agent</param>
    /// <returns>true if the agent is in the cache</returns>
    public bool Contains(UUID agentUUID) {
        return _agentStore.Contains(agentUUID);
    }

    /// <summary>
    ///     Check for an agent by name.
    /// </summary>
    /// <param name="agentName">the name of the agent</param>
    /// <returns>true if the agent is in the cache</returns>
    public bool Contains(string agentName) {
        return _agentStore.Contains(agentName);
    }

    /// <summary>
    ///     Get an agent by its name.
    /// </summary>
    /// <param name="agentName">the agent name</param>
    /// <param name="agent">a reference to the agent in the cache</param>
    /// <returns>true if the agent was found</returns>
    /// <remarks>Never do anything stupid with this reference!</remarks>
    public bool TryGetValue(string agentName, out Agent agent) {
        return _agentStore.TryGetValue(agentName, out agent);
    }

    /// <summary>
    ///     Get an agent by its UUID.
    /// </summary>
    /// <param name="agentUUID">the agent UUID</param>
    /// <param name="agent">a reference to the agent in the cache</param>
    /// <returns>true if the agent was found</returns>
    /// <remarks>Never do anything stupid with this reference!</remarks>
    public bool TryGetValue(UUID agentUUID, out Agent agent) {
        return _agentStore.TryGetValue(agentUUID, out agent);
    }

    /// <summary>
    ///     Remove an agent from the cache by its UUID.
    /// </summary>
    /// <param name="agentUUID">the UUID of the agent</param>
    public bool TryRemove(UUID agentUUID, out Agent agent) {
        return _agentStore.TryRemove(agentUUID, out agent);
    }

    /// <summary>
    ///     Remove an agent from the cache by its name.
    /// </summary>
    /// <param name="agentName">the agent name</param>
    /// <param name="agent">the agent that was removed</param>
    /// <returns>true if the agent was removed</returns>
    public bool TryRemove(string agentName, out Agent agent) {
        return _agentStore.TryRemove(agentName, out agent);
    }
}

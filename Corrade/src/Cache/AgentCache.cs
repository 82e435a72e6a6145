using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Cache;

/// <summary>
/// The names and keys of the agents met, kept in Cache/Agents.xml.
/// </summary>
public class AgentCache : StoreCache<Agents>
{
    public AgentCache(Corrade corrade, string cacheFile, Log log, CancellationToken cancellationToken) : base(
        corrade, new Agents(), Agents.XmlSerializer, "urn:corrade-agents-schema", Constants.Files.AgentsSchema,
        cacheFile, log, cancellationToken)
    {
        Store.AgentsUpdated += Store_Updated;
    }

    public override void Dispose()
    {
        base.Dispose();
        Store.AgentsUpdated -= Store_Updated;
        Store.Dispose();
    }

    protected override void Merge(Agents loaded)
    {
        Store.Add(loaded.Agent);
    }

    /// <summary>
    /// Waits for the cache file to load first, so a loaded entry does not replace a newer one.
    /// </summary>
    public async Task Add(string firstName, string lastName, UUID agentUUID)
    {
        if (LoadTask is not null) await LoadTask;
        if (Store.TryGetValue(agentUUID, out var agent))
        {
            if (agent.FirstName == firstName && agent.LastName == lastName) return;
            Store.TryRemove(agentUUID, out _);
        }

        Store.Add(new Agent { Id = agentUUID, FirstName = firstName, LastName = lastName });
    }

    public async Task Add(string fullName, UUID agentUUID)
    {
        if (Grid.Helpers.TryGetFullName(fullName, out var name))
            await Add(name.FirstName, name.LastName, agentUUID);
    }
}

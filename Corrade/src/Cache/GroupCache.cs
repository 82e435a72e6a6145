using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Cache;

/// <summary>
/// The names and keys of the groups met, kept in Cache/Groups.xml.
/// </summary>
public class GroupCache : StoreCache<Groups>
{
    public GroupCache(Corrade corrade, string cacheFile, Log log, CancellationToken cancellationToken) : base(
        corrade, new Groups(), Groups.XmlSerializer, "urn:corrade-groups-schema", Constants.Files.GroupsSchema,
        cacheFile, log, cancellationToken)
    {
        Store.GroupsUpdated += Store_Updated;
    }

    public override void Dispose()
    {
        base.Dispose();
        Store.GroupsUpdated -= Store_Updated;
        Store.Dispose();
    }

    protected override void Merge(Groups loaded)
    {
        Store.Add(loaded);
    }

    public async Task Add(OpenMetaverse.Group group)
    {
        if (LoadTask is not null) await LoadTask;
        Store.Add(new Group(group.Name, group.ID));
    }

}

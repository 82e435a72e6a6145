using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Cache;

/// <summary>
/// The groups the agent is in, kept in Cache/CurrentGroups.xml.
/// </summary>
public class CurrentGroupsCache : StoreCache<CurrentGroups>
{
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public CurrentGroupsCache(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        string cacheFile, Log log, CancellationToken cancellationToken) : base(corrade, new CurrentGroups(),
        CurrentGroups.XmlSerializer, "urn:corrade-currentgroups-schema", Constants.Files.CurrentGroupsSchema,
        cacheFile, log, cancellationToken)
    {
        _configuration = configuration;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        Store.CurrentGroupsUpdated += Store_Updated;
    }

    public override void Dispose()
    {
        base.Dispose();
        _configuration.PropertyChanged -= Configuration_PropertyChanged;
        Store.CurrentGroupsUpdated -= Store_Updated;
        Store.Dispose();
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override void Merge(CurrentGroups loaded)
    {
        Store.Add(loaded);
    }

    public bool Add(OpenMetaverse.Group group)
    {
        return Store.Add(group);
    }

    public bool Remove(UUID groupUUID)
    {
        return Store.TryRemove(groupUUID, out _);
    }
}

/*
 * Resolves a region name (the "region" argument, or else the current simulator's name) to a region
 * handle, fetches that region's agent-location map items, and streams them back as a flat sequence
 * of strings. Each agent location adds three consecutive values: avatar count, identifier, and a
 * position with Z set to zero. The constructor subscribes to configuration change notifications so
 * the held configuration is replaced on change, and Dispose removes that subscription before base
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Estate;

public class GetMapAvatarPositions : Command
{
    readonly CancellationToken _cancellationToken;
    readonly Corrade _corrade;
    CorradeConfiguration.CorradeConfiguration _configuration;
    Log _log;

    // ReSharper disable once UnusedMember.Global
    public GetMapAvatarPositions()
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public GetMapAvatarPositions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    public override string Name => "getmapavatarpositions";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("region", out string regionText))
        {
            regionText = _corrade.Network.CurrentSim.Name;
        }
        // Item1 reports success and Item2 carries the handle; on failure the command stops with
        // RegionNotFound.
        var results = await Grid.Resolvers.RegionNameToHandle(_corrade, regionText, millisecondsTimeout, _cancellationToken);
        if (!results.Item1)
        {
            throw new CommandException(Error.RegionNotFound);
        }
        var regionHandle = results.Item2;
        var mapItems = _corrade.Grid.MapItems(regionHandle, GridItemType.AgentLocations, GridLayerType.Objects, millisecondsTimeout);
        // Only a completely empty result throws; a result with no MapAgentLocation items yields
        // nothing.
        if (!mapItems.Any())
        {
            throw new CommandException(Error.NoMapItemsFound);
        }
        // Non-agent items are skipped, and each location's three strings are flattened, so a
        // location with 2 avatars yields "2", its identifier, then its position.
        foreach (var mapItem in mapItems.Where(mapItem => mapItem is MapAgentLocation).Select(mapItem =>
                     new[]
                     {
                         ((MapAgentLocation)mapItem).AvatarCount.ToString(OpenMetaverse.Types.Utils.EnUsCulture),
                         ((MapAgentLocation)mapItem).Identifier,
                         new Vector3((float)mapItem.LocalX, (float)mapItem.LocalY, 0).ToString()
                     }).SelectMany(mapItem => mapItem))
        {
            yield return mapItem;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender is cast, so the event must come from a CorradeConfiguration.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Lists the inventory path of each item the bot currently wears for the getwearablespath command,
 * which needs the grooming permission, emitting alternating wearable-type and path strings. Each
 * wearable is looked up under the inventory root folder first and then under the library folder,
 * and the name of the folder it was found under is prefixed to the path. A PropertyChanged handler
 * keeps the configuration field current until Dispose detaches it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

#nullable enable
namespace Corrade.Commands.Appearance;

public class GetWearablesPath : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade = null!;

    private readonly Log _log = null!;
    private CorradeConfiguration.CorradeConfiguration _configuration = null!;

    public GetWearablesPath()
    {
    }

    public GetWearablesPath(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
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
        // The parameterless constructor leaves _configuration null, so an instance built that way
        // never subscribed and must not try to unsubscribe.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getwearablespath";

    public override IEnumerable<string> Permissions => ["grooming"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // The wearables are copied into a list so that the emptiness check and the loop work from
        // the same items.
        var wearables = Grid.Inventory.GetWearables(
            _corrade, millisecondsTimeout)
            .ToList();

        // Having no worn items is treated as a failure rather than an empty result.
        if (wearables.Count == 0)
            throw new CommandException(Error.CouldNotRetrieveWearables);

        foreach (var wearable in wearables)
        {
            // The agent's own inventory is searched first; a null or empty result sends the lookup
            // on to the library folder.
            var inventoryPath = Grid.Inventory.GetInventoryPath(wearable, _corrade,
                _corrade.Inventory.Store.RootFolder, '/', '\\');
            if (!string.IsNullOrEmpty(inventoryPath))
            {
                // For example, a root folder named My Inventory and a returned path of
                // Clothing/Shirt give My Inventory/Clothing/Shirt.
                inventoryPath = $"{_corrade.Inventory.Store.RootFolder.Name}" +
                                $"{'/'}" +
                                inventoryPath;
                yield return wearable.WearableType.ToString();
                yield return inventoryPath;
                continue;
            }

            inventoryPath = Grid.Inventory.GetInventoryPath(wearable, _corrade,
                _corrade.Inventory.Store.LibraryFolder, '/', '\\');
            if (!string.IsNullOrEmpty(inventoryPath))
            {
                inventoryPath = $"{_corrade.Inventory.Store.LibraryFolder.Name}" +
                                $"{'/'}" +
                                inventoryPath;
                yield return wearable.WearableType.ToString();
                yield return inventoryPath;
                continue;
            }

            // An item found under neither folder ends the whole command with an error, even though
            // pairs for earlier wearables have already been yielded.
            throw new CommandException(Error.PathNotFound);
        }
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Replaces the cached configuration with the instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}

/*
 * Resolves the inventory entry named by the "item" argument and passes it to Corrade's
 * DeRezInventoryItem with the store's root folder UUID, the timeout and a new synchronized
 * collection. The only error the command raises itself is InventoryItemNotFound when resolution
 * fails, and it yields no output. Like the other commands, it keeps its configuration reference
 * current through PropertyChanged and unhooks that handler in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Extensions;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Inventory;

public class TrashItem : Command
{
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    ///     Corrade instance.
    /// </summary>
    private readonly Corrade _corrade;

    private CorradeConfiguration.CorradeConfiguration _configuration;

    private Log _log;

    public TrashItem()
    {
    }

    public TrashItem(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => nameof(TrashItem).ToLowerInvariant();

    public override IEnumerable<string> Permissions => [ "inventory" ];

    /// <summary>
    ///     Trashes an item
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
    {
        // No type check follows, so any InventoryBase resolved here is handed on, folders
        // included.
        if (!args.GetAs<InventoryBase>(
                _corrade,
                "item",
                millisecondsTimeout,
                out InventoryBase inventoryItem,
                out _))
        {
            throw new CommandException(Error.InventoryItemNotFound);
        }

        // A fresh collection is made for each run and is not kept after the call.
        var destinationParentUuids = new SynchronizedCollection<UUID>();
        // Nothing from this call is yielded, so a completed run returns no output lines either
        // way.
        _corrade.DeRezInventoryItem(inventoryItem, _corrade.Inventory.Store.RootFolder.UUID, millisecondsTimeout, destinationParentUuids, out bool alreadyInTrash);

        yield break;
    }

    /// <summary>
    ///     Update the configuration.
    /// </summary>
    /// <param name="sender">The status of the configuration</param>
    /// <param name="e">The event data</param>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    /// <summary>
    /// Detaching here stops the configuration from calling into a disposed command; the null check
    /// covers instances built with the parameterless constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }
}

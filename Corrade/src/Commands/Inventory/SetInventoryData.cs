/*
 * Resolves the inventory entry named by the "item" argument, writes the CSV field values from
 * "data" onto it through ScriptSerializer, and asks the grid to update it. The request's callback
 * result is awaited against the timeout and cancellation token, and any failure is raised as a
 * CommandException. After success the parent folder's node in the local store is flagged for
 * update, and no output is yielded. The configuration reference follows PropertyChanged events
 * until Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Extensions;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Inventory;

public class SetInventoryData : Command
{
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    ///     Corrade instance.
    /// </summary>
    private readonly Corrade _corrade;

    private CorradeConfiguration.CorradeConfiguration _configuration;

    private Log _log;

    public SetInventoryData()
    {
    }

    public SetInventoryData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler keeps _configuration pointing at whichever configuration raised the change,
        // and Dispose removes it again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => nameof(SetInventoryData).ToLowerInvariant();

    public override IEnumerable<string> Permissions => [ "inventory" ];

    /// <summary>
    ///     Set the inventory data for a given item.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs<InventoryBase>(
                _corrade,
                "item",
                millisecondsTimeout,
                out InventoryBase containingInventoryBase,
                out _))
        {
            throw new CommandException(Error.InventoryItemNotFound);
        }

        // Only an InventoryItem goes on, so a folder resolved from "item" ends with
        // UnknownInventoryType.
        if (containingInventoryBase is not InventoryItem item)
        {
            throw new CommandException(Error.UnknownInventoryType);
        }

        // A missing "data" argument gives an empty CSV, so the update request is still sent.
        if (!args.GetAs("data", out CSV data))
        {
            data = new CSV();
        }

        item = ScriptSerializer.ObjectFromCSV(item, data);

        // TrySetResult lets a late or repeated callback after a timeout pass without throwing.
        var itemUpdatedSuccess = new TaskCompletionSource<bool>();
        _corrade.Inventory.RequestUpdateItem(item, state => { itemUpdatedSuccess.TrySetResult(state); });

        // With a 5000 ms timeout and no reply, the delay task wins WhenAny and the command fails;
        // a cancelled token also ends the delay first, and a false callback result fails too.
        if (await Task.WhenAny(itemUpdatedSuccess.Task, Task.Delay(millisecondsTimeout, _cancellationToken)) !=
            itemUpdatedSuccess.Task || !await itemUpdatedSuccess.Task)
        {
            throw new CommandException(Error.CouldNotUpdateInventoryItem);
        }

        var parentNode = _corrade.Inventory.Store.GetNodeFor(item.ParentUUID);
        // The parent may not be in the local store, in which case nothing is flagged.
        if (parentNode is not null)
        {
            parentNode.NeedsUpdate = true;
        }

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

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null and never subscribes, so there
        // is nothing to detach then.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }
}

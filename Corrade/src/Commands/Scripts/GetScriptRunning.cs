/*
 * Reports whether one script in a primitive's task inventory is running. It finds the primitive
 * within a range, confirms its region belongs to a known simulator, and fetches the task
 * inventory. It then resolves the named item and checks that it is a script. Finally it sends a
 * running-state request and waits for either the reply event or a timeout. On success it yields a
 * single "True" or "False".
 */
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Commands.Scripts;

public class GetScriptRunning : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetScriptRunning()
    {
    }

    public GetScriptRunning(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "getscriptrunning";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // When no range is given, the search reaches as far as the camera's far distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;

        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);

        var (found, primitive) = await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!found)
            throw new CommandException(Error.PrimitiveNotFound);
        
        // The primitive's region handle must match a connected simulator; otherwise the command
        // fails with RegionNotFound.
        var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
        if (simulator == null)
            throw new CommandException(Error.RegionNotFound);

        if (!args.GetAs("entity", out string entity))
            throw new CommandException(Error.UnknownEntity);

        var taskInventory = _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                            throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);

        // An entity that parses as a UUID is matched only by UUID, never by name. Name matching is
        // ordinal and case-sensitive, and when several items share a name the first one wins.
        var taskItem = UUID.TryParse(entity, out var entityUUID)
            ? taskInventory.FirstOrDefault(o => o.UUID == entityUUID)
            : taskInventory.FirstOrDefault(o => string.Equals(o.Name, entity, StringComparison.Ordinal));
        // A missing item gives null, and a non-item entry such as a folder fails the pattern; both
        // cases report UnknownInventoryType.
        if (taskItem is not InventoryItem itemObject)
            throw new CommandException(Error.UnknownInventoryType);

        // Both script source and compiled bytecode items count as scripts.
        switch (itemObject.AssetType) {
            case AssetType.LSLText:
            case AssetType.LSLBytecode:
                break;
            default:
                throw new CommandException(Error.ItemIsNotAScript);
        }

        bool running = false;

        var taskCompletionSource = new TaskCompletionSource<bool>();

        void ScriptRunningReplyEventHandler(object? sender, ScriptRunningReplyEventArgs e)
        {
            running = e.IsRunning;
            taskCompletionSource.TrySetResult(true);
        }

        // This timer races the reply handler, and whichever calls TrySetResult first decides the
        // outcome. If the token is cancelled, the delay ends early and the continuation still
        // runs, so the wait resolves false and is reported as a timeout.
        Task.Delay(millisecondsTimeout, _cancellationToken)
            .ContinueWith(a => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);

        // The handler is attached before the request is sent so that a quick reply cannot arrive
        // unobserved.
        _corrade.Inventory.ScriptRunningReply += ScriptRunningReplyEventHandler;
        _corrade.Inventory.RequestGetScriptRunning(primitive.ID, itemObject.UUID);
        if (!await taskCompletionSource.Task)
        {
            // The handler is detached on both the timeout path and the success path.
            _corrade.Inventory.ScriptRunningReply -= ScriptRunningReplyEventHandler;
            throw new CommandException(Error.TimeoutGettingScriptState);
        }

        _corrade.Inventory.ScriptRunningReply -= ScriptRunningReplyEventHandler;

        // bool.ToString yields "True" or "False".
        yield return running.ToString();
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

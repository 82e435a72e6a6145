/*
 * Lists the task inventory held inside a primitive found near the agent. The item argument and the
 * optional range argument select the primitive through Grid.Services.FindPrimitive. The inventory
 * is then fetched by the primitive's ID and LocalID and streamed back as name and UUID pairs.
 * Configuration changes are followed through PropertyChanged until Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using System.ComponentModel;

namespace Corrade.Commands.Objects;

public class GetPrimitiveInventory : Command
{
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    /// <summary>
    /// Parameterless construction leaves _configuration null, so Dispose checks it before
    /// unsubscribing.
    /// </summary>
    public GetPrimitiveInventory()
    {
    }

    public GetPrimitiveInventory(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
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
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => nameof(GetPrimitiveInventory).ToLowerInvariant();

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Range defaults to the camera's far distance when the argument is missing.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;
        // Get the item to find.
        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);
        var (found, primitive) = await Grid.Services
            .FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!found)
            throw new CommandException(Error.PrimitiveNotFound);
        // The fetch gets the same millisecond timeout as the search. A null result turns into a
        // TaskInventoryCouldNotBeRetrieved error rather than an empty listing.
        var primitiveInventory = _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID,
            millisecondsTimeout) ??
                                 throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
        // Each entry adds two consecutive strings, its name and then its UUID, so two items yield
        // four strings and an empty inventory yields nothing.
        foreach (var entry in primitiveInventory)
        {
            yield return entry.Name;
            yield return entry.UUID.ToString();
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the sender of each change notification.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

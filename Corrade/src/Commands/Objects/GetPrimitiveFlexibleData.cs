/*
 * Answers a scripted request for a primitive's flexible-object properties. It reads the optional
 * data and range arguments and the required item argument, finds the primitive through
 * Grid.Services.FindPrimitive, and streams the primitive's serialized Flexible fields as CSV
 * entries. It follows the configuration's PropertyChanged events to keep its configuration
 * reference current until it is disposed.
 */
using System.Collections.Generic;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using System.ComponentModel;

namespace Corrade.Commands.Objects;

public class GetPrimitiveFlexibleData : Command
{
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    /// <summary>
    /// Leaves every field at its default, so _configuration stays null and Dispose has to skip the
    /// unsubscribe.
    /// </summary>
    public GetPrimitiveFlexibleData()
    {
    }

    public GetPrimitiveFlexibleData(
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
        // Dispose removes this subscription again, so the handler only runs while this command is
        // alive.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lower-cases the class name, so the command goes by getprimitiveflexibledata.
    /// </summary>
    public override string Name => nameof(GetPrimitiveFlexibleData).ToLowerInvariant();

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("data", out CSV wantedData))
            wantedData = new CSV();
        // Without a range argument, the search radius falls back to the agent camera's far
        // distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;
        // Get the item to find.
        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);
        var (found, primitive) = await Grid.Services
            .FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!found)
            throw new CommandException(Error.PrimitiveNotFound);
        // Only the fields named in data are asked of the serializer; when data is absent, an empty
        // CSV is passed in its place.
        foreach (var entry in ScriptSerializer.ObjectToCSV(primitive.Flexible, (IEnumerable<string>)wantedData))
            yield return entry;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the sender of each property change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Looks up a primitive by the required item argument and streams values from its PrimData,
 * serialized by ScriptSerializer.ObjectToCSV against the requested data fields. ExecuteCommand
 * reads the data, range and item arguments, awaits Services.FindPrimitive and throws a
 * CommandException if item is missing or the lookup fails. The constructor subscribes to
 * configuration changes and Dispose removes that subscription.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using Corrade.Structures;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using OpenMetaverse.Primitives;
using static Corrade.Grid.Services;

#endregion

namespace Corrade.Commands.Objects;

public class GetPrimitiveShapeData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// With this constructor _configuration stays null, so Dispose skips the unsubscribe.
    /// </summary>
    public GetPrimitiveShapeData()
    {
    }

    public GetPrimitiveShapeData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Dispose must undo this subscription, or the configuration keeps a reference to this
        // command.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "getprimitiveshapedata";
    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        if (!args.GetAs("data", out CSV data))
        {
            // A missing data argument is not an error; an empty CSV is passed on to the
            // serializer.
            data = new CSV();
        }

        if (!args.GetAs("range", out float range))
        {
            // Without a range argument, the search distance is the agent camera's far distance.
            range = _corrade.Self.Movement.Camera.Far;
        }

        if (!args.GetAs("item", out string item))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        // A false status is turned into PrimitiveNotFound, so primitive is only used after a
        // successful lookup.
        var (status, primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!status)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // Values are yielded one at a time as the serializer produces them.
        foreach (var propertyValue in ScriptSerializer.ObjectToCSV(primitive.PrimData, data))
        {
            yield return propertyValue;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender replaces the stored configuration.
        _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
    }

    protected override void Dispose(bool disposing)
    {
        // Guards the case where the parameterless constructor left no configuration to unsubscribe
        // from.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }
}

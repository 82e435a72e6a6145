using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

/// <summary>
/// Represents a command to get primitive data about an object.
/// </summary>
public class GetPrimitiveData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Default constructor for the command.
    /// </summary>
    public GetPrimitiveData()
    {
    }

    /// <summary>
    /// Constructs a GetPrimitiveData command with the specified dependencies.
    /// </summary>
    /// <param name="corrade">The Corrade instance.</param>
    /// <param name="configuration">The configuration instance.</param>
    /// <param name="log">The log instance.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public GetPrimitiveData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Only this constructor subscribes; the parameterless one leaves the configuration null.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Guards instances made by the parameterless constructor, which never subscribed.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The name of the command. Used in scripts to invoke this command.
    /// </summary>
    public override string Name => nameof(GetPrimitiveData).ToLowerInvariant();

    /// <summary>
    /// Permissions required to execute this command.
    /// </summary>
    public override IEnumerable<string> Permissions => new[]
    {
        "interact"
    };

    /// <summary>
    /// Asynchronously retrieves primitive data about an object.
    /// </summary>
    /// <param name="group">The group that has the permissions to execute the command.</param>
    /// <param name="args">Contains the ITEM name of the primitive, the optional RANGE defaulted to camera far value and the optional DATA fields to retrieve.</param>
    /// <param name="millisecondsTimeout">The optional timeout in milliseconds.</param>
    /// <returns>A list of KEY, VALUE pairs.</returns>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // An absent data argument becomes an empty CSV, so the serializer always receives a
        // selection object rather than null.
        if (!args.GetAs("data", out CSV data))
        {
            data = new CSV();
        }

        // Without a usable range, the search radius is the camera's far distance.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        // The item name is mandatory and is checked only after the optional arguments have been
        // read.
        if (!args.GetAs("item", out string itemName))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        (bool found, Primitive foundPrimitive) = await Grid.Services.FindPrimitive(_corrade, itemName, range, millisecondsTimeout,
            _cancellationToken);
        // A failed search throws rather than yielding an empty list.
        if (!found)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // Each yielded string is one element of the flat key, value list, emitted in the order
        // ObjectToCSV produces them.
        foreach (string l in ScriptSerializer.ObjectToCSV(foundPrimitive, data))
        {
            yield return l;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Keeps the sender as the current configuration, so Dispose detaches from the instance
        // that last raised a change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

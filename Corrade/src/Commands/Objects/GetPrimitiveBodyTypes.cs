using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Objects;

/// <summary>
/// Represents a command to list the known primitive body types.
/// </summary>
public class GetPrimitiveBodyTypes : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Default constructor for the command.
    /// </summary>
    public GetPrimitiveBodyTypes()
    {
    }

    /// <summary>
    /// Constructs a GetPrimitiveBodyTypes command with the specified dependencies.
    /// </summary>
    /// <param name="corrade">The Corrade instance.</param>
    /// <param name="configuration">The configuration instance.</param>
    /// <param name="log">The log instance.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public GetPrimitiveBodyTypes(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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
    public override string Name => nameof(GetPrimitiveBodyTypes).ToLowerInvariant();

    /// <summary>
    /// Permissions required to execute this command.
    /// </summary>
    public override IEnumerable<string> Permissions => new[]
    {
        "interact"
    };

    /// <summary>
    /// Asynchronously lists the known primitive body types.
    /// </summary>
    /// <param name="group">The group that has the permissions to execute the command.</param>
    /// <param name="args">[No arguments required]</param>
    /// <param name="millisecondsTimeout">The optional timeout in milliseconds.</param>
    /// <returns>A list of primitive body type names.</returns>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // No arguments are read. One body type name is yielded per key of PRIMITIVE_BODIES, in the
        // order its key collection enumerates them, and an empty table yields nothing.
        foreach (string t in Constants.Grid.PRIMITIVE_BODIES.Keys)
        {
            yield return t;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Keeps the sender as the current configuration, so Dispose detaches from the instance
        // that last raised a change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

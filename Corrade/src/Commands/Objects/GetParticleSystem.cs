using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

/// <summary>
/// Represents a command to get the particle system configuration of an object.
/// </summary>
public class GetParticleSystem : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Default constructor for the command.
    /// </summary>
    public GetParticleSystem()
    {
    }

    /// <summary>
    /// Constructs a GetParticleSystem command with the specified dependencies.
    /// </summary>
    /// <param name="corrade">The Corrade instance.</param>
    /// <param name="configuration">The configuration instance.</param>
    /// <param name="log">The log instance.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public GetParticleSystem(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Only this constructor subscribes. Instances built by the parameterless constructor never
        // subscribe.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // This is null when the parameterless constructor was used, so there is nothing to detach.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The name of the command. Used in scripts to invoke this command.
    /// </summary>
    public override string Name => nameof(GetParticleSystem).ToLowerInvariant();

    /// <summary>
    /// Permissions required to execute this command.
    /// </summary>
    public override IEnumerable<string> Permissions => new[]
    {
        "interact"
    };

    /// <summary>
    /// Asynchronously retrieves the particle system configuration of an object.
    /// </summary>
    /// <param name="group">The group that has the permissions to execute the command.</param>
    /// <param name="args">Contains the ITEM name that holds the particle system and the optional RANGE defaulted to camera far.</param>
    /// <param name="millisecondsTimeout">The optional timeout in milliseconds.</param>
    /// <returns>A LSL representation of the Particle System.</returns>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // When no usable range is given, the search radius falls back to the camera's far
        // distance.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        // The item name is mandatory; without it no search is made.
        if (!args.GetAs("item", out string itemName))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        (bool found, Primitive foundPrimitive) = await Grid.Services.FindPrimitive(_corrade, itemName, range,
            millisecondsTimeout, _cancellationToken);
        // A failed search throws instead of yielding an empty result, so callers get either an
        // error or exactly one string.
        if (!found)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // The whole particle system is emitted as a single LSL string.
        yield return await foundPrimitive.ParticleSys.ToLSL();
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender becomes the current configuration, so later reads and Dispose use the
        // instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Changes a primitive's physics and shape flags in world. ExecuteCommand reads an optional range
 * (defaulting to the camera's far distance) and a required item, locates the primitive within that
 * range, and picks the connected simulator whose handle matches the primitive's region. Each flag
 * or physics property missing from the arguments falls back to the primitive's current value, and
 * all of them go out in one SetFlags call. The command yields no output. The configuration
 * reference is swapped for the sender on each PropertyChanged event, and the handler is detached
 * on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Helpers.Bits;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class SetPrimitiveFlags : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private global::Corrade.Logging.Log _log;

    public SetPrimitiveFlags()
    {
    }

    public SetPrimitiveFlags(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        global::Corrade.Logging.Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Every subscription made here is undone in Dispose, so a disposed command stops receiving
        // configuration changes.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so disposing such an instance
        // must skip the unsubscribe.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "setprimitiveflags";

    public override IEnumerable<string> Permissions =>
    [
        "interact"
    ];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // When no range is given, the search reaches as far as the agent's camera draw distance.
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        if (!args.GetAs("item", out string item))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        (bool succeeded, Primitive primitive) = await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!succeeded)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // The primitive may sit in a neighbouring region, and SetFlags needs the simulator for
        // that region; if the agent holds no connection there, the command fails with
        // RegionNotFound.
        Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
        if (simulator == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // Defaults come from the primitive's current flags, so a call giving only phantom=true
        // keeps physics, temporary and shadows as read from primitive.Flags instead of clearing
        // them.
        if (!args.GetAs("physics", out bool physics))
        {
            physics = BitTwiddling.IsMaskFlagSet(primitive.Flags, PrimFlags.Physics);
        }

        if (!args.GetAs("temporary", out bool temporary))
        {
            temporary = BitTwiddling.IsMaskFlagSet(primitive.Flags, PrimFlags.Temporary);
        }

        if (!args.GetAs("phantom", out bool phantom))
        {
            phantom = BitTwiddling.IsMaskFlagSet(primitive.Flags, PrimFlags.Phantom);
        }

        if (!args.GetAs("shadows", out bool shadows))
        {
            shadows = BitTwiddling.IsMaskFlagSet(primitive.Flags, PrimFlags.CastShadows);
        }

        // The shape type and the four physics numbers follow the same rule, falling back to the
        // primitive's PhysicsProps.
        if (!args.GetAs("type", out PhysicsShapeType type))
        {
            type = primitive.PhysicsProps.PhysicsShapeType;
        }

        if (!args.GetAs("density", out float density))
        {
            density = primitive.PhysicsProps.Density;
        }

        if (!args.GetAs("friction", out float friction))
        {
            friction = primitive.PhysicsProps.Friction;
        }

        if (!args.GetAs("restitution", out float restitution))
        {
            restitution = primitive.PhysicsProps.Restitution;
        }

        if (!args.GetAs("gravity", out float gravity))
        {
            gravity = primitive.PhysicsProps.GravityMultiplier;
        }

        // SetFlags takes every value in one call, which is why all nine had to be resolved first.
        _corrade.Objects.SetFlags(simulator, primitive.LocalID, physics, temporary, phantom, shadows, type,
            density, friction, restitution, gravity);

        // The command yields no result lines; success is signalled by finishing without an
        // exception.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender replaces the stored reference, so later reads use whichever configuration
        // raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

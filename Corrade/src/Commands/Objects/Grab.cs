/*
 * Implements the "grab" command. It reads optional vectors and a face index from the script
 * arguments, each defaulting to zero. It then finds the named primitive within a range and starts,
 * updates or ends a grab on it according to the "action" argument. The primitive lookup runs
 * before the action is examined, so every action, including an unrecognised one, needs a findable
 * item. The command yields no output lines: it either sends a grab request or throws a
 * CommandException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Grid;
using OpenMetaverse;
using OpenMetaverse.Types;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

public class Grab : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private global::Corrade.Logging.Log _log;

    public Grab()
    {
    }

    public Grab(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
                global::Corrade.Logging.Log log, CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // This subscription is paired with the removal in Dispose, since the event's delegate
        // would otherwise keep this command reachable from the configuration.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribe from configuration changes
        if (_configuration != null)
        {
            // The null check covers the parameterless constructor, which never assigns a
            // configuration.
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        // Call base class dispose
        base.Dispose(disposing);
    }

    public override string Name => "grab";

    public override System.Collections.Generic.IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        float range;
        if (!args.GetAs("range", out range))
        {
            // When no range is given, the search radius is the camera's far distance.
            range = _corrade.Self.Movement.Camera.Far;
        }

        string item;
        if (!args.GetAs("item", out item))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        Vector3 texture;
        if (!args.GetAs("texture", out texture))
        {
            texture = Vector3.Zero;
        }

        Vector3 offset;
        if (!args.GetAs("offset", out offset))
        {
            offset = Vector3.Zero;
        }

        Vector3 surface;
        if (!args.GetAs("surface", out surface))
        {
            surface = Vector3.Zero;
        }

        int face;
        if (!args.GetAs("face", out face))
        {
            // Face 0 is sent when none is supplied.
            face = 0;
        }

        Vector3 position;
        if (!args.GetAs("position", out position))
        {
            position = Vector3.Zero;
        }

        Vector3 normal;
        if (!args.GetAs("normal", out normal))
        {
            normal = Vector3.Zero;
        }

        Vector3 binormal;
        if (!args.GetAs("binormal", out binormal))
        {
            binormal = Vector3.Zero;
        }

        (bool success, Primitive primitive) = await _corrade.FindPrimitive(item, range,
            millisecondsTimeout, _cancellationToken
        );
        if (!success)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // The result of GetAs is ignored and the switch has no default, so a missing or unmatched
        // action sends nothing and the command ends quietly after the lookup.
        args.GetAs("action", out string action);
        switch (action)
        {
            case "start":
                // Start addresses the object by its LocalID and passes every vector, zero where
                // omitted.
                _corrade.Self.Grab(primitive.LocalID, offset, texture, surface, face, position,
                    normal, binormal);
                break;
            case "stop":
                // Stopping needs only the LocalID, so any supplied vectors and face are ignored.
                _corrade.Self.DeGrab(primitive.LocalID);
                break;
            case "update":
                // Unlike the other vectors, the target grab position has no default and must be
                // supplied for an update.
                if (!args.GetAs("grab", out Vector3 grab))
                {
                    throw new CommandException(Error.InvalidGrabPosition);
                }

                // Update addresses the object by its UUID, not the LocalID used by start and stop.
                _corrade.Self.GrabUpdate(primitive.ID, grab, offset, texture, surface, face, position, normal,
                    binormal);
                break;
        }

        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender is cast and stored so later reads see the changed configuration; a sender of
        // another type throws InvalidCastException.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

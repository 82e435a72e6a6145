/*
 * Implements the "createprimitive" command, which rezzes one primitive at a requested position and
 * reports the ID of the new object. ExecuteCommand reads and checks the script arguments, confirms
 * the agent may build on the target parcel, and teleports if the target is out of camera range. It
 * then switches the active group to the parcel's group and listens to object updates before asking
 * the simulator to add the prim. The first matching update, or a timer, completes a shared
 * TaskCompletionSource. Afterwards the listener is detached and the previous active group is
 * restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Helpers;
using Corrade.Helpers.Bits;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

// ReSharper disable once CheckNamespace

namespace Corrade
{
    namespace Commands
    {
        namespace Objects {

            public class CreatePrimitive : Command
            {
                /// <summary>
                /// Token handed in at construction; it also cancels the rez timeout delay, which
                /// ends the wait the same way a timeout does.
                /// </summary>
                readonly CancellationToken _cancellationToken;
                readonly Corrade _corrade;
                /// <summary>
                /// Not readonly because Configuration_PropertyChanged replaces it with whatever
                /// configuration object raised the change.
                /// </summary>
                CorradeConfiguration.CorradeConfiguration _configuration;
                Log _log;

                /// <summary>
                /// Leaves every field unset, so _configuration is null and Dispose skips the
                /// unsubscribe.
                /// </summary>
                public CreatePrimitive()
                {
                }

                public CreatePrimitive(
                    Corrade corrade,
                    CorradeConfiguration.CorradeConfiguration configuration,
                    Log log,
                    CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Keeps _configuration current; Dispose removes this subscription so the
                    // configuration object does not keep this command reachable.
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                }

                protected override void Dispose(bool disposing)
                {
                    // Guards the instance built by the parameterless constructor, whose
                    // configuration was never assigned.
                    if (_configuration != null)
                    {
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    }

                    base.Dispose(disposing);
                }

                public override string Name => "createprimitive";

                /// <summary>
                /// Callers need the "interact" permission to run this command.
                /// </summary>
                public override IEnumerable<string> Permissions =>
                    new[] { "interact" };

                /// <summary>
                /// Yields nothing until the rez has finished or failed, then yields each collected
                /// primitive ID; every failure surfaces as a CommandException.
                /// </summary>
                protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
                    ScriptInput args,
                    int millisecondsTimeout)
                {
                    var region = string.Empty;
                    var result = new List<string>();

                    #region Resolve target

                    // The resolved group becomes the group owner passed to AddPrim, independent of
                    // the parcel group activated further down.
                    var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

                    #endregion

                    #region Get Rotation

                    var rotation = Quaternion.Identity;
                    // Rotation is optional and falls back to identity, i.e. no rotation.
                    if (!args.GetAs("rotation", out rotation))
                    {
                        rotation = Quaternion.Identity;
                    }

                    #endregion

                    #region Get Position

                    Vector3 position;
                    if (!args.GetAs("position", out position))
                    {
                        throw new CommandException(Error.InvalidPosition);
                    }

                    // On Second Life a Z above 4096 is refused before any parcel lookup or
                    // teleport is attempted.
                    if (Grid.Helpers.IsSecondLife(_corrade) &&
                        position.Z > 4096d)
                    {
                        throw new CommandException(Error.PositionWouldExceedMaximumRezAltitude);
                    }

                    #endregion

                    #region Get Region

                    var simulator = _corrade.Network.CurrentSim;

                    // A region argument is matched case-insensitively against the simulators the
                    // client is connected to; a name with no match leaves simulator null and fails
                    // just below.
                    if (args.GetAs("region", out region))
                    {
                        simulator = _corrade.Network.Simulators.FirstOrDefault(
                            o =>
                                string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
                    }

                    if (simulator == null)
                    {
                        throw new CommandException(Error.RegionNotFound);
                    }

                    #endregion

                    #region GetTarget parcel information

                    (var success, Parcel parcel) = await Services.GetParcelAtPosition(_corrade, simulator, position, millisecondsTimeout, _cancellationToken);
                    if (!success)
                    {
                        throw new CommandException(Error.CouldNotFindParcel);
                    }

                    #endregion

                    (success, var groups) = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);

                    #region If we are not allowed to create objects on this parcel then stop

                    // Building is allowed if any one test passes: estate manager, parcel open to
                    // all, agent owns the parcel, parcel open to its group and the agent is a
                    // member, or the agent holds AllowRez in the parcel group. Because &&
                    // short-circuits, the group-power query only goes out when every cheaper test
                    // has failed.
                    if (!simulator.IsEstateManager &&
                        !parcel.Flags.IsMaskFlagSet(ParcelFlags.CreateObjects) &&
                        !parcel.OwnerID.Equals(_corrade.Self.AgentID) &&
                        (!parcel.Flags.IsMaskFlagSet(ParcelFlags.CreateGroupObjects) ||
                         !groups.Keys.Contains(parcel.GroupID)) &&
                        !await Services.HaveGroupPowers(_corrade, parcel.GroupID, GroupPowers.AllowRez, millisecondsTimeout, _cancellationToken))
                    {
                        throw new CommandException(Error.NoGroupPowerForCommand);
                    }

                    #endregion

                    #region Get Scale

                    Vector3 scale;
                    if (!args.GetAs("scale", out scale))
                    {
                        scale = Constants.Grid.PRIMITIVES.DEFAULT_NEW_PRIMITIVE_SCALE;
                    }

                    // Size limits are enforced only on Second Life: every axis must lie in [0.01,
                    // 64], so a scale of (0.005, 1, 1) or (1, 1, 65) is rejected.
                    if (Grid.Helpers.IsSecondLife(_corrade))
                    {
                        if ((scale.X < 0.01) ||
                            (scale.Y < 0.01) ||
                            (scale.Z < 0.01) ||
                            (scale.X > 64) ||
                            (scale.Y > 64) ||
                            (scale.Z > 64))
                        {
                            throw new CommandException(
                                Error.ScaleWouldExceedBuildingConstraints);
                        }
                    }

                    #endregion

                    #region Get Flags

                    // Each physics setting below has its own default when omitted, and all of them
                    // are applied in one SetFlags call once the prim appears.
                    bool physics;
                    if (!args.GetAs("physics", out physics))
                    {
                        physics = false;
                    }

                    bool temporary;
                    if (!args.GetAs("temporary", out temporary))
                    {
                        temporary = false;
                    }

                    bool phantom;
                    if (!args.GetAs("phantom", out phantom))
                    {
                        phantom = false;
                    }

                    bool shadows;
                    if (!args.GetAs("shadows", out shadows))
                    {
                        shadows = false;
                    }

                    PhysicsShapeType physicsShapeType;
                    if (!args.GetAs("type", out physicsShapeType))
                    {
                        physicsShapeType = default(PhysicsShapeType);
                    }

                    float density;
                    if (!args.GetAs("density", out density))
                    {
                        density = 1000f;
                    }

                    float friction;
                    if (!args.GetAs("friction", out friction))
                    {
                        friction = 0.6f;
                    }

                    float restitution;
                    if (!args.GetAs("restitution", out restitution))
                    {
                        restitution = 0.5f;
                    }

                    float gravity;
                    if (!args.GetAs("gravity", out gravity))
                    {
                        gravity = 1f;
                    }

                    #endregion

                    #region Get Shape

                    // Without a shape argument the prim is built as a cube.
                    var constructionData = Constants.Grid.OBJECTS.PRIMTIVE_BODIES.CUBE;
                    string shape;

                    if (args.GetAs("shape", out shape))
                    {
                        Primitive.ConstructionData cd;
                        // Shape names are looked up in the PRIMITIVE_BODIES table; a name absent
                        // from it is refused rather than falling back to the cube.
                        if (!Constants.Grid.PRIMITIVE_BODIES.TryGetValue(shape, out cd))
                            throw new CommandException(Error.UnknownType);
                        constructionData = cd;
                    }

                    #endregion

                    #region Apply construction data

                    CSV data;
                    // Runs after shape selection, so CSV data overrides individual fields of the
                    // chosen shape's construction data.
                    if (args.GetAs("data", out data))
                    {
                        constructionData = ScriptSerializer.ObjectFromCSV(constructionData, data);
                    }

                    #endregion

                    #region Get Prim flags

                    PrimFlags primFlags;
                    if (!args.GetAs("flags", out primFlags))
                    {
                        primFlags = default(PrimFlags);
                    }

                    #endregion

                    #region Get Permissions

                    OpenMetaverse.Permissions permissions;
                    if (!args.GetAs("permissions", out permissions))
                    {
                        permissions = default;
                    }

                    #endregion

                    #region Get Name

                    string name;
                    // Length is checked only on Second Life and only when a name was given; 63
                    // characters pass, 64 throw.
                    if (args.GetAs("name", out name) && Grid.Helpers.IsSecondLife(_corrade) && (name.Length > 63))
                    {
                        throw new CommandException(Error.NameTooLarge);
                    }

                    #endregion

                    #region Get Description

                    string description;
                    // Same pattern as the name: on Second Life a 128-character description throws
                    // while 127 passes.
                    if (args.GetAs("description", out description) && Grid.Helpers.IsSecondLife(_corrade) &&
                        (description.Length > 127))
                    {
                        throw new CommandException(
                            Error.DescriptionTooLarge);
                    }

                    #endregion

                    #region Move to target

                    // Completed by whichever comes first, the update handler with true or the
                    // timeout continuation with false; TrySetResult makes the later caller a
                    // no-op.
                    var taskCompletionSource = new TaskCompletionSource<bool>();

                    // Distance is measured in global coordinates, the target taken against the
                    // chosen simulator and the agent against the current one. The agent teleports
                    // only when the target lies beyond the camera's far distance.
                    if (Vector3d.Distance(Grid.Helpers.GlobalPosition(simulator, position),
                            Grid.Helpers.GlobalPosition(_corrade.Network.CurrentSim, _corrade.Self.SimPosition)) >
                        _corrade.Self.Movement.Camera.Far)
                    {
                        if (Grid.Helpers.IsSecondLife(_corrade) &&
                            _corrade.ThrottleTeleport.IsThrottled)
                        {
                            throw new CommandException(Error.TeleportThrottled);
                        }

                        // Teleports to the chosen region, to the target position and facing
                        // that same point.
                        if (!_corrade.Self.Teleport(simulator.Handle, position, position))
                        {
                            throw new CommandException(
                                Error.TeleportFailed,
                                _corrade.Self.TeleportMessage);
                        }
                    }

                    #endregion

                    // Remembers the active group so it can be restored on both the success and the
                    // timeout path.
                    var oldGroupUUID = _corrade.Self.ActiveGroup;
                    _corrade.Groups.ActivateGroup(parcel.GroupID);
                    // Treats any object update whose prim carries CreateSelected as the newly
                    // rezzed prim. It then applies the remaining settings by local ID in the
                    // chosen simulator.
                    EventHandler<PrimEventArgs> primChangedEventHandler = (s, e) =>
                    {
                        // Updates without CreateSelected are ignored; AddPrim sets that flag below
                        // precisely so the new object can be picked out here.
                        if (!e.Prim.Flags.IsMaskFlagSet(PrimFlags.CreateSelected))
                            return;
                        result.Add((string)e.Prim.ID);

                        _corrade.Objects.SetFlags(simulator,
                            e.Prim.LocalID,
                            physics,
                            temporary,
                            phantom,
                            shadows,
                            physicsShapeType,
                            density,
                            friction,
                            restitution,
                            gravity);
                        // Moves the prim again to the requested position once it exists.
                        _corrade.Objects.SetPosition(simulator, e.Prim.LocalID, position, false);

                        // Name and description are sent only when non-empty, so omitted arguments
                        // leave the simulator's own defaults.
                        if (!string.IsNullOrEmpty(name))
                        {
                            _corrade.Objects.SetName(simulator, e.Prim.LocalID, name);
                        }

                        if (!string.IsNullOrEmpty(description))
                        {
                            _corrade.Objects.SetDescription(simulator, e.Prim.LocalID, description);
                        }

                        // Permissions are pushed only when they differ from NoPermissions.
                        if (permissions != OpenMetaverse.Permissions.NoPermissions)
                        {
                            Grid.Helpers.SetPrimitivePermissions(_corrade, simulator, new List<uint> { e.Prim.LocalID }, permissions); 
                        }

                        taskCompletionSource.TrySetResult(true);
                    };
                    // Subscribed before AddPrim so an update arriving immediately after the
                    // request cannot be missed.
                    _corrade.Objects.ObjectUpdate += primChangedEventHandler;
                    // ContinueWith with default options also runs when the delay is cancelled, so
                    // cancellation resolves the wait as false. Passing CancellationToken.None
                    // keeps the continuation itself from being cancelled.
                    Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);

                    // CreateSelected is OR-ed into the caller's flags; the handler depends on it
                    // to recognise the resulting update.
                    _corrade.Objects.AddPrim(simulator, constructionData, groupUUID, position, scale, rotation,
                        primFlags | PrimFlags.CreateSelected);

                    // False means the timer or cancellation won; the handler is detached and the
                    // group restored before throwing.
                    if (!await taskCompletionSource.Task)
                    {
                        _corrade.Objects.ObjectUpdate -= primChangedEventHandler;
                        _corrade.Groups.ActivateGroup(oldGroupUUID);
                        throw new CommandException(
                            Error.TimeoutRezzingPrimitive);
                    }

                    // Detaching here stops further updates from adding IDs to result while it is
                    // enumerated below.
                    _corrade.Objects.ObjectUpdate -= primChangedEventHandler;
                    _corrade.Groups.ActivateGroup(oldGroupUUID);

                    // The handler may have run more than once before detachment, so every
                    // collected ID is yielded.
                    foreach (var item in result)
                        yield return item;
                }

                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    // Stores the configuration object that raised the change event.
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                }
            }
        }
    }
}

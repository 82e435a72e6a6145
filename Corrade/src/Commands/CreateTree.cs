/*
 * Runs the "createtree" command, which plants a tree at a given position in the current or a named
 * region. It resolves the target group, then reads and checks the position, region, scale, tree
 * type and optional rotation and "new" flag. On a Second Life grid it also enforces altitude and
 * size limits. It finds the parcel at the position and checks rez rights there. It then makes the
 * parcel's group the active group around the AddTree request and restores the earlier group
 * afterwards.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using System.Collections;
using Corrade.Constants;
using Corrade.Serialization;
using System.Collections.Generic;
using OpenMetaverse;
using OpenMetaverse.Assets;
using Corrade.Grid;

namespace Corrade.Commands
{
    namespace SimulatorCommands
    {
        public class CreateTree : Command
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade _corrade;
            private CorradeConfiguration.CorradeConfiguration _configuration;
            private global::Corrade.Logging.Log _log;

            public CreateTree() {}

            public CreateTree(
                Corrade corrade,
                CorradeConfiguration.CorradeConfiguration configuration,
                global::Corrade.Logging.Log log,
                CancellationToken cancellationToken)
                : base(corrade, configuration, log, cancellationToken)
            {
                _corrade = corrade;
                _configuration = configuration;
                _log = log;
                _cancellationToken = cancellationToken;
                // The handler replaces the stored configuration with whichever object raises the
                // change; Dispose detaches it again.
                _configuration.PropertyChanged += Configuration_PropertyChanged;
            }

            protected override void Dispose(bool disposing)
            {
                // The parameterless constructor leaves the configuration null, so there is no
                // handler to detach in that case.
                if (_configuration != null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }
                base.Dispose(disposing);
            }

            public override string Name => "createtree";

            public override IEnumerable<string> Permissions => ["interact"];

            protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
            {
                // The target group is resolved before any argument is checked; it is used in the
                // rez-rights test and is also passed to AddTree as the tree's group.
                var targetGroupUUID
                    = await Grid.Helpers.ResolveTargetGroup(
                        args,
                        _corrade,
                        group,
                        millisecondsTimeout,
                        _cancellationToken);

                // Retrieve optional arguments.
                if (!args.GetAs("rotation", out Quaternion rotation))
                {
                    // When no rotation is given, the tree is planted unrotated.
                    rotation = Quaternion.Identity;
                }

                // Retrieve the position of the object.
                if (!args.GetAs("position", out Vector3 position))
                {
                    throw new CommandException(Error.InvalidPosition);
                }

                // The altitude cap is applied only on Second Life grids: Z = 4096 passes, while Z
                // = 4096.5 is rejected.
                if (global::Corrade.Grid.Helpers.IsSecondLife(_corrade) &&
                    position.Z > 4096d)
                {
                    throw new CommandException(Error.PositionWouldExceedMaximumRezAltitude);
                }

                OpenMetaverse.Simulator targetSimulator = _corrade.Network.CurrentSim;

                // Ensure that if the region flag is specified that the object is placed in that other region.
                if (args.GetAs("region", out string region))
                {
                    // Region names are matched without regard to case; if no connected simulator
                    // matches, the result is null and the check below rejects it.
                    targetSimulator = _corrade.Network.Simulators
                        .FirstOrDefault(sim =>
                            string.Equals(sim.Name,
                                          region,
                                          StringComparison.OrdinalIgnoreCase));
                }

                if (targetSimulator == null)
                {
                    throw new CommandException(Error.RegionNotFound);
                }

                // Check that creating the object is allowed by retrieving the parcel at position.
                var parcelResponse =
                    await global::Corrade.Grid.Services.GetParcelAtPosition(_corrade, targetSimulator, position,
                        millisecondsTimeout, _cancellationToken);
                // Item1 tells whether a parcel was found, and Item2 holds that parcel.
                if (!parcelResponse.Item1)
                {
                    throw new CommandException(Error.CouldNotFindParcel);
                }

                // Rezzing is allowed if the agent is an estate manager or owns the parcel.
                // Otherwise the parcel's group must equal the target group, and the agent must
                // hold AllowRez in it. For example, a group-owned parcel whose group differs from
                // the target group is refused before any powers are queried.
                if ((!targetSimulator.IsEstateManager &&
                     parcelResponse.Item2.OwnerID != _corrade.Self.AgentID) &&
                    (parcelResponse.Item2.GroupID != targetGroupUUID ||
                     !await global::Corrade.Grid.Services.HaveGroupPowers(_corrade, parcelResponse.Item2.GroupID,
                         GroupPowers.AllowRez, millisecondsTimeout,
                         _cancellationToken))
                   )
                {
                    throw new CommandException(Error.NoGroupPowerForCommand);
                }

                // Retrieve optional arguments.
                if (!args.GetAs("scale", out Vector3 scale))
                {
                    scale = global::Corrade.Constants.Grid.PRIMITIVES.DEFAULT_NEW_PRIMITIVE_SCALE;
                }

                // If this is a Second Life grid check the scale against the building constraints.
                if (global::Corrade.Grid.Helpers.IsSecondLife(_corrade))
                {
                    // Each axis must lie within 0.01 to 64 inclusive: a scale of (0.005, 1, 1)
                    // fails on X, and (1, 1, 64) passes.
                    if (scale.X < 0.01 || scale.Y < 0.01 || scale.Z < 0.01 ||
                        scale.X > 64d || scale.Y > 64d ||
                        scale.Z > 64d)
                    {
                        throw new CommandException(Error.ScaleWouldExceedBuildingConstraints);
                    }
                }

                // Retrieve the type of tree.
                if (!args.GetAs("type",
                        out Tree tree))
                {
                    throw new CommandException(Error.UnknownTreeType);
                }

                // Retrieve optional arguments.
                if (!args.GetAs("new", out bool create))
                {
                    // The "new" argument defaults to true and is passed as the last argument to
                    // AddTree.
                    create = true;
                }

                // Save the currently active group and switch to the target group.
                var currentGroupUUID = _corrade.Self.ActiveGroup;

                // The parcel's group is made active only for the AddTree request, and the group
                // saved above is reactivated right after it.
                _corrade.Groups.ActivateGroup(parcelResponse.Item2.GroupID);

                _corrade.Objects.AddTree(targetSimulator, scale, rotation, position, tree, targetGroupUUID, create);

                _corrade.Groups.ActivateGroup(currentGroupUUID);

                // The command produces no output lines.
                yield break;
            }

            private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Helpers.Bits;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class Rez : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Rez()
        {
        }

        public Rez(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Subscribe to changes in the config.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        ///     Disposes of unmanaged resources.
        /// </summary>
        /// <param name="disposing">indicates the method is called from a Dispose action</param>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribe from changes in the config.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "rez";

        public override IEnumerable<string> Permissions => ["inventory"];

        /// <summary>
        /// Yields one string, the new root primitive's ID. Every check before the rez throws, so
        /// nothing is placed unless all of them pass.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var agentUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            if (!args.GetAs("position", out Vector3 position)) throw new CommandException(Error.InvalidPosition);
            // On Second Life, a position above Z 4096 is refused before any inventory lookup.
            if (Grid.Helpers.IsSecondLife(_corrade) && position.Z > 4096d)
                throw new CommandException(Error.PositionWouldExceedMaximumRezAltitude);
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryItem item, out bool isGroup))
                throw new CommandException(Error.InventoryItemNotFound);

            // Store the parent of the item.
            var fromFolder = item.ParentUUID;

            if (!Grid.Inventory.IsAttachable(item))
                throw new CommandException(Error.InvalidItemType);

            // This is the current simulator by default.
            Simulator simulator = _corrade.Network.CurrentSim;

            // Optionally a region parameter can be passed.
            var region = string.Empty;
            // An unknown region name sets the simulator to null, which is rejected just below.
            if (args.GetAs("region", out region))
                simulator = _corrade.Network.Simulators.FirstOrDefault(
                    sim => string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));

            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);

            // The parcel is looked up in the chosen simulator, so the permission checks use that
            // region's land.
            var (success, parcel) = await Grid.Services.GetParcelAtPosition(
                _corrade, simulator, position, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.CouldNotFindParcel);
            var groups = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            // If rezzing in a parcel that does not allow object creation, that is not owned by the agent,
            // that does not allow group objects for a group the agent is in and if the agent lacks the
            // rez power in the parcel group, bail.
            if (!simulator.IsEstateManager &&
                !parcel.Flags.IsMaskFlagSet(ParcelFlags.CreateObjects) &&
                !parcel.OwnerID.Equals(_corrade.Self.AgentID) &&
                (!parcel.Flags.IsMaskFlagSet(ParcelFlags.CreateGroupObjects)
                 || !groups.Item2.ContainsKey(parcel.GroupID))
                && !await Grid.Services.HaveGroupPowers(_corrade, parcel.GroupID, GroupPowers.AllowRez,
                    millisecondsTimeout, _cancellationToken))
                throw new CommandException(Error.NoGroupPowerForCommand);
            // With no rotation given, the object is placed unrotated with Quaternion.Identity.
            var rotation = !args.GetAs("rotation", out Quaternion rotation1) ? Quaternion.Identity : rotation1;
            var uniform = true;
            if (args.GetAs("scale", out Vector3 scale))
            {
                // Limits apply on Second Life only: each axis must be between 0.01 and 64, so
                // 0.005 or 65 on any axis is rejected.
                if (Grid.Helpers.IsSecondLife(_corrade) &&
                    (scale.X < 0.01 || scale.Y < 0.01 ||
                     scale.Z < 0.01 ||
                     scale.X > 64d || scale.Y > 64d ||
                     scale.Z > 64d))
                    throw new CommandException(Error.ScaleWouldExceedBuildingConstraints);

                // Scaling changes the object, so the owner must hold modify rights on the item
                // even when the scale is within range.
                if (!item.Permissions.OwnerMask.HasFlag(PermissionMask.Modify))
                    throw new CommandException(Error.NoPermissionsForItem);

                // Uniform defaults to true and is only read once a scale has been given.
                if (args.GetAs("uniform", out bool uniformArgument))
                    uniform = uniformArgument;
            }

            // If the rez position is beyond the draw distance, teleport to it.
            if (Vector3d.Distance(Grid.Helpers.GlobalPosition(simulator, position),
                    Grid.Helpers.GlobalPosition(_corrade.Network.CurrentSim, _corrade.Self.SimPosition)) >
                _corrade.Self.Movement.Camera.Far)
            {
                // Bail if teleports are throttled.
                if (Grid.Helpers.IsSecondLife(_corrade) &&
                    _corrade.ThrottleTeleport.IsThrottled)
                    throw new CommandException(Error.TeleportThrottled);
                // The teleport goes to the chosen region's handle,
                // and uses the rez position as both destination and look-at point.
                if (!_corrade.Self.Teleport(simulator.Handle, position, position))
                    throw new CommandException(Error.TeleportFailed, _corrade.Self.TeleportMessage);
            }

            // Wait for primitives or timeout.
            var taskCompletionSource = new TaskCompletionSource<(bool, Primitive)>();

            // Wait for a newly created root primitive.
            void ObjectUpdateHandler(object sender, PrimEventArgs e)
            {
                var prim = e.Prim;
                // Only for new objects.
                if (!prim.Flags
                        .IsMaskFlagSet(PrimFlags
                            .CreateSelected))
                    return;
                // Most likely a linkset.
                if (prim.ParentID != 0) return;
                // TrySetResult keeps the first matching root primitive. A later update, or the
                // timeout firing after a match, is ignored.
                taskCompletionSource.TrySetResult((true, prim));
            }

            // Change the active group.
            var activeGroup = _corrade.Self.ActiveGroup;
            // The parcel group is made active so the rez counts as a group object on parcels that
            // allow them; the previous group is restored after the wait.
            _corrade.Groups.ActivateGroup(parcel.GroupID);

            // The handler is attached before the rez request, so an update that arrives at once is
            // still caught.
            _corrade.Objects.ObjectUpdate += ObjectUpdateHandler;

            // Cancel waiting for the new object.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(delegate
            {
                return taskCompletionSource.TrySetResult((false, null));
            }, CancellationToken.None);

            // Rez the object from the inventory.
            _corrade.Inventory.RequestRezFromInventory(simulator, rotation, position, item, agentUUID, UUID.Random(),
                true);

            // Wait until the primitive has been rezzed.
            (bool success, Primitive prim) result = await taskCompletionSource.Task;
            
            // Remove the object updates handler.
            _corrade.Objects.ObjectUpdate -= ObjectUpdateHandler;
            
            // Reset the active group.
            _corrade.Groups.ActivateGroup(activeGroup);

            if (!result.success)
                throw new CommandException(Error.TimeoutRezzingPrimitive);
            
            // Position and rotation are sent again to the new object after it appears.
            _corrade.Objects.SetPosition(simulator, result.prim.LocalID, position);
            _corrade.Objects.SetRotation(simulator, result.prim.LocalID, rotation);
            // Without a scale argument the scale stays Vector3.Zero and the object keeps its
            // stored size.
            if (scale != Vector3.Zero)
                _corrade.Objects.SetScale(simulator, result.prim.LocalID, scale, false, uniform);
            // The source folder is marked stale, since rezzing may take the item out of it.
            var inventoryFolder = _corrade.Inventory.Store.GetNodeFor(fromFolder);
            if (inventoryFolder != null)
                inventoryFolder.NeedsUpdate = true;
            yield return (string)result.prim.ID;
        }

        /// <summary>
        /// Keeps the reference to the configuration object that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Handles the "teleport" command, which requires the "movement" permission. ExecuteCommand reads
 * the "entity" argument and hands the request to one of three private methods. Each method works
 * out a destination: a landmark's asset, a region given by name or UUID with a local position, or
 * a position on the whole grid. Each then refuses when running on Second Life while the teleport
 * throttle is engaged, stands the agent up if it is seated, runs the deanimate helper and asks the
 * client to teleport. A failed teleport throws with the client's teleport message. Afterwards an
 * optional "fly" argument sets flying, and the region and global paths also turn the agent toward
 * the "turnto" vector.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

#endregion

namespace Corrade.Commands.Movement
{
    public class Teleport : Command
    {
        /// <summary>
        /// Passed to the region resolvers and the deanimate helper so their waits end when the
        /// token is cancelled.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender of each
        /// change notification.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Teleport()
        {
        }

        public Teleport(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler again, so the configuration's event does not keep
            // holding a disposed command.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "teleport";

        public override IEnumerable<string> Permissions => new[] {"movement"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            args.GetAs("entity", out string entity);
            // Any value other than the three names below, including null, goes to default and
            // throws UnknownEntity. No output is yielded, so a caller learns of failure only
            // through the exceptions thrown.
            switch (entity)
            {
                case "global":
                    await TeleportGlobal(args, millisecondsTimeout);
                    break;
                case "region":
                    await TeleportRegion(args, millisecondsTimeout);
                    break;
                case "landmark":
                    await TeleportLandmark(args, millisecondsTimeout);
                    break;
                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        ///     Makes the agent teleport to a landmark.
        /// </summary>
        /// <param name="args">Script arguments -- must contain the item</param>
        /// <param name="millisecondsTimeout">the command timeout in milliseconds</param>
        private async Task TeleportLandmark(ScriptInput args, int millisecondsTimeout)
        {
            // The "item" argument is resolved to an inventory landmark within the command timeout,
            // and the teleport targets the landmark's AssetUUID rather than the inventory item
            // itself.
            if (!args.GetAs<InventoryLandmark>(_corrade, "item", millisecondsTimeout, out var landmark, out _))
                throw new CommandException(Error.NoItemSpecified);
            // The throttle is only consulted on Second Life; other grids skip this check.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                if (_corrade.ThrottleTeleport.IsThrottled)
                    throw new CommandException(Error.TeleportThrottled);
            }

            // Stand up first when sitting on the ground or on an object, where SittingOn holds a
            // non-zero local ID.
            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            // Optionally deanimate avatar.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            if (!_corrade.Self.Teleport(landmark.AssetUUID))
            {
                throw new CommandException(Error.TeleportFailed, _corrade.Self.TeleportMessage);
            }

            // Flying changes only when "fly" parses as a bool; if it is missing, the current
            // flying state is left as it is.
            if (args.GetAs("fly", out bool fly))
                _corrade.Self.Fly(fly);
        }

        /// <summary>
        ///     Teleport to a region.
        /// </summary>
        /// <param name="args">the data</param>
        private async Task TeleportRegion(ScriptInput args, int millisecondsTimeout)
        {
            // Without "turnto", the agent's current look direction serves both as the teleport
            // look-at and as the final TurnToward target.
            if (!args.GetAs("turnto", out Vector3 lookAt))
                lookAt = _corrade.Self.LookAt;
            if (!args.GetAs("position", out Vector3 position))
                throw new CommandException(Error.NoPositionProvided);
            // An omitted region means the current one, so the position is then read as local to
            // the simulator the agent is in.
            if (!args.GetAs("region", out string region))
                region = _corrade.Network.CurrentSim.Name;
            // A UUID is turned into a handle and then a name so the checks below only deal with
            // names. The handle lookup may wait up to the command timeout, while the name lookup
            // uses the services timeout.
            if (UUID.TryParse(region, out var regionUUID))
            {
                var (result, regionHandle) = await Resolvers.RegionUUIDToHandle(_corrade, regionUUID,
                    millisecondsTimeout, _cancellationToken);
                if (!result)
                    throw new CommandException(Error.RegionNotFound);
                (var success, region) = Resolvers.RegionHandleToName(_corrade, regionHandle, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!success)
                    throw new CommandException(Error.TimeoutGettingRegion);
            }

            // This is an exact string match against the current simulator name. Example: standing
            // at (128,128,25) and asking for (128,128.5,25) in the same region gives a distance of
            // 0.5, which is under 1, so DestinationTooClose is thrown.
            if (region == _corrade.Network.CurrentSim.Name &&
                (Vector3.Distance(_corrade.Self.SimPosition, position) < 1f))
                throw new CommandException(Error.DestinationTooClose);

            // Names are resolved back to a handle here, including names that were just derived
            // from a UUID above.
            var (regionResult, fetchedRegionHandle) =
                await Resolvers.RegionNameToHandle(_corrade, region, millisecondsTimeout, _cancellationToken);
            if (!regionResult)
                throw new CommandException(Error.RegionNotFound);

            // The throttle is checked only after all lookups, so a throttled request still
            // performs them before being refused.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                if (_corrade.ThrottleTeleport.IsThrottled)
                    throw new CommandException(Error.TeleportThrottled);
            }

            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            // Optionally deanimate avatar.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            if (!_corrade.Self.Teleport(fetchedRegionHandle, position, lookAt))
            {
                throw new CommandException(Error.TeleportFailed, _corrade.Self.TeleportMessage);
            }

            if (args.GetAs("fly", out bool fly))
                _corrade.Self.Fly(fly);
            // Turn toward the position desired.
            _corrade.Self.Movement.TurnToward(lookAt, true);
        }

        /// <summary>
        ///     Teleports Corrade in a global position.
        /// </summary>
        /// <param name="args">the global position</param>
        /// <param name="millisecondsTimeout">the command timeout in milliseconds</param>
        private async Task TeleportGlobal(ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("turnto", out Vector3 lookAt))
                lookAt = _corrade.Self.LookAt;
            if (!args.GetAs("position", out Vector3 position))
                throw new CommandException(Error.NoPositionProvided);
            // Splits the global X and Y into a region handle and writes the offsets inside that
            // region back into position, leaving Z unchanged. Example: with 256-metre regions, a
            // global X of 256128 lands in the region starting at 256000 with a local X of 128.
            var globalRegionHandle = OpenMetaverse.Helpers.GlobalPosToRegionHandle(position.X, position.Y,
                out position.X, out position.Y);
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                if (_corrade.ThrottleTeleport.IsThrottled)
                    throw new CommandException(Error.TeleportThrottled);
            }

            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            // Optionally deanimate avatar.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            if (!_corrade.Self.Teleport(globalRegionHandle, position, lookAt))
            {
                throw new CommandException(Error.TeleportFailed, _corrade.Self.TeleportMessage);
            }

            if (args.GetAs("fly", out bool fly))
                _corrade.Self.Fly(fly);
            // The turn is sent after the teleport call returns, so it applies to the agent at its
            // destination.
            _corrade.Self.Movement.TurnToward(lookAt, true);
        }
    }
}

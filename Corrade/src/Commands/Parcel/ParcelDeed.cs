/*
 * Deeds a land parcel to a group. It resolves the target group, takes the parcel position from the
 * arguments or the avatar, and picks the region by name or falls back to the current one. It then
 * loads the parcel and checks that the agent is estate manager or owner, or that the parcel is
 * already set to the target group and the agent holds the land deed power there. Last, it switches
 * the active group to the target, sends the deed and switches back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands
{
    /// <summary>
    /// Command for deeding land parcels to groups
    /// </summary>
    public class ParcelDeed : Command
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Replaced with the event sender on each configuration change, so Dispose unsubscribes
        /// from the instance that last raised it.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public ParcelDeed()
        {
        }

        public ParcelDeed(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // The configuration's event holds a reference to this command until Dispose removes
            // the handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never sets _configuration, so it can still be null
            // here.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "parceldeed";
        public override IEnumerable<string> Permissions => ["land"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The group the parcel is deeded to; it is also compared against the parcel's group in
            // the permission check.
            var targetGroup = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            // Get the parcel position or use the position of the avatar.
            if (!args.GetAs("position", out Vector3 simPosition))
            {
                simPosition = _corrade.Self.SimPosition;
            }

            // Get the region simulator based on the input or fall back to the current region.
            var sim = _corrade.Network.CurrentSim;
            // A region name that matches no connected simulator leaves sim null, which the next
            // check rejects.
            if (args.GetAs("region", out string region))
            {
                sim = _corrade.Network.Simulators.FirstOrDefault(o =>
                    string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
            }

            if (sim == null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // Check if the agent has powers or if the parcel is not owned by the current agent.
            var (success, parcel) = await Services.GetParcelAtPosition(_corrade, sim, simPosition, millisecondsTimeout,
                _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }
            // Example: an agent that owns the parcel passes at once. A non-owner passes only if
            // the parcel's group equals targetGroup and HaveGroupPowers confirms LandDeed. Because
            // of short-circuiting, group powers are queried only when the first clause fails and
            // the groups match.
            if (!(sim.IsEstateManager || parcel.OwnerID == _corrade.Self.AgentID) && !(parcel.GroupID == targetGroup &&
                  await Services.HaveGroupPowers(_corrade, parcel.GroupID, GroupPowers.LandDeed,
                      millisecondsTimeout, _cancellationToken)))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // Saves the active group so the deed is sent while targetGroup is active and the
            // earlier group is restored afterwards.
            var _currentGroupUUID = _corrade.Self.ActiveGroup;
            _corrade.Groups.ActivateGroup(targetGroup);
            _corrade.Parcels.DeedToGroup(sim, parcel.LocalID, targetGroup);
            _corrade.Groups.ActivateGroup(_currentGroupUUID);

            // Produces no output lines; success is completing without an exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

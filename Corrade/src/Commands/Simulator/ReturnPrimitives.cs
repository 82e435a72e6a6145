/*
 * Returns objects owned by one resolved agent, either from parcels or across a whole region's
 * estate. ExecuteCommand resolves the agent UUID and picks the current simulator or the one named
 * by "region", then dispatches on "entity" to the parcel or estate routine. The parcel routine
 * gathers either every parcel of the simulator or the one at "position". If the agent is not an
 * estate manager, it checks group powers and parcel ownership before sending one return per
 * parcel. The estate routine requires estate-manager rights and issues a single sim-wide return.
 * The configuration field follows PropertyChanged notifications until Dispose unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.SimulatorCommands
{
    public class ReturnPrimitives : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public ReturnPrimitives()
        {
        }

        public ReturnPrimitives(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribing here is paired with the unsubscription in Dispose, so the handler does
            // not keep this command reachable from the configuration object.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so Dispose must not
            // unsubscribe in that case.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "returnprimitives";

        public override IEnumerable<string> Permissions
        {
            get { return ["land"]; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // This UUID is the target whose objects are returned in both the parcel and estate
            // paths.
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            var simulator = _corrade.Network.CurrentSim;
            var region = string.Empty;
            // Without a "region" argument the current simulator is kept; a name that matches no
            // connected simulator (case-insensitive) makes FirstOrDefault yield null, which the
            // check below turns into RegionNotFound.
            switch (args.GetAs("region", out region))
            {
                case true:
                    simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                        string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
                    break;
            }

            if (simulator is null) throw new CommandException(Error.RegionNotFound);

            var entity = string.Empty;
            // Matching is case-sensitive, so any value other than exactly "parcel" or "estate"
            // falls to the default branch.
            args.GetAs("entity", out entity);
            switch (entity)
            {
                case "parcel":
                    await ReturnParcelPrimitives(agentUUID, simulator, group, args, millisecondsTimeout);
                    break;

                case "estate":
                    await ReturnEstatePrimitives(agentUUID, simulator, args, millisecondsTimeout);
                    break;

                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            // Nothing is yielded; success is signalled by finishing without a CommandException.
            yield break;
        }

        /// <summary>
        /// Replaces the stored reference with the sender, so later reads see the configuration
        /// object that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;

        private async Task ReturnParcelPrimitives(UUID agentUUID,
            OpenMetaverse.Simulator simulator, CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Get the appropriate parcel.
            var parcels = new List<OpenMetaverse.Parcel>();
            // Without a "position", every parcel of the simulator is targeted; with one, only the
            // parcel containing that point is targeted.
            switch (args.GetAs("position", out Vector3 position))
            {
                case false:
                    if (!await Grid.Services.RequestAllSimParcels(_corrade, simulator, millisecondsTimeout,
                            _cancellationToken))
                    {
                        throw new CommandException(Error.TimeoutGettingParcels);
                    }

                    // Parcels are copied only after the full parcel request has succeeded,
                    // otherwise the simulator's parcel list could be incomplete.
                    simulator.Parcels.ForEach(o => parcels.Add(o));
                    break;

                default:
                    var (success, primitive) = await Grid.Services.GetParcelAtPosition(_corrade, simulator, position,
                        millisecondsTimeout, _cancellationToken);

                    if (!success)
                        throw new CommandException(Error.CouldNotFindParcel);

                    parcels.Add(primitive);
                    break;
            }

            // Return type.
            switch (args.GetAs("type", out ObjectReturnType type))
            {
                // A missing or unparsable "type" defaults to returning objects of type Other.
                case false:
                    type = ObjectReturnType.Other;
                    break;
            }

            // Bail early if we are not an estate manager and we don't own the parcel.
            switch (simulator.IsEstateManager)
            {
                case false:
                    // The group is resolved even when every parcel is self-owned, because the
                    // ownership loop below compares against it.
                    var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group,
                        millisecondsTimeout, _cancellationToken);
                    // Group powers are only checked when at least one parcel is not owned by the
                    // agent itself.
                    switch (parcels.Any(parcel => parcel.OwnerID != _corrade.Self.AgentID))
                    {
                        case true:
                            // Requested group must have proper powers to return the prims.
                            var powers = type switch
                            {
                                ObjectReturnType.Owner => (ulong)GroupPowers.ReturnGroupOwned,
                                ObjectReturnType.Group => (ulong)GroupPowers.ReturnGroupSet,
                                ObjectReturnType.Other => (ulong)GroupPowers.ReturnNonGroup,
                                _ => 0UL
                            };
                            // Owner maps to ReturnGroupOwned, Group to ReturnGroupSet and Other to
                            // ReturnNonGroup; any other type maps to no power bits.
                            if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, (GroupPowers)powers,
                                    millisecondsTimeout, _cancellationToken))
                            {
                                {
                                    throw new CommandException(Error.NoGroupPowerForCommand);
                                }
                            }
                            break;
                    }

                    // The requested group must own the parcel.
                    var success = true;
                    var name = string.Empty;
                    // Each parcel must be self-owned or group-owned by the resolved group; for
                    // example, with parcel A self-owned and parcel B owned by a different group,
                    // the loop stops at B and its name is reported.
                    foreach (var parcel in parcels)
                    {
                        if (parcel.OwnerID == _corrade.Self.AgentID) 
                            continue;
                        if (parcel.IsGroupOwned &&
                            parcel.GroupID == groupUUID) continue;
                        name = parcel.Name;
                        success = false;
                        break;
                    }
                    // Returns are only sent after all parcels pass, so a failure leaves every
                    // parcel untouched.
                    if (!success)
                    {
                        throw new CommandException(Error.NoPermissionsForParcel, name);
                    }
                    break;
            }

            // Return the prims.
            foreach (var parcel in parcels)
                _corrade.Parcels.ReturnObjects(simulator, parcel.LocalID, type,
                    new List<UUID> { agentUUID });
        }

        private async Task ReturnEstatePrimitives(UUID agentUUID, OpenMetaverse.Simulator simulator,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // Bail if we are not an estate manager.
            if (!simulator.IsEstateManager)
            {
                // Unlike the parcel path, there is no group-power fallback here.
                throw new CommandException(Error.NoLandRights);
            }

            args.GetAs("all", out bool all);

            args.GetAs("type", out OpenMetaverse.EstateTools.EstateReturnFlags type);

            // The return request is issued once for the whole region with the parsed flags and
            // "all" value, and the method does not wait for any reply.
            _corrade.Estate.SimWideReturn(agentUUID, type, all);
        }
    }
}

/*
 * Reports how many primitives each avatar or group owns, either on the one parcel at a given
 * position or across every parcel in a chosen region. The command picks the simulator, gathers the
 * parcels, checks group powers and parcel ownership, and then asks for each parcel's object owners
 * in turn, waiting for the reply. It adds the counts into separate avatar and group tallies,
 * resolves those UUIDs to names, and yields the results as a flat sequence of name, UUID and count
 * triples. A PropertyChanged handler, attached in the constructor and removed in Dispose, keeps
 * the configuration reference current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    /// <summary>
    /// Get the primitive owners and their primitive counts for the parcel at a position or for all parcels in a region.
    /// </summary>
    public class GetPrimitiveOwners : Command
    {
        /// <summary>
        /// Passed to every grid request and to the delay that ends each wait for a reply.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it whenever the
        /// configuration raises a change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        /// <summary>
        /// Initializes a new instance of the GetPrimitiveOwners class.
        /// </summary> 
        public GetPrimitiveOwners()
        {
        }
        /// <summary>
        /// The parameterless constructor leaves every field null, which is why Dispose checks the
        /// configuration before unsubscribing.
        /// </summary>
        public GetPrimitiveOwners(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Removing the handler stops the configuration's event from keeping a reference to this
        /// command after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getprimitiveowners";

        public override IEnumerable<string> Permissions
            => ["interact"];

        /// <summary>
        /// Output comes as repeated groups of three strings per owner: name, UUID, then primitive
        /// count.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Without a "region" argument the current simulator is used; a named region is matched
            // case-insensitively, and no match gives null and RegionNotFound.
            Simulator simulator = _corrade.Network.CurrentSim;
            string region;
            if (args.GetAs("region", out region))
                simulator = _corrade.Network.Simulators.FirstOrDefault(
                    o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);

            List<Parcel> parcels = [];

            Vector3 position;
            // A "position" argument narrows the request to the single parcel there; otherwise
            // every parcel in the simulator is requested and used.
            if (args.GetAs("position", out position))
            {
                (bool, Parcel) result = await global::Corrade.Grid.Services.GetParcelAtPosition(_corrade, simulator, position,
                        millisecondsTimeout,
                        _cancellationToken);
                if (!result.Item1)
                    throw new CommandException(Error.CouldNotFindParcel);
                parcels.Add(result.Item2);
            }
            else
            {
                bool success = await global::Corrade.Grid.Services.RequestAllSimParcels(_corrade, simulator, millisecondsTimeout,
                    _cancellationToken);
                if (!success)
                    throw new CommandException(Error.TimeoutGettingParcels);
                parcels.AddRange(simulator.Parcels.Copy().Values);
            }

            UUID groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            // Group powers are checked only when at least one parcel is not owned by the agent
            // itself; if every parcel is its own, the check is skipped.
            if (parcels.Any(o => o.OwnerID != _corrade.Self.AgentID))
            {
                bool HavePowers = await global::Corrade.Grid.Services.HaveGroupPowers(_corrade,
                        groupUUID, GroupPowers.ReturnGroupOwned | GroupPowers.ReturnNonGroup | GroupPowers.ReturnGroupSet,
                        millisecondsTimeout,
                        _cancellationToken);

                if (!HavePowers)
                    throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // A group-owned parcel belonging to a group other than the resolved one is rejected
            // even when the powers check passed.
            if (parcels.Any(o =>
                    (o.OwnerID != _corrade.Self.AgentID) && (o.IsGroupOwned && (o.GroupID != groupUUID))))
                throw new CommandException(Error.NoPermissionsForParcel);

            ConcurrentDictionary<UUID, int> avatarPrimitives = new();
            ConcurrentDictionary<UUID, int> groupPrimitives = new();

            foreach (var parcel in parcels)
            {
                ParcelObjectOwnersReplyEventArgs ea = null;
                // Completed with true by a matching reply or false by the timeout; TrySetResult
                // lets whichever comes first decide.
                TaskCompletionSource<bool> taskCompletionSource = new();

                EventHandler<ParcelObjectOwnersReplyEventArgs> ParcelObjectOwnersReplyEventHandler =
                    (s, e) =>
                    {
                        // Replies from other simulators are ignored so they cannot complete this
                        // wait.
                        if (e.Simulator.Handle != simulator.Handle)
                            return;
                        ea = e;
                        taskCompletionSource.TrySetResult(true);
                    };

                // The continuation runs on completion, fault or cancellation alike, so cancelling
                // the token also ends the wait with false and raises TimeoutGettingLandUsers.
                Task.Delay(millisecondsTimeout, _cancellationToken)
                    .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);

                // Subscribing before sending the request ensures a quick reply is not raised
                // before the handler is attached.
                _corrade.Parcels.ParcelObjectOwnersReply += ParcelObjectOwnersReplyEventHandler;

                _corrade.Parcels.RequestObjectOwners(simulator, parcel.LocalID);

                bool completed = await taskCompletionSource.Task;
                if (!completed)
                {
                    // The handler is detached on the timeout path too, before the exception leaves
                    // the loop.
                    _corrade.Parcels.ParcelObjectOwnersReply -= ParcelObjectOwnersReplyEventHandler;
                    throw new CommandException(Error.TimeoutGettingLandUsers);
                }

                _corrade.Parcels.ParcelObjectOwnersReply -= ParcelObjectOwnersReplyEventHandler;
                var parcelPrimOwners = ea.PrimOwners;
                // Counts add up across parcels through thread-safe AddOrUpdate calls; an owner
                // with 5 primitives on one parcel and 3 on another ends with 8.
                Parallel.ForEach(parcelPrimOwners, parcelPrimOwner =>
                {
                    if (parcelPrimOwner.IsGroupOwned)
                    {
                        groupPrimitives.AddOrUpdate(parcelPrimOwner.OwnerID, parcelPrimOwner.Count,
                            (key, oldValue) => oldValue + parcelPrimOwner.Count);
                        return;
                    }

                    avatarPrimitives.AddOrUpdate(parcelPrimOwner.OwnerID, parcelPrimOwner.Count,
                        (key, oldValue) => oldValue + parcelPrimOwner.Count);
                });
            }

            ConcurrentDictionary<UUID, string>
                avatarPrimitiveNames = await global::Corrade.Grid.Resolvers.AgentUUIDToName(_corrade,
                    millisecondsTimeout, avatarPrimitives.Keys, _cancellationToken);

            ConcurrentDictionary<UUID, string>
                groupPrimitiveNames = await global::Corrade.Grid.Resolvers.GroupUUIDToName(_corrade,
                    millisecondsTimeout, groupPrimitives.Keys, _cancellationToken);

            // Avatar names are tried first, then group names.
            foreach ((UUID key, int value) in avatarPrimitives.Union(groupPrimitives))
            {
                if (avatarPrimitiveNames.TryGetValue(key, out string v))
                {
                    yield return v;
                    yield return key.ToString();
                    // A fixed culture keeps the count's formatting the same whatever the host's
                    // locale is.
                    yield return value.ToString(Utils.EnUsCulture);
                    continue;
                }

                if (groupPrimitiveNames.TryGetValue(key, out string primitiveName))
                {
                    yield return primitiveName;
                    yield return key.ToString();
                    yield return value.ToString(Utils.EnUsCulture);
                    continue;
                }

                // An unresolved name yields an empty string, so each owner still produces exactly
                // three values.
                yield return string.Empty;
                yield return key.ToString();
                yield return value.ToString(Utils.EnUsCulture);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

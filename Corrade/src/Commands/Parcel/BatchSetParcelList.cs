using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Helpers;
using Corrade.Helpers.Globalization;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands
{
    /// <summary>
    ///     Sets the access list a parcel.
    /// </summary>
    public class BatchSetParcelList : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public BatchSetParcelList()
        {
        }

        public BatchSetParcelList(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// The command is addressed by its class name in lower case, "batchsetparcellist".
        /// </summary>
        public override string Name => nameof(BatchSetParcelList).ToLowerInvariant();

        public override IEnumerable<string> Permissions => ["land"];

        protected override void Dispose(bool disposing)
        {
            // Unhooks the handler so the configuration no longer holds this command alive.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // parcel position if specified
            if (!args.GetAs("position", out Vector3 position))
            {
                // Without a position the parcel under the agent's own location in the chosen
                // region is used.
                position = _corrade.Self.SimPosition;
            }
            // The simulator where to get the parcel information from
            OpenMetaverse.Simulator simulator;
            if (!args.GetAs("region", out string region))
            {
                simulator = _corrade.Network.CurrentSim;
            }
            else
            {
                // Region names match without regard to case; a name not among the connected
                // simulators ends the command.
                simulator = _corrade.Network.Simulators.FirstOrDefault(
                    sim => string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
            }
            if (simulator is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }
            // Attempt to get the parcel and verify it exists
            (bool success, OpenMetaverse.Parcel parcel) =
                await Services.GetParcelAtPosition(_corrade, simulator, position, millisecondsTimeout,
                    _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }
            // Get the access list type
            if (!args.GetAs("type", out AccessList list))
            {
                throw new CommandException(Error.UnknownAccessListType);
            }
            // If we are not an estate manager and do not own the parcel, check the group powers for the parcel's group
            if (!simulator.IsEstateManager && !parcel.OwnerID.Equals(_corrade.Self.AgentID))
            {
                // Both needs the allowed and banned powers together; any other list type skips the
                // group check entirely.
                switch (list)
                {
                    case AccessList.Access:
                        if (!await Services.HaveGroupPowers(_corrade, parcel.GroupID, GroupPowers.LandManageAllowed,
                                   millisecondsTimeout, _cancellationToken))
                        {
                            throw new CommandException(Error.NoGroupPowerForCommand);
                        }
                        break;
                    // if no powers just exit
                    case AccessList.Ban:
                        if (!await Services.HaveGroupPowers(_corrade, parcel.GroupID, GroupPowers.LandManageBanned,
                                   millisecondsTimeout, _cancellationToken))
                        {
                            throw new CommandException(Error.NoGroupPowerForCommand);
                        }
                        break;
                    case AccessList.Both:
                        if (!await Services.HaveGroupPowers(_corrade, parcel.GroupID,
                                   GroupPowers.LandManageAllowed | GroupPowers.LandManageBanned,
                                   millisecondsTimeout, _cancellationToken))
                        {
                            throw new CommandException(Error.NoGroupPowerForCommand);
                        }
                        break;
                }
            }
            // Create a new TaskCompletionSource to request the parcel list and handle a response.
            TaskCompletionSource<bool> taskCompletionSource = new();
            // get the current access list and update as needed
            List<ParcelManager.ParcelAccessEntry> accessList = [];
            // Attach a lambda function to the event handler for managing parcel access messages
            void ParcelAccessListReplyHandler(object s, ParcelAccessListReplyEventArgs e)
            {
                // If the LocalID and region match, add the access entries and signal the request as complete.
                if (!e.LocalID.Equals(parcel.LocalID) || !e.Simulator.RegionID.Equals(simulator.RegionID))
                    return;

                // A reply with a null or empty list still completes the request, so a parcel with
                // no entries starts from an empty list instead of timing out.
                if (e.AccessList is not null && e.AccessList.Any())
                {
                    // Add the received entries to the access list
                    accessList.AddRange(e.AccessList);
                }
                // Notify the waiting code that the request is complete
                taskCompletionSource.TrySetResult(true);
            }
            // Attach the event handler before sending the request
            _corrade.Parcels.ParcelAccessListReply += ParcelAccessListReplyHandler;
            // Handle the timeout case to prevent indefinite waiting.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // Request the parcel access list
            _corrade.Parcels.RequestParcelAccessList(simulator, parcel.LocalID, list, 0);
            // Await the task completion, indicating the request is either complete or timed out.
            if (!await taskCompletionSource.Task)
            {
                // Detach the event handler in case of timeout.
                _corrade.Parcels.ParcelAccessListReply -= ParcelAccessListReplyHandler;
                throw new CommandException(Error.TimeoutGettingParcelList);
            }
            // Detach the event handler
            _corrade.Parcels.ParcelAccessListReply -= ParcelAccessListReplyHandler;
            // Get the action to execute
            args.GetAs("action", out string action);
            // The action is checked only after the access list has been fetched, so an unknown
            // action still costs one list request.
            switch (action)
            {
                case "add":
                case "remove":
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
            if (!args.GetAs("avatars", out CSV avatars))
            {
                // A missing avatars argument leaves the list unchanged but still sends it back as
                // an update.
                avatars = new CSV();
            }
            var processedAvatars = new HashSet<string>();
            foreach (string avatar in avatars)
            {
                if (!UUID.TryParse(avatar, out UUID agentUUID))
                {
                    // Input that is neither a key nor a first and last name is skipped silently,
                    // as is a name that cannot be resolved to an agent.
                    if (!Grid.Helpers.TryGetFullName(avatar, out (string firstName, string lastName) agentFullName))
                        continue;
                    (bool resolved, UUID resolvedUUID) =
                        await Resolvers.AgentNameToUUID(_corrade, agentFullName.firstName,
                            agentFullName.lastName,
                            millisecondsTimeout, _cancellationToken);
                    if (!resolved) continue;
                    agentUUID = resolvedUUID;
                }
                switch (action)
                {
                    case "add":
                        // Adding an avatar already on the list is skipped and not reported, so the
                        // list never gains a duplicate entry for one agent.
                        if (accessList.Any(entry => entry.AgentID.Equals(agentUUID))) continue;
                        accessList.Add(new ParcelManager.ParcelAccessEntry
                        {
                            AgentID = agentUUID,
                            Flags = list,
                            Time = DateTime.Now.ToUTC()
                        });
                        break;
                    case "remove":
                        // Removing an avatar not on the list is skipped and not reported;
                        // RemoveAll drops every entry for that agent, not just the first.
                        if (accessList.All(entry => !entry.AgentID.Equals(agentUUID)))
                            continue;
                        accessList.RemoveAll(entry => entry.AgentID.Equals(agentUUID));
                        break;
                }
                // The same avatar string given twice is reported once, even though the list change
                // itself is guarded separately by agent key.
                if (processedAvatars.Contains(avatar)) continue;
                yield return avatar;
                processedAvatars.Add(avatar);
            }
            // The whole modified list is sent in one update after the loop, so an avatar that was
            // reported is not yet applied if this update fails.
            if (!Services.UpdateParcelAccessList(_corrade, simulator, parcel.LocalID, list, accessList))
            {
                throw new CommandException(Error.CouldNotUpdateParcelList);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the reference current when the configuration object reports a change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Adds or removes an entry on the agent's mute list. ExecuteCommand first turns the script input
 * into a MuteRequest (a name plus a target UUID) according to the mute type, and resolves
 * residents and groups over the grid when needed. It then dispatches on the action to ExecuteMute
 * or ExecuteUnmute. Both send a request through Self, wait for MuteListUpdated or a timeout, and
 * update the local MuteCache only when the update arrived. A false result becomes a timeout error,
 * and the command yields no output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class Mute : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Replaced with the sender whenever the configuration raises PropertyChanged.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        /// <summary>
        /// Sets no fields and subscribes to no events.
        /// </summary>
        public Mute()
        {
        }

        public Mute(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Paired with the unsubscription in Dispose.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves this field null, so the check prevents a null
            // dereference.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "mute";

        public override IEnumerable<string> Permissions => new[]
        {
            "mute"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            args.GetAs<MuteType>("type", out var muteType);

            // External applies the same rule as Object, so both require a target UUID and a name.
            // An unknown type throws before the action is read.
            var muteRequest = muteType switch
            {
                MuteType.Resident    => await GetResidentMute(args, millisecondsTimeout),
                MuteType.Group       => await GetGroupMute(args, group, millisecondsTimeout),
                MuteType.ByName      => GetNameMute(args, millisecondsTimeout),
                MuteType.Object      => GetObjectMute(args),
                MuteType.External    => GetExternalMute(args),
                _                    => throw new CommandException(Error.UnknownMuteType)
            };

            // The action is read only after the request is built, so an unresolvable agent or
            // group fails even for an unmute.
            args.GetAs("action", out string action);
            var execution = action switch
            {
                "mute"   => await ExecuteMute(args, muteType, muteRequest, millisecondsTimeout, _cancellationToken),
                "unmute" => await ExecuteUnmute(muteRequest, millisecondsTimeout),
                _        => throw new CommandException(Error.UnknownAction)
            };
            // A false result means the delay finished before any mute list update arrived.
            if (!execution)
                throw new CommandException(Error.TimeoutUpdatingMuteList);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        private async Task<bool> ExecuteUnmute(MuteRequest muteRequest, int millisecondsTimeout)
        {
            // Matches by ID only when the request carries a non-zero UUID, and otherwise also by
            // name ignoring case. For example, a by-name request for "Foo Bar" with UUID.Zero
            // matches a cached entry named "foo bar".
            var mute = _corrade.MuteCache.GetAll()
                .FirstOrDefault(muteEntry =>
                    (muteRequest.TargetUUID != UUID.Zero && muteEntry.ID == muteRequest.TargetUUID) ||
                    string.Equals(muteEntry.Name, muteRequest.Name, StringComparison.OrdinalIgnoreCase));
            if (mute == null)
                throw new CommandException(Error.MuteEntryNotFound);
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // The delay and the event race to complete the source, and TrySetResult lets only the
            // first one count. Passing CancellationToken.None lets the continuation run even after
            // the delay is cancelled, which also yields false.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            // Subscribes before sending the request so that an update raised quickly is not
            // missed. Any MuteListUpdated event completes the wait with true, not only one for
            // this entry.
            _corrade.Self.MuteListUpdated += HandleMuteListUpdated;
            // Request to unmute.
            _corrade.Self.RemoveMuteListEntry(mute.ID, mute.Name);
            // Wait for update to complete.
            var result = await taskCompletionSource.Task;
            _corrade.Self.MuteListUpdated -= HandleMuteListUpdated;
            // The cache is changed only after a confirmed update.
            if (result)
                _corrade.MuteCache.Remove(mute.ID);
            return result;
            // A local function, so each call has its own handler bound to its own completion
            // source, and it can be detached exactly.
            void HandleMuteListUpdated(object s, EventArgs a) => taskCompletionSource.TrySetResult(true);
        }

        private async Task<bool> ExecuteMute(ScriptInput args, MuteType muteType, MuteRequest muteRequest, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            // Unlike the unmute lookup, an entry counts as a duplicate only if both the ID and the
            // name (ignoring case) match.
            var mute = _corrade.MuteCache.GetAll().FirstOrDefault(
                muteEntry => (muteEntry.ID == muteRequest.TargetUUID) && string.Equals(muteEntry.Name, muteRequest.Name, StringComparison.OrdinalIgnoreCase));
            if (mute is not null)
                throw new CommandException(Error.MuteEntryAlreadyExists);
            args.GetAs<MuteFlags>("flags", out var flags);
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Same timeout race as in ExecuteUnmute, but this uses the token passed in as a
            // parameter.
            Task.Delay(millisecondsTimeout, cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            _corrade.Self.MuteListUpdated += HandleMuteListUpdated;
            _corrade.Self.UpdateMuteListEntry(muteType, muteRequest.TargetUUID, muteRequest.Name, flags);
            var result = await taskCompletionSource.Task;
            _corrade.Self.MuteListUpdated -= HandleMuteListUpdated;
            if (result)
                _corrade.MuteCache.Add(new MuteEntry() {ID = muteRequest.TargetUUID, Type = muteType, Flags = flags, Name = muteRequest.Name});
            return result;
            void HandleMuteListUpdated(object s, EventArgs a) => taskCompletionSource.TrySetResult(true);
        }

        private static MuteRequest GetExternalMute(ScriptInput args)
        {
            return GetObjectMute(args);
        }

        private static MuteRequest GetObjectMute(ScriptInput args)
        {
            if (!args.GetAs("target", out UUID targetUUID))
                throw new CommandException(Error.InvalidMuteTarget);
            if (!args.GetAs("name", out string name))
                throw new CommandException(Error.NoNameProvided);
            return new MuteRequest {Name = name, TargetUUID = targetUUID};
        }

        private static MuteRequest GetNameMute(ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("name", out string name))
                throw new CommandException(Error.NoNameProvided);
            // By-name mutes carry UUID.Zero, which makes the unmute lookup compare names only.
            return new MuteRequest {Name = name, TargetUUID = UUID.Zero};
        }

        private async Task<MuteRequest> GetGroupMute(ScriptInput args, CorradeConfiguration.Group group, int millisecondsTimeout)
        {
            // Resolves the group UUID from the input or from the calling group. The name lookup
            // that follows must succeed, or the command throws GroupNotFound.
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            var (success, groupName) =
                await Resolvers.GroupUUIDToName(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.GroupNotFound);
            return new MuteRequest {Name = groupName, TargetUUID = groupUUID};
        }

        private async Task<MuteRequest> GetResidentMute(ScriptInput args, int millisecondsTimeout)
        {
            // Resolves the agent UUID first, then its name. Both values go into the request
            // because the server call takes both.
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            var (success, name) =
                await Resolvers.AgentUUIDToName(_corrade, agentUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.AgentNotFound);
            return new MuteRequest {Name = name, TargetUUID = agentUUID};
        }

        /// <summary>
        /// Carries the resolved target between the type-specific builders and the mute or unmute
        /// step.
        /// </summary>
        public class MuteRequest
        {
            public string Name { get; set; }
            public UUID TargetUUID { get; set; }
        }
    }
}

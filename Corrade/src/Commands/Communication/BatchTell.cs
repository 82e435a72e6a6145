/*
 * Sends one message to a batch of targets picked by the "entity" argument: conference sessions,
 * avatars or groups. ExecuteCommand reads the comma-separated "item" list and hands it to one of
 * three batch methods. It passes on every string they yield, and each yielded string is a target
 * that could not be reached, so the caller gets the failures as a stream while sending goes on.
 * The group and conference paths use group instant messages, and the group path joins group chat
 * first when it must. The avatar path builds one instant message per target and queues chat-log
 * appends, which are awaited together at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Communication
{
    public class BatchTell : Command
    {
        /// <summary>
        /// Passed to every awaited service call and to the nested async enumerations, so one
        /// cancellation stops the whole batch.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged swaps in the object that raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field unset, so _configuration stays null and no handler is subscribed.
        /// </summary>
        public BatchTell()
        {
        }

        public BatchTell(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription lets the configuration hold a reference to this command until
            // Dispose removes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Guards the parameterless constructor path, where nothing was subscribed.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "batchtell";

        public override IEnumerable<string> Permissions => ["talk"];

        protected override async IAsyncEnumerable<string>
            ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // With no "item" argument the list is empty. The chosen batch method then loops zero
            // times, but its message check and any group lookup still run.
            if (!args.GetAs("item", out CSV items))
                items = new CSV();
            // A missing "entity" leaves null, which falls to the default case and fails with
            // UnknownEntity.
            args.GetAs("entity", out string entity);
            switch (entity)
            {
                case "conference":
                    await foreach (var item in BatchSendConferenceMessage(args, items)
                                       .WithCancellation(_cancellationToken))
                        yield return item;
                    break;
                case "avatar":
                    await foreach (var item in BatchSendAvatarMessage(args, items, millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                        yield return item;
                    break;
                case "group":
                    await foreach (var item in BatchSendGroupMessage(args, items, millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                        yield return item;
                    break;
                default:
                    throw new CommandException(Error.UnknownEntity);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Assumes the event is always raised by a configuration object, because the sender is
            // cast without a check.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        ///     Core function that handles sending group message batches.
        /// </summary>
        /// <param name="args">the client arguments used in sending the batch</param>
        /// <param name="groups">The groups to send the message to</param>
        private async IAsyncEnumerable<string> BatchSendGroupMessage(ScriptInput args, CSV groups,
            int millisecondsTimeout)
        {
            args.GetAs("message", out string message);
            // The limit counts UTF-8 bytes, not characters. For example, 600 two-byte characters
            // come to 1200 bytes and are rejected. On grids that fail the IsSecondLife check,
            // empty or longer messages pass through.
            if (Grid.Helpers.IsSecondLife(_corrade) && (string.IsNullOrEmpty(message) ||
                                                   Encoding.UTF8.GetByteCount(message) > 1024))
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            // get the current groups that we are part of
            var currentGroups = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            // Failing to read the group list aborts the whole batch before any message goes out.
            if (!currentGroups.Item1)
                throw new CommandException(Error.CouldNotGetCurrentGroups);

            // Send the message.
            foreach (var group in groups.Where(group => !string.IsNullOrEmpty(group)))
            {
                UUID groupUUID;
                // Each item may be a UUID or a group name, and only names go through the resolver.
                if (!UUID.TryParse(group, out groupUUID))
                {
                    // Resolve group name to UUID.
                    var result = await Resolvers.GroupNameToUUID(_corrade, group, millisecondsTimeout, _cancellationToken);
                    if (!result.Item1)
                    {
                        // Failures are reported with the item text exactly as the caller gave it,
                        // not with a resolved UUID.
                        yield return group;
                        continue;
                    }
                    groupUUID = result.Item2;
                }
                // Groups the agent does not belong to are reported and skipped without any join
                // attempt.
                if (!currentGroups.Item2.ContainsKey(groupUUID))
                {
                    yield return group;
                    continue;
                }
                // already a member of the group chat
                if (_corrade.Self.GroupChatSessions.ContainsKey(groupUUID))
                {
                    // send the message
                    _corrade.Self.InstantMessageGroup(groupUUID, message);
                    // An open session is messaged directly with no power check. The send result is
                    // not inspected, so this target is never reported.
                    continue;
                }
                // not already a member of the group chat, still lets check if we have permissions to join
                if (!await Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.JoinChat, millisecondsTimeout, _cancellationToken))
                {
                    yield return group;
                    continue;
                }
                // we are allowed to join, join the group chat.
                if (!await Services.JoinGroupChat(_corrade, groupUUID, millisecondsTimeout, _cancellationToken))
                {
                    yield return group;
                    continue;
                }
                // finally when we are a member, send the message.
                _corrade.Self.InstantMessageGroup(groupUUID, message);
            }
        }

        /// <summary>
        ///     Core function that handles sending avatar message batches.
        /// </summary>
        /// <param name="args">the client arguments used in sending the batch</param>
        /// <param name="avatars">the avatars to message</param>
        private async IAsyncEnumerable<string> BatchSendAvatarMessage(ScriptInput args, CSV avatars,
            int millisecondsTimeout)
        {
            args.GetAs("message", out string message);
            InstantMessageDialog dialog;
            if (!args.GetAs("dialog", out dialog))
                dialog = InstantMessageDialog.MessageFromAgent;
            // Parsed as IsSecondLife && (dialog is MessageFromAgent or BusyAutoResponse) &&
            // (length check). Other dialog types skip the size rule and may carry an empty
            // message.
            if (Grid.Helpers.IsSecondLife(_corrade) && dialog is InstantMessageDialog.MessageFromAgent or InstantMessageDialog.BusyAutoResponse && (string.IsNullOrEmpty(message) || Encoding.UTF8.GetByteCount(message) > 1024))
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            // Send the message.
            var tasks = new List<Task>();
            // Messages go out one by one inside the loop, while only their log appends are
            // collected in tasks.
            foreach (var avatar in avatars.Where(avatar => !string.IsNullOrEmpty(avatar)))
            {
                UUID avatarUUID;
                if (!UUID.TryParse(avatar, out avatarUUID))
                {
                    // A name that does not split into a first and last name is reported without
                    // any lookup.
                    if (!Grid.Helpers.TryGetFullName(avatar, out var fullName))
                    {
                        yield return avatar;
                        continue;
                    }
                    // Resolve avatar name to UUID.
                    var result = await Resolvers.AgentNameToUUID(_corrade, fullName.Item1, fullName.Item2, millisecondsTimeout, _cancellationToken);
                    if (!result.Item1)
                    {
                        yield return avatar;
                        continue;
                    }
                    avatarUUID = result.Item2;
                }
                // The online flag and session are read again for each avatar from the same args,
                // so every message shares them. The defaults are Offline and UUID.Zero.
                InstantMessageOnline online;
                if (!args.GetAs("online", out online))
                    online = InstantMessageOnline.Offline;
                UUID session;
                if (!args.GetAs("session", out session))
                    session = UUID.Zero;
                // The sender position and region come from the current simulator when each message
                // is built.
                var IM = new InstantMessage
                {
                    BinaryBucket = Utils.EmptyBytes,
                    Dialog = dialog,
                    FromAgentID = _corrade.Self.AgentID,
                    FromAgentName = _corrade.Self.Name,
                    GroupIM = false,
                    IMSessionID = session,
                    Message = message,
                    Offline = online,
                    ParentEstateID = 0,
                    Position = _corrade.Self.SimPosition,
                    ToAgentID = avatarUUID,
                    RegionID = _corrade.Network.CurrentSim.RegionID
                };
                // The same InstantMessage object is sent and then passed to the chat log, so the
                // log records exactly what was sent.
                _corrade.Self.InstantMessage(IM);
                // only log if there was an actual message
                if (string.IsNullOrEmpty(message))
                    continue;
                // Appends start here and run alongside later sends rather than blocking the loop.
                tasks.Add(_corrade.ChatAssemblies.Append<ChatLogs.InstantMessage>(new InstantMessageEventArgs(IM, _corrade.Network.CurrentSim)));
            }
            // Keeps the enumeration from completing until every queued log append has finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        ///     Core function that handles sending conference message batches.
        /// </summary>
        /// <param name="args">the client arguments used in sending the batch</param>
        /// <param name="sessions">the sessions to batch a message</param>
        private async IAsyncEnumerable<string> BatchSendConferenceMessage(ScriptInput args, CSV sessions)
        {
            // Conference messages use the same byte limit as group messages, with no dialog
            // exception.
            args.GetAs("message", out string message);
            if (Grid.Helpers.IsSecondLife(_corrade) && (string.IsNullOrEmpty(message) ||
                                                   Encoding.UTF8.GetByteCount(message) > 1024))
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            foreach (var session in sessions.Where(session => !string.IsNullOrEmpty(session)))
            {
                UUID selectedSession;
                // Conference sessions are taken only as UUIDs, with no name lookup, and must be
                // among the open group chat sessions.
                if (!UUID.TryParse(session, out selectedSession) ||
                    !_corrade.Self.GroupChatSessions.ContainsKey(selectedSession))
                {
                    yield return session;
                    continue;
                }

                // Uses the group instant message call with the session UUID as the target, and the
                // outcome is not checked.
                _corrade.Self.InstantMessageGroup(selectedSession, message);
            }
        }
    }
}

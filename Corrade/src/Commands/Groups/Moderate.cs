/*
 * Runs the "moderate" command, which silences or unsilences one agent in a group's text or voice
 * chat session. It checks, in order, that the group is among the current groups, that the agent is
 * a group member, and that the type is "text" or "voice". The first failed check throws a
 * CommandException, so the moderation request is sent only if all three pass. The stored
 * configuration is swapped whenever it raises PropertyChanged, and the handler is detached on
 * disposal.
 */
#nullable enable
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

#endregion

namespace Corrade.Commands.Groups
{
    ///  <commands>
    ///      <command name="moderate">Change moderated group chat session settings.
    ///      <action name="silence">Sets whether a user is silenced.</action>
    ///      <action name="type">Sets whether the action applies to voice or text.</action>
    ///  </command> 
    public class Moderate : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the event sender.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public Moderate()
        {
        }

        public Moderate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Null when the object was built by the parameterless constructor, which subscribes to
            // nothing.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "moderate";

        public override IEnumerable<string> Permissions => new[] { "group" };

        protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            UUID groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade,
                group, millisecondsTimeout, _cancellationToken);

            var (getCurrentGroupsSucceeded, currentGroups) = await Grid.Services.GetCurrentGroups(_corrade,
                millisecondsTimeout, _cancellationToken);
            if (!getCurrentGroupsSucceeded)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Moderation is attempted only for groups that the current groups query returned.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade,
                millisecondsTimeout, _cancellationToken);

            // Fetching the member list lets an agent outside the group fail here, before any
            // moderation request is sent.
            var (areGroupMembersResolved, groupMembers) =
                await Grid.Services.GetGroupMembers(_corrade, groupUUID, millisecondsTimeout,
                    _cancellationToken);
            if (!areGroupMembersResolved)
            {
                throw new CommandException(Error.TimeoutGettingGroupMembers);
            }

            if (!groupMembers.ContainsKey(agentUUID))
            {
                throw new CommandException(Error.AgentNotInGroup);
            }

            args.GetAs("silence", out bool silence);
            args.GetAs("type", out string type);

            // The string match is ordinal and case-sensitive, so "Text", "VOICE" or a null type
            // falls to the default branch and throws.
            switch (type)
            {
                case "text":
                case "voice":
                    await _corrade.Self.ModerateChatSessions(groupUUID, agentUUID, type,
                        silence, _cancellationToken);
                    break;
                default:
                    throw new CommandException(Error.TypeCanBeVoiceOrText);
            }

            // The command yields no result lines; errors surface only as thrown exceptions.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps _configuration pointed at the object that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

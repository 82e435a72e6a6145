using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.RLV;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;
using GridHelpers = Corrade.Grid.Helpers;
using Services = Corrade.Grid.Services;

namespace Corrade.Commands.Communication;

/// <summary>
/// Sends a message to the entity named by the "entity" argument. Every branch reports failure by
/// throwing CommandException and none yields a value.
/// </summary>
public class Tell : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public Tell()
    {
    }

    public Tell(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) :
        base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Subscribed here and removed in Dispose, so a disposed command stops receiving
        // configuration change notifications.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "tell";

    public override IEnumerable<string> Permissions => ["talk"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        args.GetAs("entity", out string entity);
        switch (entity)
        {
            case "conference":
                SendConferenceMessage(args, millisecondsTimeout);
                break;
            case "avatar":
                await SendAvatarMessage(args, millisecondsTimeout);
                break;
            case "group":
                await SendGroupMessage(args, group, millisecondsTimeout);
                break;
            case "local":
                SendLocalMessage(args, millisecondsTimeout);
                break;
            case "estate":
                SendEstateMessage(args, millisecondsTimeout);
                break;
            case "region":
                SendRegionMessage(args, millisecondsTimeout);
                break;
            default:
                // An absent or unrecognised "entity" value lands here, since GetAs leaves the
                // string unset.
                throw new CommandException(Error.UnknownEntity);
        }

        yield break;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keeps the handler's view of the configuration current, so checks such as RLV.Enable read
        // the latest instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private void SendRegionMessage(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // Send region-wide message.
        _corrade.Estate.SimulatorMessage(message);
    }

    private void SendEstateMessage(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // First check if we're an estate manager to avoid the embarrassment.
        if (!_corrade.Network.CurrentSim.IsEstateManager && _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
        {
            throw new CommandException(Error.NoEstatePowersForCommand);
        }

        // Send estate-wide message (requires estate manager powers to use)
        _corrade.Estate.EstateMessage(message);
    }

    private void SendLocalMessage(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // Get the channel.
        args.GetAs("channel", out int channel);

        // Negative channels are answered as script dialog replies.
        if (channel < 0)
        {
            _corrade.Self.ReplyToScriptDialog(channel, 0, message, _corrade.Self.AgentID);
            return;
        }

        // Get the chat type.
        if (!args.GetAs("type", out ChatType type))
        {
            type = ChatType.Normal;
        }

        // Perform message validity check if the grid is SecondLife.
        if (GridHelpers.IsSecondLife(_corrade) && new List<ChatType>
            {
                ChatType.Whisper, ChatType.Normal, ChatType.Shout, ChatType.Debug,
                ChatType.OwnerSay, ChatType.RegionSayTo, ChatType.RegionSay
            }.Contains(type))
        {
            // Check the message size and throw if it is too small or too big.
            if (string.IsNullOrEmpty(message) || Encoding.UTF8.GetByteCount(message) > 1024)
            {
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            }
        }

        // If the message is prefixed with the RLV redirection, then redirect it.
        if (_configuration.RLV.Enable && new List<ChatType>
            {
                ChatType.Normal, ChatType.Shout, ChatType.Whisper
            }.Contains(type))
        {
            foreach (Structures.RLVRule rule in _corrade.RLVRules.Where(rule =>
                         string.Equals(rule.Behaviour, "redirchat")))
            {
                // Only the first ';'-separated field is used as the channel. Rules whose first
                // field is not an integer are skipped, and the first usable rule wins.
                var redirChatOptions = rule.Option.Split(';');
                if (redirChatOptions.Length == 0 || !int.TryParse(redirChatOptions[0], NumberStyles.Integer,
                        Utils.EnUsCulture, out int channelRedirect))
                {
                    continue;
                }

                // The message goes to the redirect channel instead of the requested one. The
                // return stops it from also being said on the original channel.
                _corrade.Self.Chat(message, channelRedirect, type);
                return;
            }
        }

        _corrade.Self.Chat(message, channel, type);
    }

    private async Task SendGroupMessage(Serialization.ScriptInput args, CorradeConfiguration.Group group,
        int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // Resolve the group UUID for chatting on.
        UUID groupUUID = await GridHelpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

        // Perform services request.
        (bool success, IDictionary<UUID, string> groups) = await Services.GetCurrentGroups(
            _corrade, millisecondsTimeout, _cancellationToken);
        if (!success)
        {
            throw new CommandException(Error.CouldNotGetCurrentGroups);
        }

        // Check if the bot is in the group.
        if (!groups.ContainsKey(groupUUID))
        {
            throw new CommandException(Error.NotInGroup);
        }

        // Perform message validity check if the grid is SecondLife.
        if (GridHelpers.IsSecondLife(_corrade))
        {
            // Check the message size and throw if it is too small or too big.
            if (string.IsNullOrEmpty(message) || Encoding.UTF8.GetByteCount(message) > 1024)
            {
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            }
        }

        // If we're already in the session, then send the message.
        if (_corrade.Self.GroupChatSessions.ContainsKey(groupUUID))
        {
            _corrade.Self.InstantMessageGroup(groupUUID, message);
            return;
        }

        // Check that the avatar has group powers to join group chat
        if (!await Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.JoinChat, millisecondsTimeout,
                _cancellationToken))
        {
            throw new CommandException(Error.NoGroupPowerForCommand);
        }

        // Attempt to join the group chat
        if (!await Services.JoinGroupChat(_corrade, groupUUID, millisecondsTimeout, _cancellationToken))
        {
            throw new CommandException(Error.UnableToJoinGroupChat);
        }

        // Send the message
        _corrade.Self.InstantMessageGroup(groupUUID, message);
    }

    private async Task SendAvatarMessage(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // Resolve the agent UUID to send IM to.
        UUID agentUUID = await GridHelpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

        // The dialog defaults to a plain agent message, which keeps that message under the size
        // limit.
        if (!args.GetAs("dialog", out InstantMessageDialog dialog))
        {
            dialog = InstantMessageDialog.MessageFromAgent;
        }

        // Perform message validity check if the grid is SecondLife.
        if (GridHelpers.IsSecondLife(_corrade) && new List<InstantMessageDialog>
            {
                InstantMessageDialog.MessageFromAgent,
                InstantMessageDialog.BusyAutoResponse
            }.Contains(dialog))
        {
            // Check the message size and throw if it is too small or too big.
            if (string.IsNullOrEmpty(message) || Encoding.UTF8.GetByteCount(message) > 1024)
            {
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            }
        }

        // The online flag defaults to Offline when none is given.
        if (!args.GetAs("online", out InstantMessageOnline online))
        {
            online = InstantMessageOnline.Offline;
        }

        // UUID.Zero is used when no session is supplied.
        if (!args.GetAs("session", out UUID session))
        {
            session = UUID.Zero;
        }

        InstantMessage p = new()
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
            ToAgentID = agentUUID,
            RegionID = _corrade.Network.CurrentSim.RegionID
        };

        _corrade.Self.InstantMessage(p);
        // Only non-empty messages are appended to the chat log, so empty dialogs such as typing
        // notices leave no entry.
        if (!string.IsNullOrEmpty(message))
        {
            await _corrade.ChatAssemblies.Append<ChatLogs.InstantMessage>(new
                InstantMessageEventArgs(p, _corrade.Network.CurrentSim));
        }
    }

    /// <summary>
    /// Conference messages are sent on the given session ID through the group IM call. The size
    /// check runs before the session is validated.
    /// </summary>
    private void SendConferenceMessage(Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Clean up the message.
        args.GetAs("message", out string message);

        // Perform message validity check if the grid is SecondLife.
        if (GridHelpers.IsSecondLife(_corrade))
        {
            // Check the message size and throw if it is too small or too big.
            if (string.IsNullOrEmpty(message) || Encoding.UTF8.GetByteCount(message) > 1024)
            {
                throw new CommandException(Error.TooManyOrTooFewCharactersInMessage);
            }
        }

        // A session must be specified to send the message to.
        if (!args.GetAs("session", out UUID session))
        {
            throw new CommandException(Error.NoSessionSpecified);
        }

        // The session must be one of the open group chat sessions.
        if (!_corrade.Self.GroupChatSessions.ContainsKey(session))
        {
            throw new CommandException(Error.SessionNotFound);
        }

        _corrade.Self.InstantMessageGroup(session, message);
    }
}

/*
 * Runs the "getconferencememberdata" command, which returns selected fields of one member of a
 * chat session. It resolves the agent from the arguments, checks that the given session exists in
 * the client's group chat sessions, finds the member with that avatar key and serializes it
 * through ScriptSerializer.ObjectToCSV. Configuration changes replace the held configuration until
 * Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Communication;

public class GetConferenceMemberData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetConferenceMemberData()
    {
    }

    public GetConferenceMemberData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
        cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Paired with the unsubscribe in Dispose.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "getconferencememberdata";
    public override IEnumerable<string> Permissions => new[] { "talk" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Resolved before the session is checked, so a failed agent lookup is reported ahead of
        // any session error.
        UUID agentUUID =
            await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

        // Get the session UUID.
        if (!args.GetAs("session", out UUID session))
        {
            throw new CommandException(Error.NoSessionSpecified);
        }

        // Check if the session exists.
        if (!_corrade.Self.GroupChatSessions.TryGetValue(session, out List<ChatSessionMember> members))
        {
            throw new CommandException(Error.SessionNotFound);
        }

        // Find the agent in the conference session.
        ChatSessionMember chatSessionMember = members.FirstOrDefault(member => member.AvatarKey == agentUUID);
        // When no member matches, FirstOrDefault returns the default ChatSessionMember, which this
        // comparison detects.
        if (chatSessionMember.Equals(default(ChatSessionMember)))
        {
            throw new CommandException(Error.ConferenceMemberNotFound);
        }

        if (!args.GetAs("data", out Serialization.CSV data))
        {
            // Without a "data" argument an empty CSV is passed as the field selection.
            data = new Serialization.CSV();
        }

        // Each string from the serializer is streamed out in the order it produces them.
        foreach (string item in Serialization.ScriptSerializer.ObjectToCSV(chatSessionMember, data))
        {
            yield return item;
        }
    }

    private void Configuration_PropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e) =>
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
}

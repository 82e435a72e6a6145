using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Communication;

/// <summary>
/// A command for getting conference members data.
/// </summary>
public class GetConferenceMembersData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetConferenceMembersData()
    {
    }

    public GetConferenceMembersData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// Returns the name of the command.
    /// </summary>
    public override string Name => "getconferencemembersdata";

    /// <summary>
    /// Returns the permission needed for this commands.
    /// </summary>
    public override IEnumerable<string> Permissions => new[]
    {
        "talk"
    };

    /// <summary>
    /// Dispose resources.
    /// </summary>
    /// <param name="disposing">true if the object is being disposed directly.</param>
    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor never attaches a configuration, so unsubscribe only when
        // one was set.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Because this is an async iterator, the session and field checks below run on the first
    /// enumeration, not when the method is called.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("session", out UUID session))
        {
            throw new CommandException(Error.NoSessionSpecified);
        }

        // The session must already be one of the agent's open group chat sessions.
        if (!_corrade.Self.GroupChatSessions.TryGetValue(session, out List<ChatSessionMember>? members))
        {
            throw new CommandException(Error.SessionNotFound);
        }

        // When no data is given, an empty field list is used instead of failing.
        if (!args.GetAs("data", out Serialization.CSV fields))
        {
            fields = new Serialization.CSV();
        }

        // Fields from all members come out as one flat sequence in member order. An empty session
        // yields nothing.
        foreach (ChatSessionMember member in members)
        {
            foreach (string field in Serialization.ScriptSerializer.ObjectToCSV(member, fields))
            {
                yield return field;
            }
        }
    }

    /// <summary>
    /// Handles Corrade configuration changes.
    /// </summary>
    /// <param name="sender">The Corrade configuration object.</param>
    /// <param name="e">The property that was changed.</param>
    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Keep the configuration object that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}

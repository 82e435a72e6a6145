/*
 * Answers the getfrienddata command for callers with the friendship permission by resolving an
 * agent from the script arguments and serialising that friend's record into CSV entries. The
 * constructor subscribes to configuration changes so the stored configuration follows the sender,
 * and Dispose removes that handler before base cleanup. The parameterless constructor sets none of
 * the fields and subscribes to nothing.
 */
using System.Collections.Generic;
using Corrade.Serialization;
using CorradeConfiguration;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;
using Corrade.Logging;

namespace Corrade.Commands.Friends;

public class GetFriendData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetFriendData()
    {
    }
    public GetFriendData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Dispose removes this same handler, so the subscription lasts only as long as the command
        // instance.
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

    public override string Name => "getfrienddata";

    public override IEnumerable<string> Permissions => new[] { "friendship" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // The "data" argument is optional: when absent, an empty CSV is passed on as the field
        // selection.
        if (
            !args.GetAs("data", out CSV csv)
            )
            csv = new CSV();

        // The agent UUID is resolved first, within the caller's timeout and cancellation token,
        // and then looked up in the friend list; an agent who is not a friend ends the command
        // with FriendNotFound before anything is yielded.
        if (
            !_corrade.Friends.FriendList.TryGetValue(
                await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken),
                out var friendInfo))
        {
            throw new CommandException(Error.FriendNotFound);
        }

        // Each string produced from the friend record, filtered by the requested fields, is
        // streamed back as it is produced.
        foreach (var entry in ScriptSerializer.ObjectToCSV(friendInfo, (IEnumerable<string>)csv))
            yield return entry;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the object that raised the event, and the cast
        // throws if the sender is any other type.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Answers the getfriendshiprequests command by listing pending friendship requests as triples: the
 * requester's resolved name, their UUID, then the stored request value. Each requester's name is
 * looked up asynchronously, using the caller's timeout and cancellation token. Requests whose name
 * cannot be resolved are left out entirely, so the result has fewer than three entries per request
 * when lookups fail. Configuration tracking and unsubscription in Dispose work as in the other
 * friendship commands.
 */
using System.Collections.Generic;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;
using Corrade.Logging;

namespace Corrade.Commands.Friends;

public class GetFriendshipRequests : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetFriendshipRequests()
    {
    }
    public GetFriendshipRequests(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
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

    public override string Name => "getfriendshiprequests";

    public override IEnumerable<string> Permissions => new[] { "friendship" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Requests are read from what Copy returns, so the loop does not walk the live request
        // collection while it awaits name lookups.
        foreach (var entry in _corrade.Friends.FriendRequests.Copy())
        {
            (bool success, var name) =
                await Resolvers.AgentUUIDToName(_corrade, entry.Key, millisecondsTimeout, _cancellationToken);
            // Skipping here drops the whole triple, which keeps every remaining group of three
            // aligned.
            if (!success)
                continue;
            yield return name;
            yield return entry.Key.ToString();
            // The third entry of each triple is the request value's own string form.
            yield return entry.Value.ToString();
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

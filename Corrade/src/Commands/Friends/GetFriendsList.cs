/*
 * Answers the getfriendslist command by streaming every friend as a pair of entries, name first
 * and then UUID as a string. For three friends the result is six strings in that alternating
 * order, and an empty friend list yields nothing. The configuration field is kept in step with
 * change events and unsubscribed in Dispose, as in the other friendship commands.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Friends;

public class GetFriendsList : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetFriendsList()
    {
    }
    public GetFriendsList(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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

    public override string Name => "getfriendslist";

    public override IEnumerable<string> Permissions => new[] { "friendship" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        // The loop walks what Copy returns rather than the live FriendList, and uses only the
        // value of each key/value entry.
        foreach (var entry in _corrade.Friends.FriendList.Copy())
        {
            var (_, friendInfo) = entry;
            yield return friendInfo.Name;
            // The UUID follows its name, so consumers must read the output two entries at a time.
            yield return (string)friendInfo.UUID;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Follows the configuration instance that raised the change event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Resolves a comma-separated batch of avatar keys to names in a single resolver call and streams
 * the results as a flat sequence alternating key and name. The configuration handler replaces the
 * held configuration with whichever instance raises the change, and disposal detaches that
 * handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.GridCommands;

public class BatchAvatarKeyToName : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public BatchAvatarKeyToName()
    {
    }

    public BatchAvatarKeyToName(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves the configuration null and never subscribes, so the
        // handler is detached only when a configuration was set.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
    
    public override string Name => nameof(BatchAvatarKeyToName).ToLowerInvariant();
    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Without an "avatars" value the command yields nothing instead of reporting an error.
        if (!args.GetAs("avatars", out CSV avatars))
            yield break;

        var result = await Resolvers.AgentUUIDToName(_corrade, millisecondsTimeout,
            avatars.Select(avatar => (UUID)avatar), _cancellationToken);
        // Each resolved pair becomes two consecutive entries, key first, so two resolved keys
        // produce four strings: key, name, key, name.
        foreach (var (agentUUID, agentName) in result)
        {
            yield return (string)agentUUID;
            yield return agentName;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

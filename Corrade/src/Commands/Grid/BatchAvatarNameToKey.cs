/*
 * Resolves avatar names to keys one at a time and streams each resolved name followed by its key.
 * Entries that cannot be split into a first and last name, and names whose lookup fails, are
 * silently dropped. As a result, the output can hold fewer pairs than were requested. The
 * configuration handler replaces the held configuration with whichever instance raises the change,
 * and disposal detaches that handler.
 */
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.GridCommands;

public class BatchAvatarNameToKey : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public BatchAvatarNameToKey()
    {
    }

    public BatchAvatarNameToKey(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
    
    public override string Name => nameof(BatchAvatarNameToKey).ToLowerInvariant();
    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Load the avatar name from the message.
        if (!args.GetAs("avatars", out CSV avatars))
            avatars = new CSV();

        // Lookups are awaited one after another, and each lookup is given the full timeout rather
        // than a share of it.
        foreach (var avatar in avatars)
        {
            if (!Grid.Helpers.TryGetFullName(avatar, out var fullName))
                continue;

            var (success, avatarUUID) = await Resolvers.AgentNameToUUID(_corrade,
                fullName.Item1, fullName.Item2, millisecondsTimeout, _cancellationToken);

            if (!success)
                continue;

            // The name is rebuilt from the two parsed parts joined by a single space, and it comes
            // before the key.
            yield return fullName.Item1 + " " + fullName.Item2;
            yield return (string)avatarUUID;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

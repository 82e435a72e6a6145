/*
 * Sends a teleport lure to each avatar in the comma-separated "avatars" argument, with the
 * "message" argument attached when one is given, and streams back the entries that were lured.
 * Each entry is read as a UUID first, or else resolved from a first and last name. Entries that
 * neither parse nor resolve are skipped without output.
 */
using System.Collections.Generic;
using System.Threading;
using Corrade.Constants;
using Corrade.Structures;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using UUID = OpenMetaverse.UUID;

namespace Corrade.Commands.Movement;

public class BatchLure : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Not readonly, because the PropertyChanged handler replaces it with the sender, so it holds
    /// whichever configuration object last raised a change.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public BatchLure()
    {
    }

    public BatchLure(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "batchlure";

    public override IEnumerable<string> Permissions => ["movement"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
    {
        // Message to pass.
        args.GetAs("message", out string message);
        // Avatars to teleport lure.
        if (!args.GetAs("avatars", out CSV avatars)) avatars = new CSV();
        // Tracks the raw input strings already yielded; the comparison is on the text, so a name
        // and the UUID of the same avatar count as different entries.
        HashSet<string> invited = [];
        foreach (string avatar in avatars)
        {
            UUID av;
            if (!UUID.TryParse(avatar, out av))
            {
                // Only an entry that is not a UUID is split into first and last name and looked
                // up; one that does not split is dropped without any lookup.
                if (!avatar.TryGetFullName(out (string firstName, string lastName) full))
                {
                    continue;
                }

                (bool success, UUID id) result = await Resolvers.AgentNameToUUID(_corrade, full.firstName, full.lastName, millisecondsTimeout, _cancellationToken);
                if (!result.success) continue;
                av = result.id;
            }

            // An empty or missing message selects the overload that sends no text.
            bool needsMessage = !string.IsNullOrEmpty(message);
            if (needsMessage)
            {
                _corrade.Self.SendTeleportLure(av, message);
            }
            else
            {
                _corrade.Self.SendTeleportLure(av);
            }

            // The lure has already been sent by this point, so a repeated entry is lured again but
            // yielded only once.
            if (invited.Contains(avatar)) continue;
            invited.Add(avatar);
            yield return avatar;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Resolves an agent key from the script input, requests that avatar's display name and returns it
 * as the command's single result. The lookup's callback and a timeout timer race to complete one
 * shared completion source, and whichever finishes first decides success or failure. The
 * configuration reference is swapped for the sender whenever the configuration raises
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Avatars;

public class GetAvatarDisplayName : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetAvatarDisplayName()
    {
    }

    public GetAvatarDisplayName(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Unsubscribed in Dispose, so the configuration does not keep this command alive.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Null when the parameterless constructor was used.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "getavatardisplayname";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        UUID key = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        // TrySetResult ignores every call after the first, so a late callback cannot overwrite a
        // timeout.
        TaskCompletionSource<(bool success, string displayName)> taskCompletionSource = new();
        await _corrade.Avatars.GetDisplayNames([key],
            (success, names, _) => { taskCompletionSource.TrySetResult((success, names[0].DisplayName)); },
            _cancellationToken);
        // Runs even if the token is canceled, because ContinueWith has no options, so a
        // cancellation is also reported as a failure.
        Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
            taskCompletionSource.TrySetResult((false, string.Empty)), CancellationToken.None);
        var (success1, displayName) = await taskCompletionSource.Task;
        if (!success1)
        {
            // Raised both on a failed lookup and on a timeout.
            throw new CommandException(Error.FailedToGetDisplayName);
        }

        yield return displayName;
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Keeps whatever object raised the event as the current configuration.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}

/*
 * Asks the grid to make the agent's current position its home, then waits for the alert message
 * that reports the outcome. The command fails if the grid refuses or the timeout elapses.
 * ExecuteCommand starts a timer, subscribes a local alert handler, sends the request and awaits
 * one completion source that either the timer or the handler settles. The configuration field
 * stays current through the change notification that is bound in the constructor and unbound in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Self;

public class SetHome : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// The parameterless constructor leaves every field unset, which is why Dispose checks
    /// _configuration for null.
    /// </summary>
    public SetHome()
    {
    }

    public SetHome(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken
    ) : base(corrade, configuration, log, cancellationToken)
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
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "sethome";

    public override IEnumerable<string> Permissions =>
    [
        "grooming"
    ];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // Wait for confirmation.
        TaskCompletionSource<bool> taskCompletionSource = new();
        // The continuation runs whether the delay finishes or is cancelled, so a timeout or a
        // cancellation settles the wait as false. TrySetResult keeps whichever result comes first,
        // so a later alert cannot change it.
        _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
            _ => taskCompletionSource.TrySetResult(false), CancellationToken.None);

        // Subscribed before SetHome is sent, so a reply that arrives quickly is not missed.
        _corrade.Self.AlertMessage += Handle_AlertMessage;
        _corrade.Self.SetHome();
        if (!await taskCompletionSource.Task)
        {
            _corrade.Self.AlertMessage -= Handle_AlertMessage;
            throw new CommandException(Error.UnableToSetHome);
        }

        _corrade.Self.AlertMessage -= Handle_AlertMessage;

        yield break;

        void Handle_AlertMessage(object sender, AlertMessageEventArgs e)
        {
            // Only these two exact texts decide the outcome. Any other alert is ignored, and the
            // wait goes on until the timer fires.
            switch (e.Message)
            {
                case "You can only set your 'Home Location' on your land or at a mainland Infohub.":
                    taskCompletionSource.TrySetResult(false);
                    break;
                case "Home position set.":
                    taskCompletionSource.TrySetResult(true);
                    break;
            }
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

/*
 * Implements the "getestatecovenant" command, which subscribes a handler to the estate covenant
 * reply event, requests the covenant and waits for either the reply or a timeout. The handler
 * fills a list with four values (covenant ID, estate name, estate owner ID and timestamp), and
 * they are streamed back in that order once the wait succeeds. The handler is detached on both the
 * timeout path and the success path, and a timeout surfaces as a command exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Constants;

namespace Corrade.Commands.Estate;

public class GetEstateCovenant : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetEstateCovenant()
    {
    }

    public GetEstateCovenant(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Subscribe to configuration changes.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing here matters because the configuration's event holds a reference to this
        // command through its handler.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "getestatecovenant";

    public override IEnumerable<string> Permissions => new[]
    {
        "land"
    };

    /// <summary>
    ///     Returns an updated configuration.
    /// </summary>
    /// <param name="sender">A CorradeConfiguration object</param>
    /// <param name="e">A PropertyChangedEventArgs object</param>
    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Keeps the configuration instance that raised the change, so later reads use the object
        // that sent the notification.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        var csv = new List<string>();
        // Create a data wait handle.
        var taskCompletionSource = new TaskCompletionSource<bool>();

        // Subscribe to the covenant reply event.
        EventHandler<OpenMetaverse.EstateCovenantReplyEventArgs> covenantReplyHandler = (s, e) =>
        {
            csv.AddRange(new[]
            {
                e.CovenantID.ToString(), e.EstateName, e.EstateOwnerID.ToString(), e.Timestamp.ToString()
            });
            // TrySetResult lets the reply and the timeout race, and whichever completes the source
            // first decides the awaited result.
            taskCompletionSource.TrySetResult(true);
        };
        _corrade.Estate.EstateCovenantReply += covenantReplyHandler;

        // When the delay ends the wait resolves to false. Cancelling the token also ends the
        // delay, and the continuation still runs because it has no filter and no token, so
        // cancellation reads as a timeout too.
        _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
            CancellationToken.None);

        // Request the covenant.
        _corrade.Estate.RequestCovenant();

        // A false result means the delay won the race and no covenant arrived, so the handler is
        // removed before the error is raised.
        if (!await taskCompletionSource.Task)
        {
            _corrade.Estate.EstateCovenantReply -= covenantReplyHandler;
            throw new CommandException(Error.TimeoutRetrievingEstateCovenant);
        }

        _corrade.Estate.EstateCovenantReply -= covenantReplyHandler;

        foreach (var datum in csv)
        {
            yield return datum;
        }
    }
}

/*
 * On logout, runs the "login" notification with the logout event and then logs that the agent
 * logged out. The handler is attached to Network.LoggedOut in the constructor and detached in
 * Dispose. Cancellation, disposal and null reference errors are swallowed, so an interrupted
 * notification ends quietly.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class LoggedOut : Event
{
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public LoggedOut(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.Network.LoggedOut += OnLoggedOut;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Network.LoggedOut -= OnLoggedOut;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnLoggedOut(object? sender, LoggedOutEventArgs e)
    {
        try
        {
            // Run the logout events.
            await _corrade.NotificationAssemblies.Execute("login",
                e);
            // Notify of logout.
            _log.Info(new LogMessage(Properties.Strings.Logged_out));
        }
        catch (OperationCanceledException)
        {
            /* We were cancelled; do nothing. */
        }
        catch (ObjectDisposedException)
        {
            /* We were disposed; do nothing. */
        }
        catch (NullReferenceException)
        {
        }
    }
}

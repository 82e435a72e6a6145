using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the progress of each login to the "login" notification and, once logged in, the grid's
/// answer to the login to the "logindata" notification.
/// </summary>
public class LoginProgress : Event
{
    private readonly Corrade _corrade;

    public LoginProgress(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Network.LoginProgress += OnLoginProgress;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Network.LoginProgress -= OnLoginProgress;
        base.Dispose(disposing);
    }

    private async void OnLoginProgress(object? sender, LoginProgressEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("login", e);
            if (e.Status == LoginStatus.Success)
                await _corrade.NotificationAssemblies.Execute("logindata", _corrade.Network.LoginResponseData);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}

using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the sounds the agent hears, played once or attached, and the changes of their gain to
/// the "sound" notification.
/// </summary>
public class SoundTrigger : Event
{
    private readonly Corrade _corrade;

    public SoundTrigger(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Sound.SoundTrigger += OnSoundTrigger;
        _corrade.Sound.AttachedSound += OnAttachedSound;
        _corrade.Sound.AttachedSoundGainChange += OnAttachedSoundGainChange;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Sound.SoundTrigger -= OnSoundTrigger;
        _corrade.Sound.AttachedSound -= OnAttachedSound;
        _corrade.Sound.AttachedSoundGainChange -= OnAttachedSoundGainChange;
        base.Dispose(disposing);
    }

    private async void OnSoundTrigger(object? sender, SoundTriggerEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("sound", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnAttachedSound(object? sender, AttachedSoundEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("sound", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnAttachedSoundGainChange(object? sender, AttachedSoundGainChangeEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("sound", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}

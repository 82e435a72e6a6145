using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the animations the agent plays to the "animation" notification, and those of them that
/// are the grid's built-in ones, which stand for the agent's state, to the "AO" notification.
/// </summary>
public class AnimationsChanged : Event
{
    private readonly Corrade _corrade;

    public AnimationsChanged(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.AnimationsChanged += OnAnimationsChanged;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.AnimationsChanged -= OnAnimationsChanged;
        base.Dispose(disposing);
    }

    private async void OnAnimationsChanged(object sender, AnimationsChangedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("animation", e);
            var states = typeof(Animations).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => e.Animations.ContainsKey((UUID)field.GetValue(null)))
                .Select(field => field.Name).ToList();
            if (states.Count != 0)
                await _corrade.NotificationAssemblies.Execute("AO", new AOEventArgs(states));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}

/*
 * Reports a simulator's event queue starting or stopping as a key/value notification raised
 * through NotificationData. Configuration changes replace the stored configuration with the
 * sender, and Dispose unsubscribes before handing on to the base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator;

public sealed class CAPS : Notification
{
    private readonly CancellationToken _cancellationToken;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;
    private Logging.Log _log;

    public CAPS()
    {
    }

    public CAPS(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "CAPS";

    protected override async Task ExecuteNotification(params object[] args)
    {
        var data = new Dictionary<string, object>
        {
            { "type", Name },
            { "notification", Name }
        };
        // Any other argument type still raises a record carrying only type and notification, with
        // no region or action.
        switch (args[0])
        {
            // region names the simulator whose queue changed; action is stop here and start below.
            case EventQueueStoppedEventArgs stoppedEventArgs:
                data.Add("region", stoppedEventArgs.Simulator.Name);
                data.Add("action", "stop");
                break;
            case EventQueueRunningEventArgs runningEventArgs:
                data.Add("region", runningEventArgs.Simulator.Name);
                data.Add("action", "start");
                break;
        }

        NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}

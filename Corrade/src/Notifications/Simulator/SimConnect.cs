/*
 * Reports changes in the bot's simulator connections (connecting, connected, disconnected and
 * changed) as notifications naming the simulator involved. ExecuteNotification switches on the
 * runtime type of its first argument and builds a dictionary with a matching action value.
 * Disconnections also get the reason. NotificationData is raised after the switch in every case.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class SimConnect : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public SimConnect()
        {
        }

        public SimConnect(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "simconnect";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // This starts as an empty dictionary rather than null, so an argument that matches
            // none of the cases still raises NotificationData, with a payload that has no keys at
            // all.
            var data = new Dictionary<string, object>();
            switch (args[0])
            {
                // Each case rebuilds the dictionary from scratch with the same type and
                // notification keys.
                case SimConnectingEventArgs sceArgs:
                    data = new Dictionary<string, object>
                    {
                        { "type", Name },
                        { "notification", Name },
                        { "action", "connecting" },
                        { "name", sceArgs.Simulator.Name }
                    };
                    break;
                case SimConnectedEventArgs sced:
                    data = new Dictionary<string, object>
                    {
                        { "type", Name },
                        { "notification", Name },
                        { "action", "connected" },
                        { "name", sced.Simulator.Name }
                    };
                    break;
                case SimDisconnectedEventArgs sdied:
                    // Only the disconnect payload carries a reason, taken from the event's reason
                    // value.
                    data = new Dictionary<string, object>
                    {
                        { "type", Name },
                        { "notification", Name },
                        { "action", "disconnected" },
                        { "name", sdied.Simulator.Name },
                        { "reason", sdied.Reason }
                    };
                    break;
                // For a simulator change, the name is that of the previous simulator, not the new
                // one. It becomes an empty string when there was no previous simulator.
                case SimChangedEventArgs sced:
                    data = new Dictionary<string, object>
                    {
                        { "type", Name },
                        { "notification", Name },
                        { "action", "changed" },
                        { "name", sced.PreviousSimulator != null ? sced.PreviousSimulator.Name : string.Empty }
                    };
                    break;
            }

            // The event is raised even for the empty dictionary, so consumers must accept a
            // payload without type or action keys.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Reports the bot moving between regions, either through a region crossing or through a simulator
 * change, as a notification with the old and new region names. ExecuteNotification picks the
 * matching Process overload by the runtime type of its first argument. Any other argument yields
 * null, and then nothing is raised. Both overloads tag the payload with an action, crossed or
 * changed, so consumers can tell the two sources apart.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Crossing : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public Crossing()
        {
        }

        public Crossing(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "crossing";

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
            Dictionary<string, object> data = args[0] switch
            {
                SimChangedEventArgs simChangedEventArgs => Process(simChangedEventArgs),
                RegionCrossedEventArgs regionCrossedEventArgs => Process(regionCrossedEventArgs),
                _ => null
            };
            // An argument of any other type ends here without raising NotificationData.
            if (data == null)
            {
                return;
            }
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Both region names come straight from the two simulators carried by the event.
        /// </summary>
        private Dictionary<string, object> Process(RegionCrossedEventArgs args) => new()
        {
            { "type", Name },
            { "notification", Name },
            { "action", "crossed" },
            { "old", args.OldSimulator.Name },
            { "new", args.NewSimulator.Name }
        };

        /// <summary>
        /// Unlike the crossing overload, this one reads the new region from the client's current
        /// simulator at the moment of the call, not from the event. The old key is added only when
        /// a previous simulator exists, so a change with no previous simulator produces a payload
        /// that has new but no old.
        /// </summary>
        private Dictionary<string, object> Process(SimChangedEventArgs args)
        {
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "action", "changed" }
            };
            if (args.PreviousSimulator != null)
            {
                data.Add("old", args.PreviousSimulator.Name);
            }
            data.Add("new", _corrade.Network.CurrentSim.Name);
            return data;
        }
    }
}

/*
 * Turns a coarse location update from a simulator into a notification payload that lists the
 * agents who appeared and those who left, each resolved to a name. ExecuteNotification expects the
 * event arguments as its first argument. It resolves every agent key one at a time through the
 * grid resolver, then raises NotificationData once with the region name and both lists. The
 * PropertyChanged handler keeps the configuration reference current, and Dispose detaches that
 * handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Coarse : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Coarse()
        {
        }

        public Coarse(Corrade corrade,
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

        public override string Name => "coarse";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each agent's name lookup is awaited in turn, so one slow lookup delays the whole
        /// notification. An agent whose lookup fails is logged and left out of its list, and the
        /// rest of the payload is still built and raised.
        /// </summary>
        protected override async Task ExecuteNotification(params object[] args)
        {
            var coarse = (CoarseLocationUpdateEventArgs)args[0];
            var newData = new List<string>();
            foreach (var agent in coarse.NewEntries)
            {
                var (success, fullName) = await Grid.Resolvers.AgentUUIDToName(_corrade, agent.Key, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!success)
                {
                    _log.Warn(new LogMessage(Strings.Could_not_retrieve_agent_name));
                    continue;
                }
                // The new list is flat, with three strings per agent in the order name, key, entry
                // value, so two arrivals give six strings.
                newData.Add(fullName);
                newData.Add((string)agent.Key);
                newData.Add(agent.Value);
            }
            var oldData = new List<string>();
            foreach (var agent in coarse.RemovedEntries)
            {
                var (success, fullName) = await Grid.Resolvers.AgentUUIDToName(_corrade, agent, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!success)
                {
                    _log.Warn(new LogMessage(Strings.Could_not_retrieve_agent_name));
                    continue;
                }
                // A departed agent adds only two strings, name then key, so consumers must step
                // through the old list by two and the new list by three.
                oldData.Add(fullName);
                oldData.Add((string)agent);
            }
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "region", coarse.Simulator.Name },
                { "new", newData },
                { "old", oldData }
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

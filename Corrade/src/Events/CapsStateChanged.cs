/*
 * Forwards capability state changes of connected simulators to the notification handlers
 * registered under "CAPS". On construction it subscribes to simulator connect and disconnect
 * events. Each connect attaches a handler to that simulator's Caps, and each disconnect detaches
 * it. The handler passes the raw event args to NotificationAssemblies.Execute. Dispose detaches
 * from the configuration, the network and every simulator still listed, then calls the base
 * dispose.
 */
using System;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using Exception = System.Exception;

namespace Corrade.Events
{
    public class CapsStateChanged : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        private Configuration _configuration;

        public CapsStateChanged(Corrade corrade, Configuration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            _corrade.Network.SimConnected += Network_SimConnected;
            _corrade.Network.SimDisconnected += Network_SimDisconnected;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            if (_corrade.Network is not null)
            {
                _corrade.Network.SimConnected -= Network_SimConnected;
                _corrade.Network.SimDisconnected -= Network_SimDisconnected;
                // Simulators still connected never raise a disconnect once the network handlers
                // above are removed, so their Caps handlers are detached here directly.
                foreach (Simulator simulator in _corrade.Network.Simulators)
                    if (simulator is not null && simulator.Caps is not null)
                        simulator.Caps.CapsStateChange -= Caps_CapsStateChange;
            }

            base.Dispose(disposing);
        }

        private void Network_SimDisconnected(object sender, SimDisconnectedEventArgs e)
        {
            if (e.Simulator is not null && e.Simulator.Caps is not null)
                e.Simulator.Caps.CapsStateChange -= Caps_CapsStateChange;
        }

        private void Network_SimConnected(object sender, SimConnectedEventArgs e)
        {
            // If Caps is null at connect time, no handler is attached and that simulator's
            // capability changes are not forwarded.
            if (e.Simulator is not null && e.Simulator.Caps is not null)
                e.Simulator.Caps.CapsStateChange += Caps_CapsStateChange;
        }

        /// <summary>
        /// As an async void event handler, any exception escaping here cannot be observed by the
        /// event raiser, so the three exception types below are caught and ignored.
        /// </summary>
        private async void Caps_CapsStateChange(object sender, CapsStateChangeEventArgs e)
        {
            try
            {
                await _corrade.NotificationAssemblies.Execute(@"CAPS", e);
            }
            catch (OperationCanceledException)
            {
                // do nothing.
            }
            catch (ObjectDisposedException)
            {
                // do nothing.
            }
            catch (NullReferenceException)
            {
                // do nothing.
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the configuration instance that raised the change event as the current one.
            _configuration = (Configuration) sender;
        }
    }
}

/*
 * A notification named "CAPS" that turns a capability state change into an attribute dictionary
 * and posts it to the DataBroadcastBlock inherited from Notification. The full constructor
 * subscribes to configuration changes, and each change replaces the stored configuration with the
 * sender. Dispose removes that subscription before calling the base dispose. The parameterless
 * constructor leaves every field unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class CAPS : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private Configuration _configuration;
        private Corrade _corrade;
        private Log _log;

        public CAPS()
        {
        }

        public CAPS(Corrade corrade, Configuration configuration, Log log, CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        ///     The name of the notification.
        /// </summary>
        public override string Name => "CAPS";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The first argument must be a CapsStateChangeEventArgs, or the cast throws
            // InvalidCastException.
            CapsStateChangeEventArgs capsStateChange = (CapsStateChangeEventArgs) args[0];
            // "type" and "notification" both carry the notification name, "region" is the
            // simulator's name and "run" is the Caps Running flag.
            Dictionary<string, object> notificationAttributes = new()
            {
                {"type", Name},
                {"notification", Name},
                {"region", capsStateChange.Simulator.Name},
                {"run", capsStateChange.Running}
            };
            // The send uses the token captured at construction, so cancelling it cancels a send
            // that is still waiting.
            await DataBroadcastBlock.SendAsync(notificationAttributes, _cancellationToken);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (Configuration) sender;
        }
    }
}

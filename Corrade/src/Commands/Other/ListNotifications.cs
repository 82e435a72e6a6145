/*
 * Lists, for a calling group, the names of the notification assemblies Corrade has loaded, keeping
 * only those the group has enabled. Matching is on the assembly name itself, unlike the command
 * listing, which matches on permissions. Names are yielded lazily as an async sequence.
 * Configuration change events replace the stored configuration with the sender until Dispose
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;

namespace Corrade.Commands.Other
{
    public class ListNotifications : Command
    {
        /// <summary>
        /// Default constructor of ListNotifications.
        /// </summary>
        public ListNotifications()
        {
        }

        public ListNotifications(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription keeps the instance reachable from the configuration until Dispose
            // removes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        protected override void Dispose(bool disposing)
        {
            // Null when built through the parameterless constructor, which never subscribed, so
            // nothing needs removing.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => nameof(ListNotifications).ToLowerInvariant();

        /// <summary>
        /// No permission is required to call this command.
        /// </summary>
        public override IEnumerable<string> Permissions => [];

        /// <summary>
        /// Returns the notifications assembles deployed with Corrade.
        /// </summary>
        /// <param name="group">the group</param>
        /// <param name="args">the JSON input to the command</param>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            foreach
                (var item in
                 _corrade.NotificationAssemblies)
            {
                // The group's notification list holds names, so a loaded assembly is reported only
                // when the group lists that exact name.
                if (!group.Notifications.Contains(item.Name)) continue;
                yield return item.Name;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast expects the event source to be a configuration object; any other sender
            // type throws InvalidCastException.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

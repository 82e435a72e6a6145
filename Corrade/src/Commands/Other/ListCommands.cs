/*
 * Lists, for a calling group, the names of the command assemblies Corrade has loaded, keeping only
 * those whose permissions the group holds. Names are streamed one at a time as an async sequence
 * rather than gathered into a list first. The full constructor subscribes to configuration change
 * events, so the stored configuration is replaced by whichever configuration raised the event, and
 * Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;

namespace Corrade.Commands.Other
{
    public class ListCommands : Command
    {
        /// <summary>
        /// Default constructor for ListCommands.
        /// </summary>
        public ListCommands()
        {
        }

        public ListCommands(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler stays attached until Dispose runs, so disposal is what lets the
            // configuration drop its reference to this command.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves the configuration null and never subscribes, so
            // there is only something to remove when the full constructor ran.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => nameof(ListCommands).ToLowerInvariant();

        /// <summary>
        /// An empty set means any group may run this command without holding a specific permission.
        /// </summary>
        public override IEnumerable<string> Permissions => [];

        /// <summary>
        /// Returns the assemblies deployed with Corrade.
        /// </summary>
        /// <param name="group">the group</param>
        /// <param name="args">the JSON input to the command</param>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            foreach
                (var item in
                 _corrade.CommandAssemblies)
            {
                // Assemblies whose permission value is absent from the group's permissions are
                // skipped, so a group never sees the names of commands it cannot use.
                if (!group.Permissions.Contains(item.Permissions)) continue;
                yield return item.Name;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Answers the "ping" command with the single result "pong" and requires no permissions. It takes
 * the same constructor dependencies and keeps the same configuration subscription as the other
 * commands.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Logging;
using LogExtensions = Corrade.Logging.LogExtensions;

namespace Corrade.Commands.Other
{
    public class Ping : Command
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Ping()
        {
        }

        public Ping(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler swaps in the changed configuration, and Dispose removes the subscription
            // from the stored instance.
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

        public override string Name => "ping";

        /// <summary>
        /// An empty permission list means any group may run the command.
        /// </summary>
        public override IEnumerable<string> Permissions => [];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The group, the arguments and the timeout are not used; every call yields exactly one
            // item.
            yield return "pong";
        }

        /// <summary>
        /// Replaces the stored configuration with the sender whenever any of its properties
        /// changes.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

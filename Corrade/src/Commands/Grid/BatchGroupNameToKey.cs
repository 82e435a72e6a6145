/*
 * Resolves each group name in a CSV batch to its group key, one resolver call per name, and
 * streams the matches as alternating name and key strings. Names the resolver fails on are dropped
 * without any output, so the result can be shorter than twice the input. The configuration is
 * tracked through a PropertyChanged handler that the constructor attaches and Dispose detaches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Serialization;

namespace Corrade.Commands.GridCommands
{
    public class BatchGroupNameToKey : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        /// <summary>
        /// Leaves _configuration null, which is why Dispose checks it before detaching the handler.
        /// </summary>
        public BatchGroupNameToKey()
        {
        }

        public BatchGroupNameToKey(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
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
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => nameof(BatchGroupNameToKey).ToLowerInvariant();

        public override IEnumerable<string> Permissions
        {
            get { return ["interact"]; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing "groups" argument becomes an empty CSV, so the loop runs zero times and
            // nothing is yielded.
            if (!args.GetAs("groups", out CSV groups))
            {
                groups = new CSV();
            }

            foreach (string o in groups)
            {
                // Lookups run one after another, each awaited before the next starts, so a slow
                // name delays every later one; the third tuple element is discarded.
                var (succeeded, groupUUID, _) = await Resolvers.GroupNameToUUID(_corrade, o, millisecondsTimeout,
                    _cancellationToken).ConfigureAwait(false);
                // Skipping failures keeps the output strictly in name and key pairs, e.g. input A,
                // B with B unresolved yields only A and its key.
                if (!succeeded)
                {
                    continue;
                }

                // Echoes the input string exactly as supplied in the CSV.
                yield return o;
                yield return (string)groupUUID;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the object that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

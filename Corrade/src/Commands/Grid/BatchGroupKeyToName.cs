/*
 * Resolves a batch of group keys to group names with a single resolver call and streams the
 * results back as alternating key and name strings. Input arrives as a CSV under the "groups"
 * argument, and a missing argument gives an empty batch. The constructor subscribes to
 * configuration change notifications so the stored configuration follows the object that raised
 * them, and Dispose removes that subscription before deferring to the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse.Types;

namespace Corrade.Commands.GridCommands
{
    public class BatchGroupKeyToName : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration stays null and Dispose skips the
        /// unsubscribe.
        /// </summary>
        public BatchGroupKeyToName()
        {
        }

        public BatchGroupKeyToName(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose undoes this subscription; without that, the configuration would keep a
            // reference to this command through the handler.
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

        /// <summary>
        /// Evaluates to "batchgroupkeytoname".
        /// </summary>
        public override string Name => nameof(BatchGroupKeyToName).ToLowerInvariant();

        public override IEnumerable<string> Permissions
        {
            get { return ["interact"]; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Falling back to an empty CSV hands the resolver an empty key sequence instead of a
            // null one.
            if (!args.GetAs("groups", out CSV groups))
            {
                groups = new CSV();
            }

            // All keys go to the resolver together, each CSV element converted to a UUID, rather
            // than one lookup per key.
            var names = await Resolvers.GroupUUIDToName(_corrade, millisecondsTimeout,
                groups.Select(g => (OpenMetaverse.UUID)g),
                _cancellationToken).ConfigureAwait(false);

            // Each pair becomes two consecutive strings, for example a key K with name N yields K
            // then N, so the caller reads the stream in twos.
            foreach (var (key, value) in names)
            {
                yield return (string)key;
                yield return value;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Implements the "getwearables" command. It fetches the avatar's worn wearables within the given
 * timeout and streams them back as alternating type and name strings. The constructor subscribes
 * to configuration change notifications so that the stored configuration follows the sender, and
 * Dispose unsubscribes before base disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Appearance
{
    public class GetWearables : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetWearables()
        {
        }

        public GetWearables(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check lets Dispose run even when the parameterless constructor left the
            // configuration unset.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getwearables";

        public override IEnumerable<string> Permissions
            =>
            [
                "grooming"
            ];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, global::Corrade.Serialization.ScriptInput ? args,
            int millisecondsTimeout)
        {
            // The list is built once, so the emptiness check and the loop use the same result.
            var wearables = Grid.Inventory.GetWearables(_corrade, millisecondsTimeout).ToList();
            // No wearables is an error, not an empty reply.
            if (wearables.Count == 0)
                throw new CommandException(Error.CouldNotRetrieveWearables);

            foreach (var wearable in wearables)
            {
                yield return wearable.WearableType.ToString();
                // Slashes in names are escaped, so "Hat/Red" becomes "Hat\/Red".
                yield return wearable.Name.Replace("/", @"\/", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void Configuration_PropertyChanged(object ? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null sender leaves the configuration null.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

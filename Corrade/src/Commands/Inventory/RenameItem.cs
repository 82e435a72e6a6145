/*
 * Implements the "renameitem" command. It searches the inventory for the "item" argument and
 * renames every matching reference to the "name" argument, one at a time. A missing name, an empty
 * search result or any failed rename ends the command with a CommandException. Renames that
 * completed before a failure stay in place.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Extensions;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Logger = Corrade.Logging.Log;

namespace Corrade.Commands.Inventory
{
    public class RenameItem : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logger _log;

        public RenameItem()
        {
        }

        public RenameItem(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logger log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "renameitem";

        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            args.GetAs("item", out string name);
            if (!args.GetAs("name", out string itemName))
            {
                throw new CommandException(Error.MissingItemName);
            }

            var searchResult = await _corrade.InventoryOperations.SearchAsync(name, true, _cancellationToken)
                .ConfigureAwait(false);
            // An empty result means nothing matched, and this is reported as InventoryItemNotFound
            // before any rename is tried.
            if (0 == searchResult.references.Count)
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // Renames run one after another, each given a single-element collection. With three
            // matches where the second fails, the first keeps its new name, the exception is
            // thrown, and the third is never attempted.
            foreach (var itemReference in searchResult.references)
            {
                var success = await _corrade.InventoryOperations.RenameInventoryElement([itemReference.Id], itemName, _cancellationToken);
                if (!success)
                {
                    throw new CommandException(Error.CouldNotRenameItem);
                }
            }

            // Produces no output values; completing without an exception means every match was
            // renamed.
            yield break;
        }

        /// <summary>
        /// Keeps the cached configuration in step with the object that raised the change; the
        /// constructor subscribes and Dispose unsubscribes.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

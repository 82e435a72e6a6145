/*
 * Handles the "getinventorydata" command. It resolves the "item" argument to an inventory node,
 * converts that node with Corrade.Grid.Inventory.ToInventory, and streams the result as CSV
 * strings shaped by the optional data list. A PropertyChanged handler replaces _configuration with
 * the event sender, and Dispose detaches it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;

namespace Corrade.Commands.Inventory
{
    public class GetInventoryData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetInventoryData()
        {
        }

        public GetInventoryData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // _configuration is null when the parameterless constructor was used, and no
            // subscription exists then.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getinventorydata";

        public override IEnumerable<string> Permissions => ["inventory"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // This overload receives the Corrade instance and the timeout so it can resolve the
            // item. Its second out value is discarded, and a failed lookup throws
            // InventoryItemNotFound.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out OpenMetaverse.InventoryBase inventoryItem, out _))
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // When no data argument is given, an empty CSV is passed to the serializer.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // The global:: qualifier makes Corrade resolve to the root namespace instead of the
            // Corrade type or an enclosing namespace in scope.
            foreach (var csv in ScriptSerializer.ObjectToCSV(global::Corrade.Grid.Inventory.ToInventory(inventoryItem), data))
            {
                yield return csv;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

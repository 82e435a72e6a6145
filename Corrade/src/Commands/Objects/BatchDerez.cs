/*
 * Implements the "batchderez" command, which needs the "inventory" permission. It reads a search
 * range, a destination folder, an optional derez destination and a CSV list of names, then looks
 * up each name as a nearby primitive. For each primitive found, it asks the grid to derez it into
 * the folder and yields that name back. Names that are not found are skipped without raising an
 * error. The stored configuration is replaced whenever it raises PropertyChanged, and Dispose
 * detaches that handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class BatchDerez : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default, so _configuration is null here; Dispose checks for
        /// this.
        /// </summary>
        public BatchDerez()
        {
        }

        public BatchDerez(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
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
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchderez";

        public override IEnumerable<string> Permissions =>
        [
            "inventory"
        ];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // When "range" is absent or does not read as a float, the camera's far distance is
            // used as the search radius.
            var range = args.GetAs("range", out float r) ? r : _corrade.Self.Movement.Camera.Far;
            // The folder must resolve within the timeout; otherwise the command fails before any
            // derez request is sent.
            if (!args.GetAs<InventoryFolder>(_corrade, "folder", millisecondsTimeout, out var inventoryFolder,
                    out _))
            {
                throw new CommandException(Error.FolderNotFound);
            }

            // Without a valid "type", items are taken into agent inventory.
            if (!args.GetAs("type", out DeRezDestination deRezDestination))
            {
                deRezDestination = DeRezDestination.AgentInventoryTake;
            }

            if (!args.GetAs("item", out CSV csv))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            // Each name gets its own lookup, so a repeated name is searched and requested again.
            foreach (var name in csv)
            {
                var tuple = await Services.FindPrimitive(_corrade, name, range, millisecondsTimeout, _cancellationToken);
                if (!tuple.Item1)
                    continue;

                // The request is only sent here, with a fresh random transaction UUID; a yielded
                // name means the request went out, not that the derez succeeded.
                _corrade.Inventory.RequestDeRezToInventory(tuple.Item2.LocalID, deRezDestination, inventoryFolder.UUID,
                    UUID.Random());
                yield return name;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

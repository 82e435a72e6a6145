/*
 * Finds a primitive within a range from the item argument, fetches its task inventory, picks one
 * entry by UUID or exact name, and yields that entry serialized as CSV strings. Arguments are read
 * in a fixed order, so a missing entity is reported only after the primitive search has succeeded.
 * A change handler keeps the stored configuration current until Dispose unsubscribes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using InventoryBase = OpenMetaverse.InventoryBase;

namespace Corrade.Commands.Objects
{
    public class GetPrimitiveInventoryData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetPrimitiveInventoryData()
        {
        }

        public GetPrimitiveInventoryData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler may replace _configuration, so Dispose detaches from whichever instance
            // last raised the event, not necessarily the one passed in here.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so this guard lets Dispose
            // run on such instances.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getprimitiveinventorydata";

        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout
        )
        {
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // Without a range argument, the search radius defaults to the agent camera's far
            // distance.
            if (!args.GetAs("range", out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs("item", out string item))
            {
                // The item is required and checked before any search, so no lookup is made without
                // it.
                throw new CommandException(Error.NoItemSpecified);
            }

            (bool success, Primitive primitive) = await Grid.Services.FindPrimitive(_corrade, item, range,
                millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.PrimitiveNotFound);
            }

            if (!args.GetAs("entity", out string entity))
            {
                throw new CommandException(Error.UnknownEntity);
            }

            // A null task inventory is raised as an error rather than treated as an empty list.
            List<InventoryBase> inventoryBases =
                _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
            // The entity is tried both as a UUID and as an exact, case-sensitive name, and the
            // first entry in list order matching either is used; so with two entries named
            // "Notecard" the earlier one is returned, and "notecard" matches neither.
            InventoryBase inventory =
                inventoryBases.FirstOrDefault(o => (UUID.TryParse(entity, out UUID entityUUID) && o.UUID == entityUUID) || string.Equals(o.Name, entity, StringComparison.Ordinal));

            if (inventory is null)
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // The data list, empty when no data argument was given, is passed through to
            // ObjectToCSV, and each string it produces is yielded in order.
            foreach (string csv in ScriptSerializer.ObjectToCSV(inventory, data))
            {
                yield return csv;
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender becomes the stored configuration, which is the instance Dispose later
            // unsubscribes from.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

/*
 * Puts an in-world object up for sale: ExecuteCommand reads a required price, an optional search
 * range and an item, and resolves the item to a primitive with Services.FindObject. It then finds
 * the simulator for that primitive's region and sets the sale type and price there. The sale type
 * is read only after the object and region are resolved, and it falls back to Copy when absent.
 * Failed steps throw a CommandException before the sale info is sent. Configuration tracking works
 * the same way as in the rotation command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class SetObjectSaleInfo : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves _configuration null and subscribes nothing, which is why Dispose checks for null.
        /// </summary>
        public SetObjectSaleInfo()
        {
        }

        public SetObjectSaleInfo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => nameof(SetObjectSaleInfo).ToLowerInvariant();

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("price", out int price))
                throw new CommandException(Error.InvalidPrice);

            // An absent range falls back to the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            Primitive primitive;
            (var status, primitive) = await Services.FindObject(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!status)
                throw new CommandException(Error.ObjectNotFound);

            // The first simulator with a handle matching the primitive's region handle is used; no
            // match ends the command.
            var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
            if (region == null)
                throw new CommandException(Error.RegionNotFound);

            // If "type" is absent or unreadable, the object is offered as Copy.
            if (!args.GetAs<SaleType>("type", out var type))
                type = SaleType.Copy;

           _corrade.Objects.SetSaleInfo(region, primitive.LocalID, type, price);

            // Yields no values; completing without an exception is the only success signal.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Swaps in the configuration instance that raised the change event.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

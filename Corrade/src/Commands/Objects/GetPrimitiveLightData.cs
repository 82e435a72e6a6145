/*
 * Finds a primitive within a range from the item argument and yields its light properties
 * serialized as CSV strings. A missing item or a failed search raises CommandException before
 * anything is yielded. The configuration subscription works as in the inventory data command: the
 * change handler swaps in the sender and Dispose detaches from it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class GetPrimitiveLightData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetPrimitiveLightData()
        {
        }

        public GetPrimitiveLightData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Pairs with the unsubscribe in Dispose; the handler can replace _configuration before
            // then.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so Dispose skips
            // unsubscribing.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getprimitivelightdata";

        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout
        )
        {
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            if (!args.GetAs("range", out float range))
            {
                // Without a range argument, the camera's far distance is used as the search
                // radius.
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs("item", out string item))
            {
                // Checked before the search, so no lookup is made without an item.
                throw new CommandException(Error.NoItemSpecified);
            }

            (bool success, Primitive primitive) = await Grid.Services.FindPrimitive(_corrade, item, range,
                millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.PrimitiveNotFound);
            }

            // Only the Light property of the found primitive is serialized, with the data list,
            // empty if not given, passed through unchanged.
            foreach (string csv in ScriptSerializer.ObjectToCSV(primitive.Light, data))
            {
                yield return csv;
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Keeps the stored configuration pointing at the instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

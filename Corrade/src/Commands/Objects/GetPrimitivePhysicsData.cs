/*
 * Answers the getprimitivephysicsdata command by locating a primitive by item within a range and
 * serializing its physics properties into CSV entries. The optional data argument is passed to the
 * serializer alongside those properties. A failed lookup throws PrimitiveNotFound. As in the
 * sibling commands, the constructor subscribes to configuration changes and Dispose removes that
 * subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Objects;

    /// <summary>
    /// Corrade command class.
    /// </summary>
    public class GetPrimitivePhysicsData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetPrimitivePhysicsData()
        {
        }

        public GetPrimitivePhysicsData(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing stops the configuration's event from holding a reference to this command
        /// after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getprimitivephysicsdata";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing data argument becomes a new CSV rather than null, so ObjectToCSV is never
            // handed null.
            if (!args.GetAs("data", out CSV data))
                data = new CSV();
            // Without a range, the search radius falls back to the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            var (successful, primitive) =
                await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken).ConfigureAwait(false);
            if (!successful)
                throw new CommandException(Error.PrimitiveNotFound);
            // Entries are yielded one at a time as ObjectToCSV produces them from the primitive's
            // PhysicsProps.
            foreach (var entry in ScriptSerializer.ObjectToCSV(primitive.PhysicsProps, data))
            {
                yield return entry;
            }
        }

        /// <summary>
        /// Keeps the latest configuration object raised by PropertyChanged.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

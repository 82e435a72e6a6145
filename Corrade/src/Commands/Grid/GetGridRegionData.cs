/*
 * Handles a command that looks up a grid region by name through a shared grid service helper,
 * using the caller's timeout and the command's cancellation token, and turns the returned region
 * record into CSV output limited to the requested fields. If no region is named, the simulator the
 * client is currently in is used. Every unsuccessful lookup is reported as a timeout error. The
 * stored configuration reference is replaced whenever the configuration raises a property change,
 * and disposal detaches that handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.GridCommands
{
    public class GetGridRegionData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetGridRegionData()
        {
        }

        public GetGridRegionData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Detaching the handler keeps the configuration object from holding a reference to a
        /// disposed command.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getgridregiondata";

        public override IEnumerable<string> Permissions => ["land"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // For example, with no region argument the lookup uses the name of the simulator the
            // client is currently in.
            if (!args.GetAs("region", out string region))
            {
                region = _corrade.Network.CurrentSim.Name;
            }

            var (success, data) =
                await global::Corrade.Grid.Services.GetGridRegion(_corrade, region, millisecondsTimeout, _cancellationToken);

            // Any false result raises the timeout error, whatever caused the lookup to fail.
            switch (success)
            {
                case false:
                    throw new CommandException(Error.TimeoutGettingRegion);
            }

            // Without a data argument, an empty field list is passed to the serializer.
            if (!args.GetAs("data", out CSV fields))
            {
                fields = new CSV();
            }

            foreach (var o in ScriptSerializer.ObjectToCSV(data, fields))
                yield return o;
        }

        /// <summary>
        /// The cast assumes property-change events are raised only by a configuration object.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

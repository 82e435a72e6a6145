/*
 * Changes the sculpt settings of the primitive named by the item argument. It finds the primitive
 * within the range and resolves the simulator whose handle matches the primitive's region. It then
 * builds new sculpt data from the primitive's current sculpt data and the optional data CSV, and
 * sends it to that simulator. The range defaults to the camera's far distance, and the command
 * yields no output. It follows configuration changes through PropertyChanged and detaches that
 * handler in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using Corrade.Logging;
using Corrade.Grid;

namespace Corrade.Commands.Objects
{
    public class SetPrimitiveSculptData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Log _log;

        /// <summary>
        /// Built this way, _configuration stays null, so Dispose does nothing beyond the base call.
        /// </summary>
        public SetPrimitiveSculptData() { }

        public SetPrimitiveSculptData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // Unsubscribe from the events
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "setprimitivesculptdata";

        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // A missing range means searching out to the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            (bool found, Primitive primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!found) { throw new CommandException(Error.ObjectNotFound); }
            // A primitive whose region is not among the connected simulators cannot be changed and
            // raises RegionNotFound.
            Simulator region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (region == null) { throw new CommandException(Error.RegionNotFound); }
            // The data argument is read only after the lookup, so a bad item or region fails
            // first. Absent data becomes an empty CSV rather than an error.
            if (!args.GetAs("data", out CSV data))
                data = new CSV();
            // The result is stored back on the local primitive before it is sent, so the cached
            // object holds the same value that goes to the region.
            primitive.Sculpt = primitive.Sculpt.ObjectFromCSV<Primitive.SculptData>(data);
            _corrade.Objects.SetSculpt(region, primitive.LocalID, primitive.Sculpt);
            // Ends without output and without waiting for a reply.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the held configuration with the instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

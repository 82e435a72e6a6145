/*
 * Sends a touch (click) to one in-world primitive, found by the item argument within a search
 * range. ExecuteCommand reads range and item, awaits Grid.Services.FindPrimitive, then finds the
 * connected simulator whose handle equals the primitive's region handle and calls ClickObject
 * there. The command yields no output lines, so success is reported only by not throwing.
 * Configuration changes replace the stored configuration, and Dispose removes that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class Touch : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private readonly Log _log;

        public Touch()
        {
        }

        public Touch(
            Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each PropertyChanged event stores the sender as the current configuration; Dispose
            // removes this subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so the unsubscribe is
            // guarded.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "touch";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // If range is absent or not readable as a float, the camera's far distance is used; a
            // range of 10 limits the search to 10 metres.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            // The search is bounded by range, the command's timeout and the command's cancellation
            // token.
            var task = Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            
            (bool success, Primitive data)
                FindPrimitiveResult = await task;

            if (!FindPrimitiveResult.success)
                throw new CommandException(Error.PrimitiveNotFound);

            // The touch is sent by the primitive's local ID to the simulator of its region, as a
            // click with no surface data.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(o =>
                o.Handle.Equals(FindPrimitiveResult.data.RegionHandle));
            // Null means no connected simulator has the primitive's region handle.
            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);
            _corrade.Objects.ClickObject(simulator, FindPrimitiveResult.data.LocalID, Vector3.Zero, Vector3.Zero, 0,
                Vector3.Zero, Vector3.Zero, Vector3.Zero);
            // Nothing is yielded; reaching here without an exception means the click was sent.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the configuration that raised the event, so it replaces the stored
            // one.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

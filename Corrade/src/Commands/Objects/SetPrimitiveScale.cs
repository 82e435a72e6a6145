/*
 * Resizes the primitive named by the item argument. It reads and checks the requested scale, the
 * optional uniform flag and the search range from the script input. It then finds the primitive,
 * resolves the simulator that holds it and sends a scale request there. On Second Life each axis
 * is bounded before any lookup takes place. The command yields no output lines, and it keeps its
 * configuration reference current through the configuration's change event, which Dispose
 * detaches.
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
    public class SetPrimitiveScale : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration stays null and Dispose skips the
        /// unsubscribe.
        /// </summary>
        public SetPrimitiveScale() { }

        public SetPrimitiveScale(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription keeps this command in the configuration's handler list until
            // Dispose removes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribe from the events
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "setprimitivescale";

        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            var scale = OpenMetaverse.Vector3.Zero;
            // A missing or unparseable scale is rejected before any grid check or primitive
            // lookup.
            if (!args.GetAs("scale", out scale))
                throw new CommandException(Error.InvalidScale);
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                // Each axis must lie between 0.01 and 64 inclusive: (0.005, 1, 1) fails on X,
                // while (64, 0.01, 2) passes. Other grids skip this check entirely.
                if (scale.X < 0.01 || scale.Y < 0.01 || scale.Z < 0.01 ||
                    scale.X > 64f || scale.Y > 64f || scale.Z > 64f)
                    throw new CommandException(Error.ScaleWouldExceedBuildingConstraints);
            }
            // When uniform is absent or unparseable, it falls back to true.
            if (!args.GetAs("uniform", out bool uniform))
                uniform = true;
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            (bool found, Primitive primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!found) { throw new CommandException(Error.ObjectNotFound); }
            // Matches the primitive's region handle against the connected simulators, so a
            // primitive whose region is not among them ends in RegionNotFound.
            Simulator region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (region == null) { throw new CommandException(Error.RegionNotFound); }
            _corrade.Objects.SetScale(region, primitive.LocalID, scale, false, uniform);
            // The command ends without any output and without waiting for a reply from the region.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the held configuration with the instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

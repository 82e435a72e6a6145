/*
 * Implements the "click" command, which needs the "interact" permission. It reads the target item,
 * search range and optional click details from the script arguments, finds the matching primitive,
 * then sends the click through the simulator whose handle equals the primitive's region handle.
 * The command returns no data. It stays subscribed to configuration changes until it is disposed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class Click : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public Click()
        {
        }

        public Click(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription is removed in Dispose. A property change replaces the stored
            // configuration with the event's sender.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves the configuration null, so it is checked before
            // unsubscribing.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "click";

        public override IEnumerable<string> Permissions
        {
            get { return new[] { "interact" }; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            // A missing range falls back to the camera's far distance. For example, with a far
            // distance of 128 the search covers 128 metres.
            if (!args.GetAs("range", out float useRange))
                useRange = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            // Any missing coordinate or vector becomes the zero vector, and a missing face becomes
            // index 0.
            if (!args.GetAs("texture", out Vector3 textureCoordinate))
                textureCoordinate = Vector3.Zero;
            if (!args.GetAs("surface", out Vector3 surfaceCoordinate))
                surfaceCoordinate = Vector3.Zero;
            if (!args.GetAs("face", out int textureFaceIndex))
                textureFaceIndex = 0;
            if (!args.GetAs("position", out Vector3 position))
                position = Vector3.Zero;
            if (!args.GetAs("normal", out Vector3 normal))
                normal = Vector3.Zero;
            if (!args.GetAs("binormal", out Vector3 binormal))
                binormal = Vector3.Zero;

            var (success, primitive) =
                await Services.FindPrimitive(_corrade, item, useRange, millisecondsTimeout,
                    _cancellationToken);
            if (!success)
                throw new CommandException(Error.PrimitiveNotFound);

            // The click must go to the simulator hosting the primitive. If no connected simulator
            // matches its region, the command fails instead of clicking.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);
            _corrade.Objects.ClickObject(simulator, primitive.LocalID, textureCoordinate,
                surfaceCoordinate,
                textureFaceIndex, position, normal, binormal);

            // Reaching this line means the command succeeded.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Implements a command that reads camera values from a CSV argument, copies five of them onto the
 * agent's movement camera and sends a movement update. The configuration reference stays current
 * through a PropertyChanged subscription made in the constructor and removed in Dispose.
 */
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;


namespace Corrade.Commands.Self
{
    public class SetCameraData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetCameraData()
        {
        }

        public SetCameraData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler is detached in Dispose, so each instance must be disposed to stop
            // receiving configuration events.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        public override string Name => "setcameradata";

        public override IEnumerable<string> Permissions =>
            new[] { "grooming" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing data argument becomes an empty CSV instead of ending the command.
            if (!args.GetAs("data", out CSV csv))
                csv = new CSV();
            var current = _corrade.Self.Movement.Camera;
            // The current camera is handed to the deserializer together with the CSV to produce
            // the new values.
            var camera = ScriptSerializer.ObjectFromCSV(current, csv);
            // Only these five fields are copied back; any other field in the parsed camera is
            // ignored.
            _corrade.Self.Movement.Camera.AtAxis = camera.AtAxis;
            _corrade.Self.Movement.Camera.Far = camera.Far;
            _corrade.Self.Movement.Camera.LeftAxis = camera.LeftAxis;
            _corrade.Self.Movement.Camera.Position = camera.Position;
            _corrade.Self.Movement.Camera.UpAxis = camera.UpAxis;
            _corrade.Self.Movement.SendUpdate(true);
            // The command yields no output lines.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The stored configuration is replaced with the object that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Handles the "away" command, which needs the "grooming" permission and branches on an "action"
 * argument. "start" plays the built-in away animation, sets the movement Away flag and sends an
 * agent update, "stop" undoes each of these steps, and "get" yields the flag as text. The instance
 * listens for configuration property changes and swaps in the sender as its configuration, then
 * unsubscribes when disposed.
 */
using Corrade.Serialization;
using CorradeConfiguration;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Corrade.Commands
{
    namespace Self
    {
        public class Away : Command
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade _corrade;
            private CorradeConfiguration.CorradeConfiguration _configuration;
            private Logging.Log _log;

            public Away()
            {
            }

            public Away(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
                Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
            {
                _corrade = corrade;
                _configuration = configuration;
                _log = log;
                _cancellationToken = cancellationToken;
                // This subscription is removed in Dispose, so the configuration does not keep this
                // command reachable after disposal.
                _configuration.PropertyChanged += Configuration_PropertyChanged;
            }

            protected override void Dispose(bool disposing)
            {
                // Instances built with the parameterless constructor never set the configuration,
                // so there is nothing to unsubscribe.
                if (_configuration is not null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }

                base.Dispose(disposing);
            }

            public override string Name => "away";
            public override IEnumerable<string> Permissions => new[] { "grooming" };

            protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
                int millisecondsTimeout)
            {
                args.GetAs("action", out string action);
                // Any value other than the three cases, including a null one, ends in
                // UnknownAction.
                switch (action)
                {
                    case "start":
                        _corrade.Self.AnimationStart(OpenMetaverse.Animations.AWAY, true);
                        _corrade.Self.Movement.Away = true;
                        // Changing the flag alone is not sent anywhere; this update pushes it to
                        // the simulator now.
                        _corrade.Self.Movement.SendUpdate(true);
                        break;
                    case "stop":
                        _corrade.Self.AnimationStop(OpenMetaverse.Animations.AWAY, true);
                        _corrade.Self.Movement.Away = false;
                        _corrade.Self.Movement.SendUpdate(true);
                        break;
                    case "get":
                        // Only "get" produces output, a single value such as "True"; start and
                        // stop yield nothing.
                        yield return _corrade.Self.Movement.Away.ToString();
                        break;
                    default:
                        throw new CommandException(Error.UnknownAction);
                }
            }

            private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                // The sender is cast straight to the configuration type, so the event must be
                // raised by a configuration object.
                _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
            }
        }
    }
}

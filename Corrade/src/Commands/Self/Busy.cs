/*
 * Lets a script start or stop the busy animation on the agent's own avatar, or ask whether that
 * animation is currently signaled. The base Command framework dispatches to ExecuteCommand, which
 * reads the action argument and either sends an animation request or yields one result string. The
 * class keeps its own configuration reference, replaces it whenever the configuration raises
 * PropertyChanged, and unsubscribes from it on Dispose.
 */
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Self
{
    public class Busy : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field unset, which is why Dispose checks the configuration for null before
        /// unsubscribing.
        /// </summary>
        public Busy()
        {
        }

        public Busy(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler, so the configuration does not keep the command alive
            // after disposal.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "busy";

        public override IEnumerable<string> Permissions =>
            new[] { "grooming" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            args.GetAs("action", out string action);
            // The C# string switch is case-sensitive, so only the exact values start, stop and get
            // are handled and anything else throws UnknownAction.
            switch (action)
            {
                case "start":
                    _corrade.Self.AnimationStart(Animations.BUSY, true);
                    break;

                case "stop":
                    _corrade.Self.AnimationStop(Animations.BUSY, true);
                    break;

                case "get":
                    // Yields "True" or "False", the result of bool.ToString, depending on whether
                    // the busy animation is among the signaled animations.
                    yield return _corrade.Self.SignaledAnimations.ContainsKey(Animations.BUSY).ToString();
                    break;

                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

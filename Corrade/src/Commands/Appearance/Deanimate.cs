/*
 * Stops every animation the agent is currently signaled as playing, except those listed as Linden
 * animations, when the "deanimate" command runs under the "grooming" permission. The constructor
 * subscribes to configuration change notifications so that the held configuration is replaced by
 * whichever instance raises the event. Dispose removes that subscription before handing off to the
 * base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Appearance
{
    public class Deanimate : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Deanimate()
        {
        }

        public Deanimate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Hooked here and unhooked in Dispose; without the matching removal the configuration
            // object would keep this command reachable through its event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "deanimate";

        public override IEnumerable<string> Permissions => new[]
        {
            "grooming"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, Serialization.ScriptInput args, int millisecondsTimeout)
        {
            // Stop all signaled animations.
            foreach (var UUID in _corrade.Self.SignaledAnimations.Keys)
            {
                // Do not try to stop Linden animations.
                if (Constants.Grid.LindenAnimations.ContainsKey(UUID))
                {
                    continue;
                }
                // Each non-Linden key gets its own stop request, and the command returns no output
                // values however many were stopped.
                _corrade.Self.AnimationStop(UUID, true);
            }

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

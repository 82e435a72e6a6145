/*
 * Reports the animations the agent is currently signaled as playing, for the "getanimations"
 * command under the "grooming" permission. The output is a flat sequence of strings. Like the
 * other commands here, it keeps its configuration reference current through change events until
 * Dispose unhooks the handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Appearance
{
    public class GetAnimations : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        
        public GetAnimations()
        {
        }

        public GetAnimations(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name => "getanimations";

        public override IEnumerable<string> Permissions => new[]
        {
            "grooming"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Each animation yields two consecutive values, its UUID and then its sequence number,
            // so two animations give four values such as uuidA, 3, uuidB, 7, and consumers must
            // read them in pairs. With no animations the output is empty.
            foreach ((UUID uuid, int sequence) in _corrade.Self.SignaledAnimations)
            {
                yield return uuid.ToString();
                // Invariant culture keeps the number free of locale-specific formatting.
                yield return sequence.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

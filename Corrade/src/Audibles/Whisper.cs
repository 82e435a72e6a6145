/*
 * Handles whispered chat the same way shouts are handled. Events whose owner, source or sender
 * name is muted are logged at info level and dropped. The rest are re-dispatched through
 * AudibleAssemblies as ChatType.Normal.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class Whisper : Audible
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Whisper(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;

            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override ChatType Type => ChatType.Whisper;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            // The three lookups are checked in order and stop at the first hit. The owner and
            // source lookups return a single entry or null, and the name lookup returns a
            // sequence.
            if (_corrade.MuteCache.Get(e.OwnerID) is not null ||
                _corrade.MuteCache.Get(e.SourceID) is not null ||
                _corrade.MuteCache.Get(e.FromName).Any())
            {
                _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted,
                    e.FromName, e.SourceID));
                return;
            }

            // The whisper type is not passed on; only ChatType.Normal and the unchanged event are.
            await _corrade.AudibleAssemblies.Execute(ChatType.Normal, e);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

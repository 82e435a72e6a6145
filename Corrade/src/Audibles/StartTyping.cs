/*
 * Handles another sender starting to type. It resolves the sender's name and stores it with the
 * source ID in the agent cache. It then drops the event if the owner, the source or the name is
 * muted. Otherwise it raises a "typing" notification with "local" as an extra argument. Nothing is
 * written to a chat log, and notification failures of three kinds are swallowed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class StartTyping : Audible
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public StartTyping(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override ChatType Type => ChatType.StartTyping;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            // Unlike normal chat, the name is resolved without checking the source type, so any
            // unresolvable name ends the event with an error log.
            if (!Grid.Helpers.TryGetFullName(e.FromName, out var fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name,
                    e.FromName));
                return;
            }

            // Caching runs before the mute check, so muted senders are still recorded.
            await _corrade.AgentCache.Add(fullName.FirstName, fullName.LastName, e.SourceID);

            if (_corrade.MuteCache.Get(e.OwnerID) is not null ||
                _corrade.MuteCache.Get(e.SourceID) is not null ||
                _corrade.MuteCache.Get(e.FromName).Any())
            {
                _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted,
                    e.FromName, e.SourceID));
                return;
            }

            // Cancellation, disposal and null-reference failures are ignored, so the handler
            // completes quietly.
            try
            {
                await _corrade.NotificationAssemblies.Execute("typing", [e, "local"]);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

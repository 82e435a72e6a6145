/*
 * Handles normal local chat. For chat from an agent, it first resolves the sender's first and last
 * name and stores them with the source ID in the agent cache. It then drops the event if the
 * owner, the source or the sender name is muted. Otherwise it raises the "local" notification and
 * appends the event to the local chat log. Configuration changes replace the held configuration
 * through a PropertyChanged subscription that Dispose removes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.ChatLogs;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class Normal : Audible
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Normal(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override ChatType Type => ChatType.Normal;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            if (e.SourceType is ChatSourceType.Agent)
            {
                // Only agent messages need a resolvable name, but a failure here drops the whole
                // event, so nothing is notified or logged for it.
                if (!Grid.Helpers.TryGetFullName(e.FromName, out var fullName))
                {
                    _log.Error(new LogMessage(Strings.Failed_resolving_full_name,
                        e.FromName));
                    return;
                }

                // The cache update runs before the mute check, so muted agents still have their
                // name and ID recorded.
                await _corrade.AgentCache.Add(fullName.FirstName, fullName.LastName, e.SourceID);
            }

            if (_corrade.MuteCache.Get(e.OwnerID) is not null ||
                _corrade.MuteCache.Get(e.SourceID) is not null ||
                _corrade.MuteCache.Get(e.FromName).Any())
            {
                _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted,
                    e.FromName, e.SourceID));
                return;
            }

            // Cancellation, disposal and null-reference failures during notification are swallowed
            // so that the chat log append below still runs.
            try
            {
                await _corrade.NotificationAssemblies.Execute("local", [e]);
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

            await _corrade.ChatAssemblies.Append<LocalMessage>([e]);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender becomes the held configuration, and Dispose later unsubscribes from
            // whichever instance is held at that time.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

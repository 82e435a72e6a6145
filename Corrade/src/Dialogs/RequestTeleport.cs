/*
 * Handles an incoming teleport offer from another avatar. If RLV is enabled and an accepttp or
 * tplure rule covers the sender, the offer is accepted at once and nothing else happens. Otherwise
 * the sender's name is split into first and last name, the offer is recorded in TrackedAssemblies
 * and a lure notification is raised. Whenever the configuration raises PropertyChanged, the
 * configuration field is replaced with the newest instance.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Tracking;
using CorradeConfiguration;

namespace Corrade.Dialogs
{
    public class RequestTeleport : Dialog
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public RequestTeleport(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override InstantMessageDialog Type => InstantMessageDialog.RequestTeleport;

        /// <summary>
        /// The sender is cached before anything else, so AgentCache is updated even when the offer
        /// is accepted automatically.
        /// </summary>
        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            await _corrade.AgentCache.Add(e.IM.FromAgentName, e.IM.FromAgentID);

            switch (_configuration.RLV.Enable)
            {
                case true:
                    // An accepttp rule with an empty option matches every sender. With an option,
                    // it matches only when the option parses as a UUID equal to the sender. A
                    // tplure rule always needs a parseable UUID equal to the sender, so a tplure
                    // option that is not a UUID matches nobody.
                    if (_corrade.RLVRules
                        .Any(
                            o =>
                                o.Behaviour == "accepttp" &&
                                (string.IsNullOrEmpty(o.Option) ||
                                 (!string.IsNullOrEmpty(o.Option) && UUID.TryParse(o.Option, out var sender) &&
                                  e.IM.FromAgentID.Equals(sender)))) ||
                        _corrade.RLVRules
                            .Any(
                                o =>
                                    o.Behaviour == "tplure" &&
                                    UUID.TryParse(o.Option, out var sender) &&
                                    e.IM.FromAgentID.Equals(sender)))
                    {
                        // Accepting here skips the full-name check, the tracking and the
                        // notification below.
                        _corrade.Self.TeleportLureRespond(
                            e.IM.FromAgentID,
                                e.IM.IMSessionID,
                            true);
                        return;
                    }

                    break;
            }
            // Reached when RLV is off or no rule matched. A name that cannot be split into first
            // and last name is logged and the offer is dropped without being tracked.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out (string firstname, string lastname) full) )
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, e.IM.FromAgentName), null);
                return;
            }

            // The tracked entry keeps the IM session ID together with the sender. This is the same
            // pair that TeleportLureRespond takes above.
            _corrade.TrackedAssemblies.Add(new TeleportLure
            {
                AgentID = e.IM.FromAgentID, SessionID = e.IM.IMSessionID, Message = e.IM.Message, FirstName = full.firstname, LastName = full.lastname
            });

            // Cancellation, disposal and null-reference failures from the notification pipeline
            // are swallowed here so they do not escape this handler.
            try
            {
                await _corrade.NotificationAssemblies.Execute("lure", e);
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
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

/*
 * Reports the client's group operations to the notification assemblies under the "groupoperation"
 * type. It handles four groups-manager events: group-creation replies and dropped groups are
 * always forwarded, while join and leave replies are forwarded only when they concern this
 * client's own agent, with "join" or "leave" added as an extra argument. All four handlers go
 * through SendNotification, which holds the single try/catch. Every subscription made in the
 * constructor is removed in Dispose.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class GroupOperationChanged : Event
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupOperationChanged(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;

            // Listen for configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Install the event handlers.
            _corrade.Groups.GroupCreatedReply += Groups_GroupCreatedReply;
            // Each of these subscriptions has a matching removal in Dispose; adding a handler here
            // without removing it there would leave it attached after disposal.
            _corrade.Groups.GroupDropped += Groups_GroupDropped;
            _corrade.Groups.GroupJoinedReply += Groups_GroupJoinedReply;
            _corrade.Groups.GroupLeaveReply += Groups_GroupLeaveReply;
        }

        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Remove the event handlers.
            _corrade.Groups.GroupCreatedReply -= Groups_GroupCreatedReply;
            _corrade.Groups.GroupDropped -= Groups_GroupDropped;
            _corrade.Groups.GroupJoinedReply -= Groups_GroupJoinedReply;
            _corrade.Groups.GroupLeaveReply -= Groups_GroupLeaveReply;
            // The base disposal runs only after all four group handlers are detached.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Leave replies about other agents return early. For example, a reply whose AgentID
        /// differs from Self.AgentID sends nothing.
        /// </summary>
        private async void Groups_GroupLeaveReply(object sender, GroupOperationEventArgs e)
        {
            if (e.AgentID != _corrade.Self.AgentID)
                return;
            // The extra "leave" argument is what tells a leave apart from a join, since both share
            // the same event-args type.
            await SendNotification(e, "leave");
        }

        private async void Groups_GroupJoinedReply(object sender, GroupOperationEventArgs e)
        {
            // Same agent filter as for leave replies: only this client's own joins are reported.
            if (e.AgentID != _corrade.Self.AgentID)
                return;
            await SendNotification(e, "join");
        }

        /// <summary>
        /// There is no agent filter and no extra argument here, so SendNotification receives an
        /// empty argsParam array.
        /// </summary>
        private async void Groups_GroupDropped(object sender, GroupDroppedEventArgs e)
        {
            await SendNotification(e);
        }

        /// <summary>
        /// Creation replies are forwarded as-is, with an empty argsParam array just like dropped
        /// groups.
        /// </summary>
        private async void Groups_GroupCreatedReply(object sender, GroupCreatedReplyEventArgs e)
        {
            await SendNotification(e);
        }

        /// <summary>
        /// Fires on configuration change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }


        /// <summary>
        /// Generic over the event-args type so that all four handlers share one sending path, with
        /// argsParam forwarded exactly as given. Cancellation, disposal and null-reference
        /// exceptions are swallowed here, so the awaiting async void handlers only see other
        /// exception types.
        /// </summary>
        private async Task SendNotification<T>(T args, params object[] argsParam)
        {
            try
            {
                await _corrade.NotificationAssemblies.Execute("groupoperation", args, argsParam);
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
    }
}

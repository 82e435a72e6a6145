/*
 * Fetches a group's account summary for a requested day span and interval and streams it as CSV
 * values. ExecuteCommand resolves the target group and reads the required "days" and "interval"
 * arguments. It then attaches a local handler to the Groups account-summary reply event and sends
 * the request. A TaskCompletionSource is completed with true by a matching reply or with false
 * once the timeout elapses. The handler is detached on both paths before the summary is
 * serialized. The constructor subscribes to configuration changes so the stored configuration
 * follows the sender, and Dispose removes that subscription.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

#endregion

namespace Corrade.Commands.Groups
{
    public class GetGroupAccountSummaryData : Command, IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetGroupAccountSummaryData()
        {
        }

        public GetGroupAccountSummaryData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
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

        public override string Name => nameof(GetGroupAccountSummaryData).ToLowerInvariant();

        public override IEnumerable<string> Permissions =>
        [
            "group"
        ];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            // When no "data" argument is given, an empty CSV is passed to ObjectToCSV instead.
            if (!args.GetAs("data", out Serialization.CSV data))
                data = new Serialization.CSV();

            string item = null;
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            // Both values must parse as integers; besides forming the request, they are used to
            // pick out the matching reply.
            if (!args.GetAs("days", out int days))
                throw new CommandException(Error.InvalidDays);

            if (!args.GetAs("interval", out int interval))
                throw new CommandException(Error.InvalidInterval);

            // Create task completion source for the operation.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            var summary = new GroupAccountSummary();
            // Whichever finishes first, reply or delay, sets the result; TrySetResult makes the
            // later one a no-op. ContinueWith runs even if the delay is canceled, so cancellation
            // also ends the wait with false.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);

            void GroupAccountSummaryHandler(object s, GroupAccountSummaryReplyEventArgs e)
            {
                // Replies for another group or another days/interval pair are ignored, so a
                // parallel request for the same group with different values cannot complete this
                // wait.
                if (!e.GroupID.Equals(groupUUID) || !e.Summary.CurrentInterval.Equals(interval) ||
                    !e.Summary.IntervalDays.Equals(days)) return;

                summary = e.Summary;
                taskCompletionSource.TrySetResult(true);
            }

            // Subscribing before sending the request keeps a fast reply from arriving while no
            // handler is attached.
            _corrade.Groups.GroupAccountSummaryReply += GroupAccountSummaryHandler;
            _corrade.Groups.RequestGroupAccountSummary(groupUUID, days, interval);

            item = null;

            if (!await taskCompletionSource.Task)
            {
                // The handler is detached before throwing so it does not stay on the shared Groups
                // event after a timeout.
                _corrade.Groups.GroupAccountSummaryReply -= GroupAccountSummaryHandler;
                throw new CommandException(Error.TimeoutGettingGroupAccountSummary);
            }

            _corrade.Groups.GroupAccountSummaryReply -= GroupAccountSummaryHandler;

            foreach (var o in Serialization.ScriptSerializer.ObjectToCSV(summary, data))
            {
                item = o;
                yield return item;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Removes the agent from a group: it resolves the target group, refuses if the current group list
 * can't be read or the agent isn't a member, then sends a leave request. A completion source is
 * set either by the GroupLeaveReply for that group or by a timer, and the request fails as a
 * timeout unless the reply reports success. On success the group is dropped from the current
 * groups cache. No output lines are produced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class Leave : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// With this constructor _configuration remains null, so Dispose guards the unsubscription.
        /// </summary>
        public Leave()
        {
        }

        public Leave(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration,
            log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription when a configuration was given.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "leave";

        public override IEnumerable<string> Permissions => new[] { "group" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            UUID groupUUID = await args.ResolveTargetGroup(_corrade, group, millisecondsTimeout, _cancellationToken);

            (bool success, var currentGroups) = await _corrade.GetCurrentGroups(millisecondsTimeout, _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Checked before anything is sent, so no leave request goes out for a group the agent
            // isn't in.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // Create signalling completion.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Apply timeout to completion source.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // Setup callback.
            _corrade.Groups.GroupLeaveReply += GroupLeaveHandler;
            // Send group leave request.
            _corrade.Groups.LeaveGroup(groupUUID);
            // Wait for signalling completion.
            bool success0 = await taskCompletionSource.Task;
            // Check if the operation was successful.
            if (!success0)
            {
                // Detached on failure as well as success so no stale closure stays on the event.
                _corrade.Groups.GroupLeaveReply -= GroupLeaveHandler;
                // A failed reply, a cancelled token or an expired delay all end here with the same
                // error.
                throw new CommandException(Error.TimeoutLeavingGroup);
            }

            _corrade.Groups.GroupLeaveReply -= GroupLeaveHandler;
            // Only the current groups cache is updated; the general group cache keeps the group's
            // entry.
            _corrade.CurrentGroupsCache.Remove(groupUUID);
            yield break;

            // This handles the result of the leaving a group.
            void GroupLeaveHandler(object? s, GroupOperationEventArgs e)
            {
                // Replies for other groups are ignored so they can't complete this wait.
                if (!e.GroupID.Equals(groupUUID))
                {
                    return;
                }

                // The first of the reply or the timer wins; any later result is dropped.
                taskCompletionSource.TrySetResult(e.Success);
            }
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}

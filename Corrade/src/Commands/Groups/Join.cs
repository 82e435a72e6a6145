/*
 * Joins the agent to a group: it resolves the target group, refuses if the agent is already a
 * member, if the Second Life group limit is reached, if the group profile can't be fetched or if
 * enrollment is closed. It then sends a join request and waits on a completion source that either
 * the matching GroupJoinedReply or a timeout completes. Only after a confirmed join is the fetched
 * group profile added to both caches. The command yields no output lines.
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
    public class Join : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field unset, so _configuration stays null here, which is why Dispose checks
        /// it before unsubscribing.
        /// </summary>
        public Join()
        {
        }

        public Join(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration,
            log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration object raises a change;
            // Dispose detaches this handler.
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

        public override string Name => "join";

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

            if (currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.AlreadyInGroup);
            }

            // A MaxAgentGroups of -1 skips the limit; with a limit of 42 and 42 current groups the
            // join is refused.
            if (_corrade.IsSecondLife() && _corrade.Network.MaxAgentGroups != -1 && currentGroups.Count >= _corrade.Network.MaxAgentGroups)
            {
                throw new CommandException(Error.MaximumNumberOfGroupsReached);
            }

            (var itemSuccess, var item) = await _corrade.RequestGroup(groupUUID, millisecondsTimeout, _cancellationToken);
            if (!itemSuccess)
            {
                throw new CommandException(Error.GroupNotFound);
            }

            // The fetched profile decides this, so a group that needs an invitation fails here
            // without a join request being sent.
            if (!item.OpenEnrollment)
            {
                throw new CommandException(Error.GroupNotOpen);
            }

            // Create signalling completion.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Apply timeout to completion source.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // Setup callback.
            _corrade.Groups.GroupJoinedReply += GroupJoinedHandler;
            // Send group join request.
            _corrade.Groups.RequestJoinGroup(groupUUID);
            // Wait for signalling completion.
            bool success0 = await taskCompletionSource.Task;
            // Check if the operation was successful
            if (!success0)
            {
                // Each run attaches a new closure to the grid event, so it is detached on both
                // exit paths to keep handlers from piling up.
                _corrade.Groups.GroupJoinedReply -= GroupJoinedHandler;
                // Also reached when the reply reports failure or the cancellation token fires,
                // because the delay's continuation runs on a cancelled delay too.
                throw new CommandException(Error.TimeoutJoiningGroup);
            }

            _corrade.Groups.GroupJoinedReply -= GroupJoinedHandler;
            // The same profile fetched for the enrollment check is cached, so no further group
            // request is needed.
            _corrade.CurrentGroupsCache.Add(item);
            await _corrade.GroupCache.Add(item);
            yield break;

            // This handles the result of the joining a group.
            void GroupJoinedHandler(object? s, GroupOperationEventArgs e)
            {
                // GroupJoinedReply fires for any group, so replies for other groups must not
                // settle this wait.
                if (!e.GroupID.Equals(groupUUID))
                {
                    return;
                }

                // Whichever comes first, this reply or the timer, sets the result; the later
                // TrySetResult is ignored.
                taskCompletionSource.TrySetResult(e.Success);
            }
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}

/*
 * Implements the "tag" group command, which reads, lists or sets the avatar's title in a group.
 * ExecuteCommand resolves the target group and checks that the avatar belongs to it. It then
 * dispatches on the "action" argument to SetTitle, GetTitle or ListTitles. GetTitle and ListTitles
 * share one pattern: subscribe to GroupTitlesReply, send a request, await a TaskCompletionSource
 * that either the matching reply or a timeout completes, then unsubscribe. SetTitle looks up a
 * role whose title matches exactly and activates it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups
{
    public class Tag : Command
    {
        /// <summary>
        /// Used both to cancel the timeout delays and to cancel the enumeration in the list branch.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public Tag()
        {
        }

        public Tag(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription lasts until Dispose removes it, so the handler can keep replacing
            // the stored configuration.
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

        public override string Name => "tag";

        public override IEnumerable<string> Permissions =>
            [@"group"];

        /// <summary>
        /// Results come back as a stream of strings. "get" yields one string, "list" yields pairs
        /// of strings, and "set" yields nothing.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            var targetGroupUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            // get list of groups current avatar is in
            var (success, currentGroups) =
                await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            // Membership is checked before any title request, so a group the avatar is not in
            // fails early with NotInGroup.
            if (!success)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // check if agent in group
            if (!currentGroups.ContainsKey(targetGroupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // The success flag of GetAs is ignored. Any value other than "set", "get" or "list"
            // falls through to the default branch and raises UnknownAction.
            args.GetAs("action", out string action);

            switch (action)
            {
                case "set":
                    await SetTitle(targetGroupUUID, args, millisecondsTimeout);
                    break;
                case "get":
                    var title = await GetTitle(targetGroupUUID, millisecondsTimeout);
                    yield return title;
                    break;
                case "list":
                    // Each string from ListTitles is passed through as it is produced, under the
                    // command's cancellation token.
                    await foreach (var kvp in ListTitles(targetGroupUUID, millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                    {
                        yield return kvp;
                    }

                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        ///     Used to update the configuration object.
        /// </summary>
        /// <param name="sender">The object sending the event</param>
        /// <param name="e">The event arguments</param>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender is cast back to the configuration type, so the event must be raised by a
            // CorradeConfiguration instance.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async IAsyncEnumerable<string> ListTitles(UUID groupUUID, int millisecondsTimeout)
        {
            // The handler ignores any reply whose RequestID differs from this request, so replies
            // to other title requests do not complete this wait.
            var requestUUID = UUID.Zero;
            Dictionary<UUID, GroupTitle> titles = null;
            var taskCompletionSource = new TaskCompletionSource<bool>();

            void taskDelegate(object sender, GroupTitlesReplyEventArgs args)
            {
                if (!args.RequestID.Equals(requestUUID)) return;
                titles = args.Titles;
                taskCompletionSource.TrySetResult(true);
            }

            // Whichever comes first wins, because of TrySetResult: the reply sets true, the delay
            // sets false. If the token is cancelled, the continuation still runs and sets false,
            // so cancellation is reported as a timeout.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
                taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            _corrade.Groups.GroupTitlesReply += taskDelegate;
            requestUUID = _corrade.Groups.RequestGroupTitles(groupUUID);
            // On false the handler is removed before throwing, so no subscription is left behind
            // on the shared Groups object.
            if (!await taskCompletionSource.Task)
            {
                _corrade.Groups.GroupTitlesReply -= taskDelegate;
                throw new CommandException(Error.TimeoutGettingGroupTitles);
            }

            _corrade.Groups.GroupTitlesReply -= taskDelegate;

            // Each title is flattened into its title text followed by its role key. For example,
            // two titles yield four strings: title1, key1, title2, key2.
            var output = titles
                .Select(kvp => new[] { kvp.Value.Title, kvp.Key.ToString() })
                .SelectMany(pair => pair);
            
            foreach (var title in output)
            {
                yield return title;
            }
        }

        private async Task<string> GetTitle(UUID groupUUID, int millisecondsTimeout)
        {
            var requestUUID = UUID.Zero;
            var title = string.Empty;
            var taskCompletionSource = new TaskCompletionSource<bool>();

            void taskDelegate(object sender, GroupTitlesReplyEventArgs args)
            {
                if (!args.RequestID.Equals(requestUUID)) return;
                // Only the title marked Selected is taken. If none is selected, the result stays
                // an empty string rather than an error.
                var titleKVP = args.Titles.FirstOrDefault(o => o.Value.Selected);
                if (!titleKVP.Equals(default(KeyValuePair<UUID, GroupTitle>)))
                {
                    title = titleKVP.Value.Title;
                }

                taskCompletionSource.TrySetResult(true);
            }

            _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
                    taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            _corrade.Groups.GroupTitlesReply += taskDelegate;
            requestUUID = _corrade.Groups.RequestGroupTitles(groupUUID);
            if (!await taskCompletionSource.Task)
            {
                _corrade.Groups.GroupTitlesReply -= taskDelegate;
                throw new CommandException(Error.TimeoutGettingGroupTitles);
            }

            _corrade.Groups.GroupTitlesReply -= taskDelegate;

            return title;
        }

        /// <summary>
        /// The title is matched against the group's roles, and the matching role's key is what gets
        /// activated.
        /// </summary>
        private async Task SetTitle(UUID groupUUID, ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("title", out string title))
            {
                throw new CommandException(Error.NoTitleProvided);
            }

            (var success, var GroupRoles) =
                await Grid.Services.GetGroupRoles(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.TimeoutGettingGroupRoles);
            }

            // The comparison is ordinal and case-sensitive, so "Member" does not match "member".
            // If several roles share the title, the first one found is used.
            var roleKVP = GroupRoles.FirstOrDefault(o => string.Equals(o.Value.Title, title, StringComparison.Ordinal));
            if (roleKVP.Equals(default(KeyValuePair<UUID, GroupRole>)))
            {
                throw new CommandException(Error.CouldNotFindTitle);
            }

            // The "activate" argument is optional. When it is true, the group is made active
            // before the title is set.
            if (args.GetAs("activate", out bool activate) && activate)
            {
                _corrade.Groups.ActivateGroup(groupUUID);
            }

            _corrade.Groups.ActivateTitle(groupUUID, roleKVP.Key);
        }
    }
}

/*
 * Reads, changes or clears the agent's display name, chosen by the "action" argument. "get" looks
 * up the display name for the agent's own ID and yields it. "set" and "remove" first look up the
 * current display name and send it as the old name together with the new one. They then wait until
 * a SetDisplayNameReply arrives or the timeout elapses, and only a reply with status 200 counts as
 * success. The constructor subscribes to configuration changes so _configuration follows the
 * latest sender, and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class DisplayName : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public DisplayName()
        {
        }

        public DisplayName(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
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
            if(_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name
        {
            get { return "displayname"; }
        }

        public override IEnumerable<string> Permissions
        {
            get { return new[] {"grooming"}; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The result of GetAs is ignored. Any value other than "get", "set" or "remove" ends
            // in UnknownAction.
            args.GetAs("action", out string action);
            switch (action)
            {
                case "get":
                    // Only "get" yields a value. "set" and "remove" either complete without output
                    // or throw.
                    yield return await GetDisplayName();
                    break;
                case "set":
                    await SetDisplayName(args, millisecondsTimeout, _cancellationToken);
                    break;
                case "remove":
                    await RemoveDisplayName(args, millisecondsTimeout, _cancellationToken);
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task RemoveDisplayName(
            ScriptInput args,
            int millisecondsTimeout,
            CancellationToken cancellationToken)
        {
            var name = await GetDisplayName();

            // Whichever comes first settles the completion source. The reply handler sets true
            // only for status 200. The delay sets false once the timeout passes, and also when the
            // token is cancelled, because ContinueWith without options runs after a cancelled task
            // too. TrySetResult makes the later of the two a no-op.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            EventHandler<SetDisplayNameReplyEventArgs> setDisplayNameReplyHandler = (s, e) =>
            {
                taskCompletionSource.TrySetResult(e.Status.Equals(200));
            };
            // The handler is attached before the request goes out, so a quick reply is not missed.
            // It is detached on both the failure and the success path.
            _corrade.Self.SetDisplayNameReply += setDisplayNameReplyHandler;
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(t => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            // Removing sends the current display name as the old value and an empty string as the
            // new one.
            await _corrade.Self.SetDisplayName(name, string.Empty, cancellationToken);
            var success = await taskCompletionSource.Task;

            if (!success)
            {
                _corrade.Self.SetDisplayNameReply -= setDisplayNameReplyHandler;
                throw new CommandException(Error.CouldNotSetDisplayName);
            }

            _corrade.Self.SetDisplayNameReply -= setDisplayNameReplyHandler;
        }

        private async Task SetDisplayName(
            ScriptInput args,
            int millisecondsTimeout,
            CancellationToken cancellationToken)
        {
            if (
                !args.GetAs("name", out string name))
                throw new CommandException(Error.NoNameProvided);
            // On Second Life the new name must be 1 to 31 characters long, so "Bob" passes and a
            // 32-character name is rejected. Other grids skip this check.
            if (Grid.Helpers.IsSecondLife(_corrade) &&
                (name.Length > 31
                    || name.Length < 1))
                throw new CommandException(Error.TooManyOrTooFewCharactersForDisplayName);

            // The request needs the current display name as its old value. The wait that follows
            // works as in RemoveDisplayName.
            var username = await GetDisplayName();
            var taskCompletionSource = new TaskCompletionSource<bool>();
            EventHandler<SetDisplayNameReplyEventArgs> setDisplayNameReplyHandler = (s, e) =>
            {
                taskCompletionSource.TrySetResult(e.Status.Equals(200));
            };
            _corrade.Self.SetDisplayNameReply += setDisplayNameReplyHandler;
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(t => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            await _corrade.Self.SetDisplayName(username, name, cancellationToken);
            var success = await taskCompletionSource.Task;

            if (!success)
            {
                _corrade.Self.SetDisplayNameReply -= setDisplayNameReplyHandler;
                throw new CommandException(Error.CouldNotSetDisplayName);
            }

            _corrade.Self.SetDisplayNameReply -= setDisplayNameReplyHandler;
        }

        private async Task<string> GetDisplayName()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            var displayName = string.Empty;
            // The callback copies the first returned display name, if there is one, and passes the
            // call's success flag to the completion source.
            await _corrade.Avatars.GetDisplayNames(new List<UUID> {_corrade.Self.AgentID},
                (succeded, names, IDs) =>
                {
                    if (names.Length > 0)
                        displayName = names.First().DisplayName;
                    taskCompletionSource.TrySetResult(succeded);
                },
                _cancellationToken);
            var success = await taskCompletionSource.Task;
            // When the lookup succeeds but returns no names, displayName is still the empty string
            // it started as, and the caller receives that.
            if (!success)
                throw new CommandException(Error.FailedToGetDisplayName);
            return displayName;
        }
    }
}

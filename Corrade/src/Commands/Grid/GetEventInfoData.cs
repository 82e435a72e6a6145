/*
 * Handles a command that takes an event id, asks the directory service for that event's details,
 * waits for a matching reply or a timeout, and turns the returned event record into CSV output
 * limited to the requested fields. A local reply handler and a timer continuation share one
 * completion source, and whichever sets it first decides the outcome. The handler is attached
 * before the request is sent and detached once the wait ends. The stored configuration reference
 * is replaced whenever the configuration raises a property change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.GridCommands
{
    public class GetEventInfoData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetEventInfoData()
        {
        }

        public GetEventInfoData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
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
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "geteventinfodata";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // The id must parse as an unsigned integer; otherwise the command fails before
            // anything is sent to the grid.
            if (!args.GetAs("id", out uint id))
            {
                throw new CommandException(Error.NoEventIdentifierProvided);
            }

            var taskCompletionSource =
                new TaskCompletionSource<(bool success, DirectoryManager.EventInfo info)>();

            void OnEventInfoReply(object sender, EventInfoReplyEventArgs e)
            {
                var info = e.MatchedEvent;
                // An empty (default) event record completes the wait as a failure, and this check
                // runs before the id comparison.
                if (info.Equals(default(DirectoryManager.EventInfo)))
                {
                    taskCompletionSource.TrySetResult((false, e.MatchedEvent));
                    return;
                }
                // Replies for other event ids, such as those from concurrent requests, are ignored
                // so they cannot complete this wait.
                if (info.ID != id)
                {
                    return;
                }

                taskCompletionSource.TrySetResult((true, e.MatchedEvent));
            }

            // Subscribing before the request is sent means a fast reply cannot arrive unobserved.
            _corrade.Directory.EventInfoReply += OnEventInfoReply;

            // The continuation runs whether the delay finishes or is cancelled, so cancellation
            // also ends the wait as a failure; if a reply came first, TrySetResult here has no
            // effect.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult((false, default)), CancellationToken.None);

            _corrade.Directory.EventInfoRequest(id);

            var (success, data) = await taskCompletionSource.Task;

            // Detaching here stops the handler from running again after this command has finished.
            _corrade.Directory.EventInfoReply -= OnEventInfoReply;

            if (!success)
            {
                throw new CommandException(Error.TimeoutRequestingEventInfo);
            }

            // The data argument is optional; without it an empty field list is passed to the
            // serializer.
            if (!args.GetAs("data", out CSV fields))
            {
                fields = new CSV();
            }

            foreach (var o in ScriptSerializer.ObjectToCSV(data, fields))
                yield return o;
        }

        /// <summary>
        /// Any configuration property change swaps in the sender as the current configuration.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Implements the getavatarclassifieddata command, which fetches one classified ad of an avatar and
 * returns it as CSV strings. It first requires an item UUID and resolves the owning agent. It then
 * lists that agent's classifieds to confirm the ad exists. Only after that does it request the
 * ad's details and wait for the matching ClassifiedInfoReply event or a timeout, whichever comes
 * first. The reply handler is attached only while the request is pending and is removed on both
 * the timeout path and the success path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarClassifiedData : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarClassifiedData()
        {
        }

        public GetAvatarClassifiedData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged +=
                Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }
        public override string Name => "getavatarclassifieddata";
        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // The classified UUID has no default, so a missing or unparsable "item" stops the
            // command before any network request is made.
            if (!args.GetAs("item", out UUID classifiedUUID))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

            (bool result, ConcurrentDictionary<UUID, string> classifieds) = await _corrade.GetAvatarClassifieds(agentUUID, millisecondsTimeout, _cancellationToken);
            // A false result means the classifieds listing did not arrive within
            // millisecondsTimeout.
            if (!result)
            {
                throw new CommandException(Error.TimeoutGettingClassifieds);
            }

            // Checking the listing first means an unknown UUID fails with ClassifiedNotFound
            // instead of waiting out a full timeout on a reply that would never come.
            if (!classifieds.ContainsKey(classifiedUUID))
            {
                throw new CommandException(Error.ClassifiedNotFound);
            }

            var taskCompletionSource = new TaskCompletionSource<bool>();
            ClassifiedAd profileClassified = default;
            void ClassifiedClassifiedInfoReplyEventHandler(object? s, ClassifiedInfoReplyEventArgs e)
            {
                // ClassifiedInfoReply is raised for every classified reply the client receives, so
                // replies for other ads are ignored.
                if (!e.ClassifiedID.Equals(classifiedUUID))
                {
                    return;
                }

                profileClassified = e.Classified;
                // TrySetResult lets the reply and the timer race, and whichever finishes second is
                // silently ignored.
                taskCompletionSource.TrySetResult(true);
            }
            // ContinueWith runs after cancellation as well as after a normal expiry, so a
            // cancelled token also completes the wait with false and surfaces as
            // TimeoutGettingProfileClassified.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(t => taskCompletionSource.TrySetResult(false), CancellationToken.None);

            // The handler is attached before the request is sent so that a fast reply cannot be
            // missed.
            _corrade.Avatars.ClassifiedInfoReply += ClassifiedClassifiedInfoReplyEventHandler;
            _corrade.Avatars.RequestClassifiedInfo(agentUUID, classifiedUUID);

            var getClassifiedResult = await taskCompletionSource.Task;
            if (!getClassifiedResult)
            {
                // The handler is detached before throwing so that it does not stay attached after
                // the command fails.
                _corrade.Avatars.ClassifiedInfoReply -= ClassifiedClassifiedInfoReplyEventHandler;
                throw new CommandException(Error.TimeoutGettingProfileClassified);
            }

            _corrade.Avatars.ClassifiedInfoReply -= ClassifiedClassifiedInfoReplyEventHandler;
            
            foreach (var o in ScriptSerializer.ObjectToCSV(profileClassified, data))
            {
                yield return o;
            }
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender!;
        }
    }
}

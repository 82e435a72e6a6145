/*
 * Returns the details of one profile pick that belongs to an agent, as CSV values. The agent is
 * resolved from the arguments, and its pick list is fetched so that the requested pick ID can be
 * checked. Pick info is then requested, and the code waits for the matching reply event or for the
 * timeout. The fields named in the optional "data" list are serialized from that reply. The
 * configuration reference is replaced whenever it raises PropertyChanged, and the handler is
 * removed again in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarPickData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarPickData()
        {
        }

        public GetAvatarPickData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getavatarpickdata";
        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            CSV data;
            // If no "data" field list is supplied, an empty CSV is passed on to the serializer.
            if (!args.GetAs("data", out data))
                data = new CSV();

            UUID pickUUID;
            if (!args.GetAs("item", out pickUUID))
                throw new CommandException(Error.NoItemSpecified);

            var targetAgentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            
            var (result, picks) =
                await Grid.Services.GetAvatarPicks(_corrade, targetAgentUUID, millisecondsTimeout, _cancellationToken);
            if (!result)
                throw new CommandException(Error.TimeoutGettingPicks);

            // Checking the pick list first makes an unknown pick fail at once with PickNotFound,
            // instead of waiting the full timeout for a reply that never comes.
            if (!picks.ContainsKey(pickUUID))
                throw new CommandException(Error.PickNotFound);
            
            var taskCompletionSource = new TaskCompletionSource<bool>();
            ProfilePick profilePick = default(ProfilePick);
            void PickInfoReplyEventHandler(object s, PickInfoReplyEventArgs e)
            {
                // PickInfoReply is raised for every pick reply, so replies for other pick IDs are
                // ignored.
                if(!e.PickID.Equals(pickUUID))
                    return;

                profilePick = e.Pick;
                taskCompletionSource.TrySetResult(true);
            }
            // The reply and the delay race to complete the source, and TrySetResult lets only the
            // first one count. Cancelling the token ends the delay too, and because the
            // continuation is not cancellable it then sets false, so a cancellation is reported as
            // a timeout.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // The handler is attached before the request is sent, so a fast reply cannot be
            // missed.
            _corrade.Avatars.PickInfoReply += PickInfoReplyEventHandler;
            _corrade.Avatars.RequestPickInfo(targetAgentUUID, pickUUID);

            if(!await taskCompletionSource.Task)
            {
                // The handler is detached on both the timeout path and the success path, so it
                // does not stay attached to the shared event.
                _corrade.Avatars.PickInfoReply -= PickInfoReplyEventHandler;
                throw new CommandException(Error.TimeoutGettingProfilePick);
            }
            
            _corrade.Avatars.PickInfoReply -= PickInfoReplyEventHandler;

            foreach (var o in ScriptSerializer.ObjectToCSV(profilePick, (IEnumerable<string>) data))
            {
                yield return o;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        protected override void Dispose(bool disposing)
        {
            if(_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }
    }
}

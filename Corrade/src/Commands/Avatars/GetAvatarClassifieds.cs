/*
 * Implements the getavatarclassifieds command by resolving an agent UUID from the script input,
 * asking the grid services for that avatar's classifieds and streaming the results as a flat
 * sequence of strings. Each classified contributes two items in order, its UUID then its name. A
 * failed lookup raises a command exception before anything is yielded. The instance listens for
 * configuration changes, keeps the latest configuration object and detaches on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarClassifieds : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        /// <summary>
        /// Leaves every field unset, so _configuration stays null and Dispose skips the
        /// unsubscribe.
        /// </summary>
        public GetAvatarClassifieds() {}

        public GetAvatarClassifieds(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(
                corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getavatarclassifieds";
        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            var (result, avatarClassifieds) =
                await Grid.Services.GetAvatarClassifieds(_corrade, agentUUID, millisecondsTimeout, _cancellationToken);
            if (!result)
                throw new CommandException(Error.TimeoutGettingPicks);
            // For two classifieds (a, A) and (b, B), the caller receives a, A, b, B, so consumers
            // must read the items in pairs.
            foreach (var (uuid, name) in avatarClassifieds)
            {
                yield return (string) uuid;
                yield return name;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swaps in the sender so later reads see the changed configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }
    }
}

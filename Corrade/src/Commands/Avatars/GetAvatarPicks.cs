/*
 * Lists the profile picks of an agent resolved from the command arguments. The picks come from a
 * grid service call, and a failed call is reported as a timeout. The result is a flat sequence of
 * values, with each pick's UUID followed by its name. The configuration reference is replaced
 * whenever it raises PropertyChanged, and that subscription is removed in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarPicks : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarPicks()
        {
        }

        public GetAvatarPicks(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getavatarpicks";
        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            var targetAgentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            
            var (result, picks) =
                await Grid.Services.GetAvatarPicks(_corrade, targetAgentUUID, millisecondsTimeout, _cancellationToken);
            if (!result)
                throw new CommandException(Error.TimeoutGettingPicks);

            // Each pick yields two consecutive values, so two picks produce four strings (UUID,
            // name, UUID, name), and an agent with no picks produces none.
            foreach (var (pickUUID, pickName) in picks)
            {
                yield return (string) pickUUID;
                yield return pickName;
            }
        }

        /// <summary>
        /// The sender is assumed to be the configuration object, and it replaces the stored
        /// reference.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        protected override void Dispose(bool disposing)
        {
            // The PropertyChanged subscription is removed so the configuration no longer holds a
            // reference to this command once it is disposed.
            if(_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }
    }
}

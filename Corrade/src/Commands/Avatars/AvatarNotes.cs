/*
 * Reads or writes the profile notes kept about one avatar. The target avatar is resolved from the
 * script arguments, and then the "action" argument chooses between storing the "data" text and
 * fetching the stored notes, which become the single result. The constructor subscribes to
 * configuration changes, and Dispose removes that handler before disposing the base command.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Avatars
{
    public class AvatarNotes : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public AvatarNotes()
        {
        }

        public AvatarNotes(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each change notification swaps in the sending configuration object, so the field
            // follows whichever instance raised the event.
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

        public override string Name => "avatarnotes";
        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // The agent is resolved before the action is checked, so a missing or unknown action
            // still runs this lookup first.
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            args.GetAs("action", out string action);
            // A missing action argument leaves action null, which matches no case and falls
            // through to UnknownAction.
            switch (action)
            {
                case "set":
                    if (!args.GetAs("data", out string data))
                    {
                        throw new CommandException(Error.NoDataProvided);
                    }

                    // The set branch yields nothing, so a successful set gives the caller an empty
                    // sequence.
                    _corrade.Self.UpdateProfileNotes(agentUUID, data);
                    break;
                case "get":
                    var (success, avatarNotes) = await Grid.Services.GetAvatarNotes(_corrade,
                        agentUUID, millisecondsTimeout, _cancellationToken);
                    if (!success) throw new CommandException(Error.UnableToRetrieveData);

                    yield return avatarNotes;
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast throws InvalidCastException if anything other than a configuration object
            // raises the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}

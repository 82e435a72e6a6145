/*
 * Starts a group proposal from script input. The command checks the duration, majority, quorum and
 * text arguments first, then resolves the target group, and then confirms that Corrade is a member
 * and holds the StartProposal power. Only then does it send the proposal. Any failed check throws
 * a CommandException carrying its own error and sends nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class StartProposal : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public StartProposal()
        {
        }

        public StartProposal(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointed at whichever configuration object raises a change;
            // Dispose removes this handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                // Unhooking stops the configuration's event from keeping this command alive and
                // calling it after disposal.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The lowercased type name, so the command is invoked as "startproposal".
        /// </summary>
        public override string Name => GetType().Name.ToLowerInvariant();

        public override IEnumerable<string>? Permissions { get; } = ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group? group,
            Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // Arguments are checked in order, so when several are bad only the first failure is
            // reported.
            if (!args.GetAs(nameof(Enumerations.Data.duration), out int duration))
            {
                throw new CommandException(Error.InvalidProposalDuration);
            }

            if (!args.GetAs(nameof(Enumerations.Data.majority), out int majority))
            {
                throw new CommandException(Error.InvalidProposalMajority);
            }

            if (!args.GetAs(nameof(Enumerations.Data.quorum), out int quorum))
            {
                throw new CommandException(Error.InvalidProposalQuorum);
            }

            if (!args.GetAs(nameof(Enumerations.Data.text), out string text))
            {
                throw new CommandException(Error.InvalidProposalText);
            }

            // On Second Life the text is capped: 254 characters pass and 255 throw TextTooLong;
            // other grids skip the limit.
            if (Grid.Helpers.IsSecondLife(_corrade) && text.Length > 254)
            {
                throw new CommandException(Error.TextTooLong);
            }

            var currentGroupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);
            {
                // Membership is read fresh from the grid each time, so a failed lookup aborts
                // instead of assuming membership.
                var (success, currentGroups) = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout,
                    _cancellationToken);
                if (!success)
                {
                    throw new CommandException(Error.CouldNotGetCurrentGroups);
                }

                if (!currentGroups.ContainsKey(currentGroupUUID))
                {
                    throw new CommandException(Error.NotInGroup);
                }
            }

            if (!await Grid.Services.HaveGroupPowers(_corrade, currentGroupUUID, GroupPowers.StartProposal,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // The request is sent without waiting for a reply, so success here means only that it
            // was issued.
            _corrade.Groups.StartProposal(currentGroupUUID, new GroupProposal
            {
                Duration = duration,
                Majority = majority,
                Quorum = quorum,
                VoteText = text
            });

            // Yields no output lines; the caller gets an empty result.
            yield break;
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Whichever object raised the change replaces the stored configuration, whatever
            // property changed.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}

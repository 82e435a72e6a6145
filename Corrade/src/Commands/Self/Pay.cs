/*
 * Runs a pay command that validates a positive amount and then sends money to a group, an avatar
 * or an object, as chosen by the entity argument. On Second Life grids the balance is refreshed
 * and checked before any payment is sent. Each pay helper reads its own target arguments and calls
 * the matching give-money method on Self. The configuration change handler is attached in the
 * constructor and removed in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class Pay : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Pay()
        {
        }

        public Pay(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Paired with the removal in Dispose; without that, the configuration object keeps a
            // reference to this command through the handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "pay";
        public override IEnumerable<string> Permissions => new[] { "economy" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // The amount must parse as an int and be above zero, so "0", "-5" and non-numeric
            // input all raise InvalidAmount.
            if (!args.GetAs("amount", out int amount) || amount <= 0)
                throw new CommandException(Error.InvalidAmount);

            // The balance is checked only on Second Life grids; on other grids the payment is sent
            // without a local funds check.
            if (global::Corrade.Grid.Helpers.IsSecondLife(_corrade))
            {
                // The balance is refreshed first so that the comparison below uses a current
                // Self.Balance rather than a stale one.
                if (!await Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken))
                    throw new CommandException(Error.UnableToObtainMoneyBalance);

                if (_corrade.Self.Balance < amount)
                    throw new CommandException(Error.InsufficientFunds);
            }

            args.GetAs("entity", out string entity);
            // Matching is case-sensitive on the three literals, and any other value raises
            // UnknownEntity.
            switch (entity)
            {
                case "group":
                    await PayGroup(group, args, amount, millisecondsTimeout);
                    break;
                case "avatar":
                    await PayAvatar(args, amount, millisecondsTimeout);
                    break;
                case "object":
                    await PayObject(args, amount);
                    break;
                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            // The command yields no output lines; success is signalled only by the absence of an
            // exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The stored configuration is replaced with the sender on every property change,
            // whichever property changed.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task PayObject(ScriptInput args, int amount)
        {
            // A target that does not parse as a UUID is rejected before any money is sent.
            if (!args.GetAs("target", out UUID ObjectUUID))
                throw new CommandException(Error.NoTargetSpecified);

            // The result of reading the name is not checked, so the payment proceeds whether or
            // not a name was supplied.
            args.GetAs("name", out string name);
            _corrade.Self.GiveObjectMoney(ObjectUUID, amount, name);
        }

        private async Task PayAvatar(ScriptInput args, int amount, int millisecondsTimeout)
        {
            var AvatarUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            // A missing description falls back to an empty string.
            if (!args.GetAs("description", out string description))
                description = string.Empty;

            _corrade.Self.GiveAvatarMoney(AvatarUUID, amount, description);
        }

        private async Task PayGroup(Group group, ScriptInput args, int amount, int millisecondsTimeout)
        {
            var targetGroupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            var (success, groupsCache) = await Services.GetCurrentGroups(_corrade, millisecondsTimeout,
                _cancellationToken);
            if (!success)
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            // A group the client is not currently in, such as one it has left, raises
            // GroupNotFound before any money is sent.
            if (!groupsCache.ContainsKey(targetGroupUUID))
                throw new CommandException(Error.GroupNotFound);

            if (!args.GetAs("description", out string description))
                description = string.Empty;

            _corrade.Self.GiveGroupMoney(targetGroupUUID, amount, description);
        }
    }
}

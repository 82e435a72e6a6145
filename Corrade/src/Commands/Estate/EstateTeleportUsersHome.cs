/*
 * Sends avatars on the current region's estate to their home locations, but only when the agent is
 * an estate manager or the region owner. Without an "avatars" argument every user is sent home at
 * once. Otherwise each CSV entry is treated as a UUID or resolved from a full name, and entries
 * that cannot be resolved are yielded back as the command's output. The configuration reference
 * follows PropertyChanged events until disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Estate
{
    public class EstateTeleportUsersHome : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public EstateTeleportUsersHome()
        {
        }

        public EstateTeleportUsersHome(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler replaces _configuration with the sender of each change; Dispose removes
            // this subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so there may be nothing to
            // unsubscribe.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => nameof(EstateTeleportUsersHome).ToLowerInvariant();

        public override IEnumerable<string> Permissions
        {
            get { return ["land"]; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // Either estate manager rights or region ownership is enough; with neither, the
            // command fails before teleporting anyone.
            if (!_corrade.Network.CurrentSim.IsEstateManager &&
                !_corrade.Network.CurrentSim.SimOwner.Equals(_corrade.Self.AgentID))
            {
                throw new CommandException(Error.NoEstatePowersForCommand);
            }

            // Check if a list of avatars is given.
            if (!args.GetAs("avatars", out CSV avatars))
            {
                // No list given: everyone is sent home and nothing is yielded.
                _corrade.Estate.TeleportHomeAllUsers();
                yield break;
            }

            foreach (string name in avatars)
            {
                // Entries that parse as a UUID skip name resolution entirely.
                if (UUID.TryParse(name, out UUID av))
                {
                    _corrade.Estate.TeleportHomeUser(av);
                    continue;
                }

                // Resolve the avatar.
                if (!Grid.Helpers.TryGetFullName(name, out (string, string) fullName))
                {
                    // Entries that are not a usable full name are reported back, and the loop goes
                    // on to the next entry.
                    yield return name;
                    continue;
                }

                (bool success, UUID agentUUID) = await Resolvers.AgentNameToUUID(_corrade, fullName.Item1,
                    fullName.Item2,
                    millisecondsTimeout, _cancellationToken);
                // A failed or timed-out name lookup is reported the same way as an unusable name.
                if (!success)
                {
                    yield return name;
                    continue;
                }

                _corrade.Estate.TeleportHomeUser(agentUUID);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Streams, as CSV lines, the tracked appearance records of avatars in one named region or in every
 * connected simulator. The optional data argument is passed to the serializer alongside each
 * record, and avatars without a tracked appearance are skipped. A handler attached in the
 * constructor and detached on dispose keeps the stored configuration reference current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarsAppearanceData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade             _corrade;
        private          CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarsAppearanceData()
        {
        }
        public GetAvatarsAppearanceData(Corrade        corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration        = configuration;
            _log                  = log;
            _cancellationToken    = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                // Unsubscribing stops the configuration's event from keeping this command
                // reachable after disposal.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "getavatarsappearancedata";

        public override IEnumerable<string> Permissions =>
        [
            "interact"
        ];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group                            group,
            ScriptInput args, int millisecondsTimeout)
        {
            // An absent data argument falls back to an empty CSV instead of failing the command.
            if (!args.GetAs("data", out CSV data))
                data = new CSV();

            List<Simulator> simulators = [];
            bool region = args.GetAs("region", out string regionValue);
            if (region)
            {
                // The region name is matched case-insensitively and the first match wins, so an
                // unknown name throws before any output is produced.
                Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                    string.Equals(sim.Name, regionValue, StringComparison.OrdinalIgnoreCase));
                if (simulator == null)
                    throw new CommandException(Error.RegionNotFound);
                simulators.Add(simulator);
            }
            else
            {
                simulators.AddRange(_corrade.Network.Simulators);
            }

            // Without a registered appearance tracker the command fails with NoAvatarsFound, even
            // when avatars are present.
            if (!_corrade.TrackedAssemblies.TryGetAssembly<AvatarAppearance>(out Tracked tracked))
                throw new CommandException(Error.NoAvatarsFound);

            // Simulators are walked in list order, and each avatar's appearance is looked up by
            // its ID.
            foreach (Avatar avatar in simulators.SelectMany(simulator => simulator.ObjectsAvatars.Copy().Values))
            {
                if (!tracked.TryGet(avatar.ID, out AvatarAppearance appearance)) continue;
                // Each line is yielded as soon as it is produced, using the region stored with the
                // appearance.
                foreach (var l in ScriptSerializer.ObjectToCSV(appearance.ToAppearanceEventArgs(appearance.Region), data))
                    yield return l;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored reference, so later reads use the object that raised
            // the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

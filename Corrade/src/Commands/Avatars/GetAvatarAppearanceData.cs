/*
 * Implements the getavatarappearancedata command, which returns the tracked appearance of an
 * avatar near the bot as CSV strings. ExecuteCommand resolves the target avatar from the script
 * arguments and checks that it is within the requested range. It then looks the avatar up in the
 * appearance tracker and streams the serialized appearance back one string at a time. The
 * constructor subscribes to configuration changes, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using AvatarAppearance = Corrade.Tracking.AvatarAppearance;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarAppearanceData : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarAppearanceData()
        {
        }

        public GetAvatarAppearanceData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler keeps _configuration pointing at the instance that raised the change,
            // and Dispose detaches it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so the unsubscribe has to
            // be guarded.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }
        public override string Name => "getavatarappearancedata";
        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            UUID agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

            if (!args.GetAs("range", out float range))
            {
                // Without a "range" argument, the search radius falls back to the camera's far
                // distance.
                range = _corrade.Self.Movement.Camera.Far;
            }

            // All is also true when GetAvatars returns nothing, so an empty neighbourhood reports
            // AvatarNotInRange.
            if (_corrade.GetAvatars(range, _cancellationToken).All(avatar => !avatar.ID.Equals(agentUUID)))
            {
                throw new CommandException(Error.AvatarNotInRange);
            }

            // Appearance data exists only if an AvatarAppearance tracker is registered; being in
            // range is not enough on its own.
            if (!_corrade.TrackedAssemblies.TryGetAssembly<AvatarAppearance>(out Tracked? avatarTracker))
            {
                throw new CommandException(Error.NoAvatarsFound);
            }

            // Check that the avatar is actively tracked by UUID.
            if (!avatarTracker.TryGet(agentUUID, out AvatarAppearance avatarAppearance))
            {
                throw new CommandException(Error.NoAvatarsFound);
            }

            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            // The stored appearance is converted back into event arguments for its region so that
            // the serializer can turn it into the CSV fields selected by data.
            foreach (var o in ScriptSerializer.ObjectToCSV(avatarAppearance.ToAppearanceEventArgs(avatarAppearance.Region), data))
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

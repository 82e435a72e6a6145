/*
 * Creates or updates a pick on the agent's own profile. It takes the position, name and
 * description from the script input. The image comes from an inventory texture, or else from the
 * snapshot of the parcel the agent stands on. It fetches the agent's existing picks and reuses the
 * ID of one whose name matches exactly; otherwise it makes a new ID, and on Second Life it refuses
 * once ten picks exist. It then sends the pick update without waiting for a reply and yields no
 * output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class AddPick : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration is null and Dispose skips the
        /// unsubscribe.
        /// </summary>
        public AddPick()
        {
        }

        public AddPick(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds a pick to an avatar's database of picks.
        /// </summary>
        public override string Name => "addpick";

        public override IEnumerable<string> Permissions => ["grooming"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The position is a grid-wide Vector3d, and without one the agent's current global
            // position is stored.
            if (!args.GetAs("position", out Vector3d pickPosition))
                pickPosition = _corrade.Self.GlobalPosition;
            if (!args.GetAs("name", out string pickName))
                throw new CommandException(Error.EmptyPickName);

            if (!args.GetAs("description", out string pickDescription))
                pickDescription = string.Empty;

            UUID pickImageID;
            // The fallback looks up the parcel at the agent's sim position, not at pickPosition,
            // so a supplied position does not change which snapshot is used.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryTexture item, out var scriptInputResult))
            {
                (bool parcelSuccess, OpenMetaverse.Parcel parcel) =
                    await Grid.Services.GetParcelAtPosition(_corrade, _corrade.Network.CurrentSim,
                        _corrade.Self.SimPosition, millisecondsTimeout, _cancellationToken);
                if (!parcelSuccess)
                    throw new CommandException(Error.CouldNotFindParcel);
                pickImageID = parcel.SnapshotID;
            }
            else
            {
                pickImageID = item.AssetUUID;
            }

            (bool success, var picks) =
                await Grid.Services.GetAvatarPicks(_corrade, _corrade.Self.AgentID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingPicks);

            // Reuse existing pick.
            var pickID = UUID.Zero;
            // The ordinal comparison is case-sensitive, so "Home" and "home" are separate picks;
            // if several picks share the name, the first one enumerated is reused.
            if (picks.Any(o => string.Equals(o.Value, pickName, StringComparison.Ordinal)))
                pickID = picks.First(o => string.Equals(o.Value, pickName, StringComparison.Ordinal)).Key;

            // If no existing pick was found, generate a new one.
            if (Grid.Helpers.IsSecondLife(_corrade) && pickID == UUID.Zero && picks.Count >= 10)
                throw new CommandException(Error.MaximumAmountOfPicksReached);
            if (pickID == UUID.Zero)
                pickID = UUID.Random();

            args.GetAs("top", out bool top);

            // The parcel ID is sent as UUID.Zero, and no confirmation is awaited.
            _corrade.Self.PickInfoUpdate(pickID, top, UUID.Zero,
                pickName, pickPosition, pickImageID, pickDescription);
            yield break;
        }

        /// <summary>
        /// Keeps _configuration pointing at whichever configuration instance raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

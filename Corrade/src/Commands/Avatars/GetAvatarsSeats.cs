/*
 * Reports, for every avatar within range, the UUID of the primitive it sits on. The optional range
 * argument defaults to the camera's far distance. Each avatar is paired with any primitive whose
 * local ID equals the avatar's parent ID. The results are returned as a flat sequence that
 * alternates avatar name and primitive UUID. The constructor subscribes to configuration changes,
 * and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using OpenMetaverse;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarsSeats : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarsSeats()
        {
        }

        public GetAvatarsSeats(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration object raised the latest
            // change.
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

        public override string Name => "getavatarsseats";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        /// <summary>
        /// Gets avatar's seats (Object sat on by avatar), the avatars must be nearby.
        /// </summary>
        /// <param name="group">the group invoking the command</param>
        /// <param name="args">the script input containing all the data for the command</param>
        /// <param name="millisecondsTimeout">timeout</param>
        /// <returns>pairs of avatar names and the UUIDs of the primitives they are sitting on</returns>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // If "range" is absent or not readable as a float, the camera far distance is used
            // instead.
            if (!args.GetAs("range", out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            foreach (var avatar in _corrade.GetAvatars(range, _cancellationToken))
            {
                // The primitive query runs again for each avatar, so the work grows with avatars
                // times primitives.
                foreach (var primitive in _corrade.GetPrimitives(range, _cancellationToken))
                {
                    // An avatar with no primitive matching its parent ID yields nothing, so
                    // unseated avatars are left out.
                    if (primitive.LocalID != avatar.ParentID) continue;
                    // The two yields form one pair. For example, two seated avatars give four
                    // strings: name, UUID, name, UUID.
                    yield return avatar.Name;
                    yield return (string)primitive.ID;
                }
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

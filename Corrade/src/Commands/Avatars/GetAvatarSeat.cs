using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using OpenMetaverse;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Avatars
{
    /// <summary>
    /// Looks up one nearby avatar's seat and yields exactly one UUID, or throws.
    /// </summary>
    public class GetAvatarSeat : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetAvatarSeat()
        {
        }

        public GetAvatarSeat(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never subscribes, so _configuration stays null there
            // and there is nothing to detach.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getavatarseat";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        /// <summary>
        /// Gets an avatar's seat (Object sat on by avatar), the avatar must be nearby. The returned data is the
        /// UUID of the primitive that the avatar is sitting on.
        /// </summary>
        /// <param name="group">the group invoking the command</param>
        /// <param name="args">the script input containing all the data for the command</param>
        /// <param name="millisecondsTimeout">timeout</param>
        /// <returns>the UUID of the primitive the avatar is sitting on</returns>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var agentUUID =
                await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            // With no range given, the camera's far distance bounds both the avatar search and the
            // seat search.
            if (!args.GetAs("range", out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            // The avatar is checked before the seat, so an absent avatar reports AvatarNotInRange
            // rather than ObjectNotFound.
            var avatar = _corrade.GetAvatars(range, _cancellationToken).FirstOrDefault(o => o.ID == agentUUID);
            if (avatar == null)
            {
                throw new CommandException(Error.AvatarNotInRange);
            }

            // ParentID holds the seat's region-local ID, so it is matched against LocalID, and the
            // reply is the global UUID. A standing avatar has ParentID 0, which matches no
            // primitive, and a seat beyond range is also missed; both report ObjectNotFound.
            var primitive = _corrade.GetPrimitives(range, _cancellationToken)
                .FirstOrDefault(o => o.LocalID == avatar.ParentID);
            if (primitive == null)
            {
                throw new CommandException(Error.ObjectNotFound);
            }

            yield return (string)primitive.ID;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the instance that raised the change as the current configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

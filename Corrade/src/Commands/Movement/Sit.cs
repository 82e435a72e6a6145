/*
 * Handles the "sit" command by finding a primitive from the required "item" argument, then asking
 * the grid to seat the avatar on it at an optional offset. The avatar is first stood up if it is
 * seated, and Deanimate runs with the same arguments. Two one-shot result sources are raced
 * against a timeout: one is set by the sit reply and one by an alert. Both handlers are attached
 * before the request is sent and detached on both exit paths. Only after a positive result does it
 * call Sit to seat the avatar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Movement
{
    /// <summary>
    /// Command to sit on a primitive.
    /// </summary>
    public class Sit : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Sit()
        {
        }

        /// <summary>
        /// Keeps the configuration field pointing at whichever configuration object last raised
        /// PropertyChanged; Dispose detaches this handler.
        /// </summary>
        public Sit(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never assigns the field, so the null check lets
            // Dispose run on such instances.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "sit";

        public override IEnumerable<string> Permissions => new[]
        {
            "movement"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // Get the offset to sit on.
            if (!args.GetAs("offset", out Vector3 offset))
                offset = Vector3.Zero;

            // Get the range to search in.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            // "item" is the only required argument. "offset" defaults to zero, and "range"
            // defaults to the camera's far distance.
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            
            (bool success, Primitive primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            // FindPrimitive reports failure through the tuple's flag, which is turned into
            // PrimitiveNotFound here.
            if(!success)
                throw new CommandException(Error.PrimitiveNotFound);
            
            // Stand up first.
            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            
            // Deanimate runs after the stand, so it applies to the avatar once it is no longer
            // seated.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            
            // Index 0 holds the sit reply's verdict and index 1 the alert's verdict; whichever
            // completes first decides the outcome. For example, a "No room to sit here" alert
            // arriving first sets index 1 to false, and the command fails with CouldNotSit.
            List<TaskCompletionSource<bool>> taskCompletionSources =
                new List<TaskCompletionSource<bool>> { new(), new() };
            // After millisecondsTimeout both sources get false. TrySetResult leaves an already set
            // source untouched. Passing CancellationToken.None means a cancelled delay still runs
            // this continuation, so cancellation also ends in failure.
            Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ =>
            {
                taskCompletionSources[0].TrySetResult(false);
                taskCompletionSources[1].TrySetResult(false);
            }, CancellationToken.None);

            void AvatarSitResponseCallback(object sender, AvatarSitResponseEventArgs e)
            {
                // A reply carrying a zero object ID counts as a refusal.
                taskCompletionSources[0]
                    .TrySetResult(!e.ObjectID.Equals(UUID.Zero));
            }

            void AlertMessageCallback(object sender, AlertMessageEventArgs e)
            {
                // Any alert other than that exact ordinal text counts as success.
                taskCompletionSources[1].TrySetResult(
                    !string.Equals(e.Message, "No room to sit here, try another spot.", StringComparison.Ordinal));
            }

            // Attached before RequestSit so that a quick reply cannot arrive before anyone is
            // listening.
            _corrade.Self.AvatarSitResponse += AvatarSitResponseCallback;
            _corrade.Self.AlertMessage += AlertMessageCallback;

            // Request sit
            _corrade.Self.RequestSit(primitive.ID, offset);

            // The outer await yields the first completed task, and the inner await yields its
            // boolean.
            if (!await await
                    Task.WhenAny(taskCompletionSources.Select(task => task.Task)))
            {
                _corrade.Self.AvatarSitResponse -= AvatarSitResponseCallback;
                _corrade.Self.AlertMessage -= AlertMessageCallback;
                throw new CommandException(Error.CouldNotSit);
            }

            _corrade.Self.AvatarSitResponse -= AvatarSitResponseCallback;
            _corrade.Self.AlertMessage -= AlertMessageCallback;

            // Now sit.
            _corrade.Self.Sit();
            // Yields nothing; the command produces no output lines.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

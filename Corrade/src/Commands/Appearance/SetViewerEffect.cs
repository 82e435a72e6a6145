/*
 * Handles the setviewereffect command: it reads an effect kind and its options from the script
 * input, sends a look, point, sphere or beam effect from the bot's own agent to the grid, and
 * records it among the tracked assemblies. ExecuteCommand picks the per-kind method. Where the
 * kind has a target, that method resolves it through GetEffectTarget. It then rejects an effect
 * UUID already tracked under another kind, and finally sends and records the effect. The effect
 * UUID, given or freshly generated, is yielded as the result so a caller can refer to the same
 * effect again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Helpers.Globalization;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Types;
using static Corrade.Grid.Services;

namespace Corrade.Commands.Appearance
{
    public class SetViewerEffect : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it whenever the
        /// configuration raises PropertyChanged.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default, which is why Dispose checks _configuration for null
        /// before unsubscribing.
        /// </summary>
        public SetViewerEffect()
        {
        }

        public SetViewerEffect(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribed here and removed in Dispose, so the configuration's event stops calling
            // into this command once it is disposed.
            _configuration.PropertyChanged +=
                Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (null != _configuration)
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "setviewereffect";

        public override IEnumerable<string> Permissions =>
            new[]
            {
                "interact"
            };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args
            , int millisecondsTimeout)
        {
            // Get the effect UUID.
            if (!args.GetAs("id", out UUID effectUUID))
            {
                // With no id, a fresh random UUID names the effect; it is yielded at the end so a
                // later call can pass it back as id.
                effectUUID = UUID.Random();
            }

            // Get the offset.
            if (!args.GetAs("offset", out Vector3 offset))
            {
                offset = Vector3.Zero;
            }

            // Get the effect type.
            args.GetAs(
                "effect",
                out string viewerEffect);
            // When effect is absent, viewerEffect is null and the default branch throws. Matching
            // is exact and case-sensitive, so "Look" also throws.
            switch (viewerEffect)
            {
                case "look":
                    await SetLookEffect(
                        args,
                        effectUUID,
                        offset,
                        millisecondsTimeout);
                    break;

                case "point":
                    await SetPointEffect(
                        args,
                        effectUUID,
                        offset,
                        millisecondsTimeout);
                    break;

                case "sphere":
                    // The sphere has no target, so it alone is not given the timeout.
                    await SetSphereEffect(
                        args,
                        effectUUID,
                        offset);
                    break;

                case "beam":
                    await SetBeamEffect(
                        args,
                        effectUUID,
                        offset,
                        millisecondsTimeout);
                    break;

                default:
                    throw new CommandException(Error.InvalidViewerEffect);
            }

            // Reached only when the chosen effect method returned without throwing.
            yield return effectUUID.ToString();
        }

        /// <summary>
        /// Keeps _configuration pointing at the object that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;

        private async Task SetBeamEffect(ScriptInput args, UUID effectUUID, Vector3 offset,
            int millisecondsTimeout)
        {
            // The target is resolved first, so an unknown primitive or agent fails before any
            // effect is checked, sent or tracked.
            var target = await GetEffectTarget(args, millisecondsTimeout);

            // Color.
            if (!args.GetAs(
                "color", out Vector3 color))
            {
                // RGB comes from the default effect color, while alpha is read separately below,
                // so a caller may override either one alone.
                color = new Vector3(_corrade.Settings.DEFAULT_EFFECT_COLOR.R,
                    _corrade.Settings.DEFAULT_EFFECT_COLOR.G, _corrade.Settings.DEFAULT_EFFECT_COLOR.B);
            }

            // Alpha
            if (!args.GetAs("alpha",
                out float alpha))
            {
                alpha = _corrade.Settings.DEFAULT_EFFECT_COLOR.A;
            }

            // Duration.
            if (!args.GetAs("duration",
                out float effectDuration))
            {
                effectDuration = 1;
            }

            // Packs RGB and alpha into the single Color4 the grid call takes; color <1,0,0> with
            // alpha 0.5 gives half-transparent red.
            var currentColor = new Color4(color.X,
                color.Y,
                color.Z,
                alpha);

            // Now set the beam effect.
            if (_corrade.TrackedAssemblies.TryGet(effectUUID, out LookAtEffect le) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out SphereEffect se) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out PointAtEffect pe))
                throw new CommandException(Error.EffectUUIDBelongsToDifferentEffect);
            // Reaching here means the UUID is not tracked as a look, sphere or point effect; a
            // UUID already tracked as a beam passes the check.
            _corrade.Self.BeamEffect(_corrade.Self.AgentID, target, offset, currentColor, effectDuration,
                effectUUID);
            // Termination is the send time in UTC plus the duration: with the default duration of
            // 1, the record expires one second after sending, and with 2.5 it expires two and a
            // half seconds after.
            _corrade.TrackedAssemblies.Add(new BeamEffect
            {
                Alpha = alpha,
                Color = new Vector3(currentColor.R, currentColor.G, currentColor.B),
                Duration = effectDuration,
                Effect = effectUUID,
                Offset = offset,
                Source = _corrade.Self.AgentID,
                Target = target,
                Termination = DateTime.Now.ToUTC().AddSeconds(effectDuration)
            });
        }

        /// <summary>
        /// Unlike the other kinds, no source or target is resolved; the sphere is placed by offset
        /// alone.
        /// </summary>
        private async Task SetSphereEffect(ScriptInput args, UUID effectUUID, Vector3 offset)
        {
            // Color.
            if (!args.GetAs(
                "color", out Vector3 color))
            {
                color = new Vector3(_corrade.Settings.DEFAULT_EFFECT_COLOR.R,
                    _corrade.Settings.DEFAULT_EFFECT_COLOR.G, _corrade.Settings.DEFAULT_EFFECT_COLOR.B);
            }

            // Alpha
            if (!args.GetAs("alpha",
                out float alpha))
            {
                alpha = _corrade.Settings.DEFAULT_EFFECT_COLOR.A;
            }

            // Duration.
            if (!args.GetAs("duration",
                out float effectDuration))
            {
                effectDuration = 1;
            }

            var currentColor = new Color4(color.X,
                color.Y,
                color.Z,
                alpha);

            // Same cross-kind check as for beams, with beams now among the rejected kinds and an
            // existing sphere UUID accepted.
            if (_corrade.TrackedAssemblies.TryGet(effectUUID, out LookAtEffect le) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out BeamEffect be) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out PointAtEffect pe))
                throw new CommandException(Error.EffectUUIDBelongsToDifferentEffect);

            // Now sphere.
            _corrade.Self.SphereEffect(offset, currentColor, effectDuration, effectUUID);
            // Termination is stored in UTC, as the beam effect's is.
            _corrade.TrackedAssemblies.Add(new SphereEffect
            {
                Alpha = alpha,
                Color = new Vector3(currentColor.R, currentColor.G, currentColor.B),
                Duration = effectDuration,
                Effect = effectUUID,
                Offset = offset,
                Termination = DateTime.Now.ToUTC().AddSeconds(effectDuration)
            });
        }

        private async Task SetPointEffect(ScriptInput args, UUID effectUUID, Vector3 offset,
            int millisecondsTimeout)
        {
            var target = await GetEffectTarget(args, millisecondsTimeout);

            // When type is not obtained from the arguments, the pointing type falls back to None.
            if (!args.GetAs<PointAtType>(
                "type", out var type))
            {
                type = PointAtType.None;
            }

            if (_corrade.TrackedAssemblies.TryGet(effectUUID, out LookAtEffect le) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out BeamEffect be) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out SphereEffect se))
                throw new CommandException(Error.EffectUUIDBelongsToDifferentEffect);

            // Point effects carry no color, alpha or duration, so their tracked record has no
            // Termination.
            _corrade.Self.PointAtEffect(_corrade.Self.AgentID, target, offset, type, effectUUID);
            _corrade.TrackedAssemblies.Add(new PointAtEffect
            {
                Effect = effectUUID,
                Source = _corrade.Self.AgentID,
                Target = target,
                Type = type,
                Offset = offset
            });
        }

        private async Task SetLookEffect(ScriptInput args, UUID effectUUID, Vector3 offset,
            int millisecondsTimeout)
        {
            var target = await GetEffectTarget(args, millisecondsTimeout);

            if (!args.GetAs<LookAtType>(
                "type", out var type))
            {
                // When type is not obtained from the arguments, the look type falls back to None.
                type = LookAtType.None;
            }

            if (_corrade.TrackedAssemblies.TryGet(effectUUID, out PointAtEffect pe) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out BeamEffect be) ||
                _corrade.TrackedAssemblies.TryGet(effectUUID, out SphereEffect se))
                throw new CommandException(Error.EffectUUIDBelongsToDifferentEffect);
            // Like point effects, look effects are recorded without color, duration or
            // Termination.
            _corrade.Self.LookAtEffect(_corrade.Self.AgentID, target, offset, type, effectUUID);
            _corrade.TrackedAssemblies.Add(new LookAtEffect
            {
                Effect = effectUUID,
                Source = _corrade.Self.AgentID,
                Target = target,
                Type = type,
                Offset = offset
            });
        }

        /// <summary>
        /// The target is the primitive named in the "item" field if given,
        /// otherwise the agent resolved from the arguments.
        /// </summary>
        private async Task<UUID> GetEffectTarget(ScriptInput args, int millisecondsTimeout)
        {
            // The item branch takes precedence: when item is given, any agent fields in args are
            // ignored.
            if (args.GetAs("item", out string item))
            {
                if (!args.GetAs("range", out float range))
                {
                    // Without a range, the primitive search reaches as far as the camera's far
                    // distance.
                    range = _corrade.Self.Movement.Camera.Far;
                }

                // The timeout and the command's cancellation token both pass through to the
                // search.
                var (Successful, Primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout,
                    _cancellationToken);
                // A failed search ends the command with PrimitiveNotFound, so nothing is sent.
                if (!Successful)
                    throw new CommandException(Error.PrimitiveNotFound);

                return Primitive.ID;
            }

            // The same timeout and cancellation token are passed to the agent lookup.
            return await Grid.Helpers.ResolveAgentUUID(args,
                _corrade, millisecondsTimeout, _cancellationToken);
        }
    }
}

/*
 * Cancels a viewer effect the agent started and still tracks, chosen by its UUID and its kind:
 * look, point, sphere or beam. ExecuteCommand requires the id, confirms the tracked store holds an
 * effect of that kind under that id, and sends a replacement effect that reuses the same id so it
 * overrides the existing one. Only then is the id dropped from tracking. The configuration field
 * follows whichever instance raises change events, and Dispose removes that handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using Corrade.Logging;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Appearance
{
    public class DeleteViewerEffect : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public DeleteViewerEffect()
        {
        }

        public DeleteViewerEffect(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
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
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "deleteviewereffect";

        public override IEnumerable<string> Permissions => new[]
        {
            "interact"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The id is mandatory because it is both the tracking key and the identifier reused
            // when overriding the effect.
            if (!args.GetAs("id", out UUID id))
            {
                throw new CommandException(Error.NoEffectUUIDProvided);
            }

            args.GetAs("effect", out string effect);
            // Any value other than the four names below falls to the default branch and is
            // reported as an invalid viewer effect.
            switch (effect)
            {
                case "look":
                    // The lookup comes before the send, so an unknown id or a mismatched kind
                    // fails without any effect being sent.
                    if (!_corrade.TrackedAssemblies.TryGet(id, out LookAtEffect lookAtEffect))
                    {
                        throw new CommandException(Error.EffectNotFound);
                    }
                    // Reissuing the look effect under the same id, aimed at the agent itself with
                    // the Idle type, replaces whatever target the tracked effect held.
                    _corrade.Self.LookAtEffect(_corrade.Self.AgentID, _corrade.Self.AgentID, Vector3d.UnitX, LookAtType.Idle, id);
                    // Removal follows the send, so an exception thrown while sending leaves the
                    // effect still tracked.
                    _corrade.TrackedAssemblies.Remove<LookAtEffect>(id);
                    break;
                case "point":
                    if (!_corrade.TrackedAssemblies.TryGet(id, out PointAtEffect pointAtEffect))
                    {
                        throw new CommandException(Error.EffectNotFound);
                    }
                    // A point effect with no target, a zero position and type None under the same
                    // id clears the pointing.
                    _corrade.Self.PointAtEffect(_corrade.Self.AgentID, UUID.Zero, Vector3d.Zero, PointAtType.None, id);
                    _corrade.TrackedAssemblies.Remove<PointAtEffect>(id);
                    break;
                case "sphere":
                    if (!_corrade.TrackedAssemblies.TryGet(id, out SphereEffect sphereEffect))
                    {
                        throw new CommandException(Error.EffectNotFound);
                    }
                    // The tracked colour and alpha are reused, and a duration of zero under the
                    // same id ends the sphere.
                    _corrade.Self.SphereEffect(Vector3d.Zero, new Color4(sphereEffect.Color.X, sphereEffect.Color.Y, sphereEffect.Color.Z, sphereEffect.Alpha), 0f, id);
                    _corrade.TrackedAssemblies.Remove<SphereEffect>(id);
                    break;
                case "beam":
                    if (!_corrade.TrackedAssemblies.TryGet(id, out BeamEffect beamEffect))
                    {
                        throw new CommandException(Error.EffectNotFound);
                    }
                    // Same approach as the sphere: the target and colour come from the tracked
                    // beam, and the zero duration ends it.
                    _corrade.Self.BeamEffect(_corrade.Self.AgentID, beamEffect.Target, Vector3d.Zero,
                        new Color4(beamEffect.Color.X, beamEffect.Color.Y, beamEffect.Color.Z, beamEffect.Alpha), 0f, id);
                    _corrade.TrackedAssemblies.Remove<BeamEffect>(id);
                    break;
                default:
                    throw new CommandException(Error.InvalidViewerEffect);
            }

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

/*
 * Reports primitives appearing in view or vanishing from it as notifications with the primitive's
 * ID, position, rotation, kind and region. ExecuteNotification dispatches on the runtime type of
 * its first argument. An object update goes to ProcessPrimitiveAdded with action appear, an object
 * kill goes to ProcessPrimitiveRemoved with action vanish, and anything else yields null. A null
 * payload raises nothing, so each call produces at most one NotificationData event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Primitives : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public Primitives()
        {
        }

        public Primitives(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "primitives";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            Dictionary<string, object> data = args[0] switch
            {
                PrimEventArgs primEventArgs => ProcessPrimitiveAdded(primEventArgs),
                KillObjectEventArgs killObjectArgs => ProcessPrimitiveRemoved(killObjectArgs),
                _ => null
            };
            if (data == null)
            {
                return;
            }
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// When the kill event carries no primitive, this returns null and ExecuteNotification
        /// raises nothing for it.
        /// </summary>
        private Dictionary<string, object> ProcessPrimitiveRemoved(KillObjectEventArgs e)
        {
            var prim = e.Primitive;
            if (prim == null)
            {
                return null;
            }
            // The keys match the appear payload exactly except for the action value, so consumers
            // can parse both with one schema. The entity field is the PCode enum member name.
            return new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "action", "vanish" },
                { "id", prim.ID },
                { "position", prim.Position },
                { "rotation", prim.Rotation },
                { "entity", prim.PrimData.PCode.ToString() },
                { "region", e.Simulator.Name }
            };
        }

        /// <summary>
        /// Position and rotation go into the dictionary as the primitive's own vector and
        /// quaternion values. Turning them into text is left to whatever consumes NotificationData.
        /// </summary>
        private Dictionary<string, object> ProcessPrimitiveAdded(PrimEventArgs e)
        {
            return new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "action", "appear" },
                { "id", e.Prim.ID },
                { "position", e.Prim.Position },
                { "rotation", e.Prim.Rotation },
                { "entity", e.Prim.PrimData.PCode.ToString() },
                { "region", e.Simulator.Name }
            };
        }
    }
}

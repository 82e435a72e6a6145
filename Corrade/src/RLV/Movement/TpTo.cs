/*
 * Teleports the bot to a grid-wide position given in the rule's option, with an optional direction
 * to face on arrival. The option's first ;-separated part holds global x/y/z, which become a
 * region handle and an in-region position. A second part that parses as a vector becomes the
 * look-at. The param is never checked, so any tpto rule with valid coordinates acts.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;

namespace Corrade.RLV.Movement
{
    public class TpTo : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public TpTo()
        {
        }

        public TpTo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "tpto";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Example: option "256300/256100/25;<1,0,0>" splits into the coordinates and a look-at
            // string.
            var options = rule.Option.Split(@";".ToCharArray());
            var coordinates = options[0].Split(@"/".ToCharArray());
            // Exactly three parts are required, each an en-US float; "1/2" or "1/2/x" ends the
            // request.
            if (!coordinates.Length.Equals(3)
                || !float.TryParse(coordinates[0], NumberStyles.Float, Utils.EnUsCulture, out var x)
                || !float.TryParse(coordinates[1], NumberStyles.Float, Utils.EnUsCulture, out var y)
                || !float.TryParse(coordinates[2], NumberStyles.Float, Utils.EnUsCulture, out var z)
               )
                return;

            float localX = default, localY = default;
            // Global x and y pick the region, and the remainder is the local offset. With
            // 256-metre regions, x 256300 gives corner 256256 and local 44, and y 256100 gives
            // 256000 and local 100; z is used as given.
            var regionHandle = OpenMetaverse.Helpers.GlobalPosToRegionHandle(x, y, out localX, out localY);
            var lookAt = options.ElementAtOrDefault(1);
            var lookAtVector = default(Vector3);
            // A missing look-at, or one that Vector3.TryParse rejects, falls back to the teleport
            // without a look-at.
            if (!string.IsNullOrEmpty(lookAt) &&
                Vector3.TryParse(lookAt, ref lookAtVector))
            {
                _corrade.Self.RequestTeleport(regionHandle, new Vector3(localX, localY, z), lookAtVector);
                return;
            }

            _corrade.Self.RequestTeleport(regionHandle, new Vector3(localX, localY, z));
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

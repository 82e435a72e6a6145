/*
 * Sets the group of many in-world objects at once. It resolves the target group and the objects
 * named in the command's arguments, then sends one set-group request per simulator, listing the
 * objects' local IDs. Finally it yields each target that was not resolved. The stored
 * configuration is replaced whenever it raises PropertyChanged, and the subscription is removed on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;

#region

#endregion

namespace Corrade.Commands.Objects
{
    public class BatchSetObjectGroup : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public BatchSetObjectGroup()
        {
        }

        public BatchSetObjectGroup(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler, so the configuration's event no longer holds a
            // reference to this command.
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

        public override string Name => "batchsetobjectgroup";
        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            var (primitives, bogusTargets) = await Grid.Helpers.FindObjects(args, _corrade, millisecondsTimeout, _cancellationToken);

            // SetObjectsGroup acts on one simulator, so objects are split by region handle; for
            // example, three objects across two regions give two calls.
            foreach (var (regionHandle, regionPrimitives) in primitives.GroupBy(primitive => primitive.RegionHandle).ToDictionary(o => o.Key, o => o.ToList()))
            {
                var region = _corrade.Network.Simulators.FirstOrDefault(region => region.Handle == regionHandle);
                // Local IDs are only meaningful within their own simulator, which is why the
                // matching region is passed with them.
                _corrade.Objects.SetObjectsGroup(region, regionPrimitives.Select(primitive => primitive.LocalID).ToList(), groupUUID);
            }

            // These are yielded only after every region's request has been issued.
            foreach (var item in bogusTargets)
                yield return item;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The stored reference is replaced by the object that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}

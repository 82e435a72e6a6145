/*
 * Listens for terse object updates from the client for as long as the instance lives, subscribing
 * in the constructor and unsubscribing in Dispose. Each update is recorded in the tracked
 * assemblies with its ID, kind, position, region and rotation. When the CenterCamera setting is on
 * and the update is for the bot's own avatar, the camera is first repositioned behind it.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Events;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Events
{
    public class TerseObjectUpdate : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public TerseObjectUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // The subscription lasts until Dispose removes it below.
            _corrade.Objects.TerseObjectUpdate += OnTerseObjectUpdate;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Objects.TerseObjectUpdate -= OnTerseObjectUpdate;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
        
        private async void OnTerseObjectUpdate(object sender, TerseObjectUpdateEventArgs e)
        {
            try
            {
                // The setting is read at each update, so a configuration change takes effect on
                // the next update.
                if (_configuration.CenterCamera)
                {
                    if (e.Prim.LocalID == _corrade.Self.LocalID)
                    {
                        // The camera sits 5 metres along the negative x axis turned by the body
                        // rotation, looking at the avatar's position; with no rotation, an avatar
                        // at (128,128,20) gets the camera at (123,128,20).
                        _corrade.Self.Movement.Camera.LookAt(
                            _corrade.Self.SimPosition +
                            new Vector3(-5, 0, 0) * _corrade.Self.Movement.BodyRotation,
                            _corrade.Self.SimPosition);
                        // Sends the movement state so the camera change reaches the simulator.
                        _corrade.Self.Movement.SendUpdate(true);
                    }
                }
                // Every update is tracked, not just the bot's own.
                _corrade.TrackedAssemblies.Add(new Tracking.TerseUpdate
                {
                    ID = e.Prim.ID,
                    Entity = e.Prim.PrimData.PCode.ToString(),
                    Position = e.Update.Position,
                    Region = e.Simulator.Name,
                    Rotation = e.Update.Rotation
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}

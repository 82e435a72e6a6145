using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events
{
    /// <summary>
    /// Records each appearance the grid sends of an avatar, so the appearance commands can read it.
    /// </summary>
    public class AvatarAppearanceUpdate : Event
    {
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public AvatarAppearanceUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            _corrade.Avatars.AvatarAppearance += OnAvatarAppearance;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Avatars.AvatarAppearance -= OnAvatarAppearance;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private void OnAvatarAppearance(object sender, AvatarAppearanceEventArgs e)
        {
            // The tracker is kept by the appearance type and turns the event into one.
            if (_corrade.TrackedAssemblies.TryGetAssembly<Tracking.AvatarAppearance>(out var appearances))
                appearances.Add(e);
        }
    }
}

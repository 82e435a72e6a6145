/*
 * Reports avatars appearing in or vanishing from the simulator view as key/value notifications
 * raised through NotificationData. ExecuteNotification picks a builder by the runtime type of its
 * first argument: avatar updates give an appear record, killed objects a vanish record, and
 * anything else raises nothing. Configuration changes replace the stored configuration with the
 * sender, and Dispose unsubscribes from them before handing on to the base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace Corrade.Notifications.Simulator;

public sealed class Avatars : Notification
{
    private readonly CancellationToken _cancellationToken;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;
    private Logging.Log _log;

    public Avatars()
    {
    }

    public Avatars(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "avatars";

    protected override async Task ExecuteNotification(params object[] args)
    {
        // Unmatched argument types give null, which the check below turns into an early return.
        Dictionary<string, object> data = args[0] switch
        {
            AvatarUpdateEventArgs eventArgs     => ProcessAvatarAdded(eventArgs),
            KillObjectEventArgs killObjectEventArgs => ProcessAvatarRemoved(killObjectEventArgs),
            _                                  => null
        };
        if (data is null)
        {
            return;
        }

        NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    private Dictionary<string, object> ProcessAvatarRemoved(KillObjectEventArgs e)
    {
        // Only killed objects that are avatars are reported; other primitives return null.
        if (e.Primitive is not Avatar avatar)
        {
            return null;
        }

        // entity is the primitive's PCode as text; region is the name of the simulator the event
        // came from.
        var data = new Dictionary<string, object>
        {
            { "type", Name },
            { "notification", Name },
            { "action", "vanish" },
            { "id", avatar.ID },
            { "position", avatar.Position },
            { "rotation", avatar.Rotation },
            { "entity", avatar.PrimData.PCode.ToString() },
            { "region", e.Simulator.Name }
        };
        // Names are added only when known, so vanish records may lack firstname or lastname,
        // unlike appear records, which always carry both keys.
        if (!string.IsNullOrEmpty(avatar.FirstName))
        {
            data.Add("firstname", avatar.FirstName);
        }

        if (!string.IsNullOrEmpty(avatar.LastName))
        {
            data.Add("lastname", avatar.LastName);
        }

        return data;
    }

    /// <summary>
    /// Always builds a record, copying the names as they are, even when empty.
    /// </summary>
    private Dictionary<string, object> ProcessAvatarAdded(AvatarUpdateEventArgs e)
    {
        var data = new Dictionary<string, object>
        {
            { "type", Name },
            { "notification", Name },
            { "action", "appear" },
            { "id", e.Avatar.ID },
            { "firstname", e.Avatar.FirstName },
            { "lastname", e.Avatar.LastName },
            { "position", e.Avatar.Position },
            { "rotation", e.Avatar.Rotation },
            { "entity", e.Avatar.PrimData.PCode.ToString() },
            { "region", e.Simulator.Name }
        };

        return data;
    }
}

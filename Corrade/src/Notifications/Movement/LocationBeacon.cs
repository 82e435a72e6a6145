using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Notifications.Movement;

/// <summary>
/// Handles a location beacon notification.
/// </summary>
public sealed class LocationBeacon : Notification
{
    /// <summary>
    /// Used to signal cancellation.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// The Corrade instance.
    /// </summary>
    private readonly Corrade _corrade;

    /// <summary>
    /// The Corrade log.
    /// </summary>
    private readonly Log _log;

    /// <summary>
    /// The Corrade configuration.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// The last reported grid location.
    /// </summary>
    private GridLocation _lastLocation;

    /// <summary>
    /// Local cancellation token source used to cancel the location update task.
    /// </summary>
    private CancellationTokenSource _localCancellationTokenSource;

    /// <summary>
    /// The location update task.
    /// </summary>
    private Task _updateTask;

    /// <summary>
    /// The parameterless constructor starts no update task and creates no token source. Dispose
    /// checks both for null.
    /// </summary>
    public LocationBeacon()
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="corrade">Corrade instance.</param>
    /// <param name="configuration">Corrade configuration.</param>
    /// <param name="log">Corrade log instance.</param>
    /// <param name="cancellationToken">Used to signal cancellation.</param>
    public LocationBeacon(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
        configuration, log, cancellationToken)
    {
        // Set the Corrade instance.
        _corrade = corrade;

        // Set the Corrade configuration.
        _configuration = configuration;

        // Set the Corrade log.
        _log = log;

        // Set the cancellation token.
        _cancellationToken = cancellationToken;

        // Initialize local cancellation token source.
        _localCancellationTokenSource = new CancellationTokenSource();

        // Register with configuration changed events to change the notification settings at runtime.
        _configuration.PropertyChanged += Configuration_PropertyChanged;

        // Start a notification update task on set.
        _updateTask = UpdateLocation([_cancellationToken, _localCancellationTokenSource.Token
            ]);
    }

    /// <summary>
    /// The name of the notification.
    /// </summary>
    public override string Name => "location";

    /// <summary>
    /// Order matters. Unsubscribe, cancel the loop, then wait for it to end before disposing the
    /// task. Task.Dispose throws InvalidOperationException on a task that has not completed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Deregister event handlers from events when disposing.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        // Cancelling wakes the pending Task.Delay in UpdateLocation, so the Wait below returns
        // after the current iteration.
        _localCancellationTokenSource?.Cancel();
        if (_updateTask != null)
        {
            // UpdateLocation catches every exception itself, so Wait does not rethrow. Dispose
            // blocks with no timeout until the loop ends.
            _updateTask.Wait(CancellationToken.None);
            _updateTask.Dispose();
            _updateTask = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The notification handler.
    /// </summary>
    /// <param name="args">The arguments passed to the notification.</param>
    /// <returns></returns>
    protected override Task ExecuteNotification(params object[] args)
    {
        // Location reports come from the timed loop in UpdateLocation, not from incoming events,
        // so calls here do nothing.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handle configuration changes.
    /// </summary>
    /// <param name="sender">The changed configuration.</param>
    /// <param name="e">Not used.</param>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Update configurations on configuration changes.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    /// <summary>
    /// Location update task.
    /// </summary>
    private async Task UpdateLocation(CancellationToken[] cancellationTokens)
    {
        try
        {
            // Linking lets either the shared token or the local one stop the loop. The linked
            // source is disposed when the loop exits.
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
            {
                CancellationToken updateToken = linkedCts.Token;
                do
                {
                    // The interval is read from the configuration on every pass. A changed setting
                    // takes effect from the next wait once the change handler has swapped
                    // _configuration.
                    await Task.Delay(_configuration.NotificationSettings.Location.Update, updateToken);
                    // continue in a do-while jumps to the loop condition. Skipped passes still
                    // recheck cancellation and wait again.
                    if (!Enabled)
                        continue;
                    // The pattern covers both a null Network and a disconnected one.
                    if (_corrade.Network is not { Connected: true })
                        continue;
                    if (_corrade.Network.CurrentSim == null) continue;
                    var currentLocation = new GridLocation(_corrade.Network.CurrentSim.Name, _corrade.Self.SimPosition, _corrade.Self.SimRotation);
                    // A null _lastLocation never compares equal, so the first sample is always
                    // reported. Rotation is ignored, and moves under 1 m in the same region are
                    // not reported. Example: (10,10,20) to (10.6,10,20.6) is about 0.85 m apart,
                    // so nothing is sent.
                    if (currentLocation.Equals(_lastLocation))
                        continue;
                    var data = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"region", _corrade.Network.CurrentSim.Name},
                        {"position", _corrade.Self.SimPosition},
                        {"rotation", _corrade.Self.SimRotation}
                    };
                    NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
                    // Updated only after sending. The comparison is against the last reported
                    // location, so slow drift is reported once it adds up to 1 m. Example: at 0.4
                    // m per pass, this happens on the third pass, at 1.2 m.
                    _lastLocation = currentLocation;
                } while (!updateToken.IsCancellationRequested);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // Ignore exception as it will terminate the updater.
        }
        catch (Exception ex)
        {
            // Any other failure ends the loop for good. It is logged, and the loop is not
            // restarted.
            _log.Error(new LogMessage(new object[] { Strings.Location_update_thread_failure, ex.Message }), ex);
        }
    }
}

/// <summary>
/// Represents a grid location with region, position, and rotation information.
/// </summary>
public class GridLocation : IEquatable<GridLocation>
{
    /// <summary>
    /// Gets the region name where the location is situated.
    /// </summary>
    public string Region { get; }

    /// <summary>
    /// Gets the 3D position of the entity in the region.
    /// </summary>
    public Vector3 Position { get; }

    /// <summary>
    /// Gets the rotation of the entity in 3D space.
    /// </summary>
    public Quaternion Rotation { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GridLocation"/> class.
    /// </summary>
    /// <param name="region">The region name where the location is situated.</param>
    /// <param name="position">The 3D position of the entity in the region.</param>
    /// <param name="rotation">The rotation of the entity in 3D space.</param>
    public GridLocation(string region, Vector3 position, Quaternion rotation)
    {
        Region = region;
        Position = position;
        Rotation = rotation;
    }

    /// <summary>
    /// Determines whether the current <see cref="GridLocation"/> instance is equal to another instance of the <see cref="GridLocation"/> class.
    /// </summary>
    /// <param name="other">The other instance of the <see cref="GridLocation"/> class to compare with the current instance.</param>
    /// <returns>True if both are in the same region and less than one meter apart; otherwise, false.</returns>
    public bool Equals(GridLocation other)
    {
        // Null never equals a GridLocation, which makes the first comparison in UpdateLocation
        // false.
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Region names compare case-insensitively. Rotation is not compared. Positions count as
        // equal when strictly less than 1 m apart, so exactly 1.0 m counts as a change.
        return string.Equals(Region, other.Region, StringComparison.OrdinalIgnoreCase) && Vector3.Distance(Position, other.Position) < 1.0f;
    }

    /// <summary>
    /// Determines whether the current GridLocation instance is equal to another instance.
    /// </summary>
    /// <param name="obj">The instance to compare with the current instance.</param>
    /// <returns>True if the current GridLocation instance is equal to the other instance; otherwise, false.</returns>
    public override bool Equals(object obj)
    {
        // If the provided object is null, then the current instance is not equal to it.
        if (obj == null) return false;
        // If the provided object is the same reference as the current instance, then they are equal.
        if (ReferenceEquals(this, obj)) return true;
        // If the provided object is not of the same type as the current instance, then they are not equal.
        if (obj.GetType() != GetType()) return false;
        // Cast the provided object to the GridLocation type and compare it with the current instance.
        return Equals((GridLocation)obj);
    }

    /// <summary>
    /// Determines the hash code for the current instance of the GridLocation class.
    /// </summary>
    /// <returns>
    /// The hash code for the current instance of the GridLocation class.
    /// </returns>
    public override int GetHashCode()
    {
        return HashCode.Combine(Region, Position, Rotation);
    }
}

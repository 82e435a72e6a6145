/*
 * Defines the abstract base for RLV behaviours: each subclass supplies a name, a category and an
 * async Manifest that acts on a message, a rule and a sender. The four-argument constructor stores
 * the shared Corrade instance, configuration, log and cancellation token. It also subscribes to
 * configuration changes, so the stored configuration is replaced by whichever object raises
 * PropertyChanged. Behaviours order by category through CompareTo.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Structures;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.RLV;

public abstract class Behaviour : IComparable, IDisposable
{
    private CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;
    private Logging.Log _log;
    private bool disposedValue;

    public abstract string Name { get; }
    public abstract BehaviourCategory Category { get; }

    #region MANIFESTING BEHAVIOURS

    public abstract Task Manifest(string message, RLVRule rule, UUID senderID);

    #endregion

    #region CONSTRUCTORS

    protected Behaviour()
    {
    }

    /// <summary>
    /// Subclasses need a constructor with exactly this parameter list for BehaviourAssemblies to
    /// create them by reflection.
    /// </summary>
    protected Behaviour(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    #endregion

    #region OBJECT ARCHITECTURE

    public int CompareTo(object obj)
    {
        // Ordering uses Category alone, so two behaviours in one category compare as equal; null
        // or any non-Behaviour argument throws.
        if (obj is Behaviour other) return Category.CompareTo(other.Category);
        throw new ArgumentException("Object is not of type Notification.");
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected virtual void Dispose(bool disposing)
    {
        // After the first call, later calls return at once.
        if (disposedValue) return;

        disposedValue = true;
    }

    #endregion

    #region DISPOSE LOGIC

    public void Dispose()
    {
        Dispose(true);
    }

    #endregion
}

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CorradeConfiguration;

/// <summary>
///     Base of the settings objects: raises PropertyChanged, with itself as sender, when a property
///     takes a different value or when a nested settings object held in one of its properties changes.
/// </summary>
public abstract class ObservableSettings : INotifyPropertyChanged
{
    /// <summary>
    ///     The handler hooked on each nested settings object, by the name of the property holding it.
    /// </summary>
    private readonly Dictionary<string, PropertyChangedEventHandler> _relays = new();

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    ///     Stores the value and raises PropertyChanged if it differs from the stored one.
    /// </summary>
    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        lock (_relays)
        {
            if (field is INotifyPropertyChanged oldChild && _relays.Remove(name, out var oldRelay))
                oldChild.PropertyChanged -= oldRelay;

            field = value;

            if (value is INotifyPropertyChanged newChild)
            {
                PropertyChangedEventHandler relay = (_, _) => OnPropertyChanged(name);
                _relays[name] = relay;
                newChild.PropertyChanged += relay;
            }
        }

        OnPropertyChanged(name);
    }
}

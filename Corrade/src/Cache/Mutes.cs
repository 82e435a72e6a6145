using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache;

/// <summary>
/// XML-serializable wrapper around a store keyed by both UUID and name, forwarding store changes as
/// MuteStoreUpdated.
/// </summary>
[Serializable]
[XmlRoot(Namespace = "urn:corrade-mutes-schema", ElementName = nameof(Mutes))]
[XmlInclude(typeof(Mute))]
public class Mutes : IDisposable
{
    [XmlIgnore]
    public static readonly XmlSerializer XmlSerializer = new(typeof(Mutes));
    /// <summary>
    /// Two keys per entry: UUIDs compare through UUIDEqualityComparer and names ordinally, so name
    /// lookups are case-sensitive.
    /// </summary>
    private readonly CacheStore<UUID, string, Mute> _muteStore = new(new UUIDEqualityComparer(), new StringOrdinalEqualityComparer());

    /// <summary>
    /// Default constructor.
    /// </summary>
    public Mutes()
    {
        _muteStore.CacheStoreUpdated += MuteStore_CacheStoreUpdated;
    }

    /// <summary>
    /// Mutes array.
    /// </summary>
    [XmlElement(ElementName = nameof(Mute))]
    public Mute[] Mute
    {
        get => (Mute[])_muteStore;
        // Used by XmlSerializer during deserialization; entries are added to whatever is already
        // stored, with no clearing first.
        set
        {
            foreach (Mute mutedPerson in value)
                _muteStore.Add(mutedPerson.Id, mutedPerson.Name, mutedPerson);
        }
    }

    /// <summary>
    /// Written to the XML only as output; with no setter, XmlSerializer does not read it back.
    /// </summary>
    [XmlElement(ElementName = nameof(Count))]
    public int Count => _muteStore.Count;

    public void Dispose()
    {
        _muteStore.CacheStoreUpdated -= MuteStore_CacheStoreUpdated;
    }

    public event EventHandler MuteStoreUpdated;

    private void MuteStore_CacheStoreUpdated(object sender, EventArgs e)
    {
        MuteStoreUpdated?.Invoke(this, e);
    }

    /// <summary>
    /// Adds an item to the cache list.
    /// </summary>
    [UsedImplicitly]
    public void Add(object obj)
    {
        if (obj is not Mute mute)
            return;
        _muteStore.Add(mute.Id, mute.Name, mute);
    }

    /// <summary>
    /// Adds items from one list to another.
    /// </summary>
    /// <param name="mutes">the list of mutes to add</param>
    public void Add(Mutes mutes)
    {
        foreach (Mute mute in mutes.Mute)
            _muteStore.Add(mute.Id, mute.Name, mute);
    }

    /// <summary>
    /// Adds a mute to the mute store.
    /// </summary>
    /// <param name="mute">the mute</param>
    public bool Add(Mute mute)
    {
        return _muteStore.Add(mute.Id, mute.Name, mute);
    }

    /// <summary>
    /// Adds a list of mutes to the mute store.
    /// </summary>
    /// <param name="mutes">a list of mutes</param>
    public bool Add(IEnumerable<MuteEntry> mutes)
    {
        // Collects everything into one batch so the store performs a single bulk add.
        var bulkMutes = new List<CacheObject<UUID, string, Mute>>();
        foreach (MuteEntry mute in mutes)
        {
            var muteCache = new CacheObject<UUID, string, Mute>(mute.ID, mute.Name, (Mute)mute);
            bulkMutes.Add(muteCache);
        }
        return _muteStore.Add(bulkMutes);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied mute name is in the mute store.
    /// </summary>
    /// <param name="muteName">the mute name to match</param>
    /// <returns></returns>
    public bool Contains(string muteName)
    {
        return _muteStore.Contains(muteName);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied mute UUID is in the mute store.
    /// </summary>
    /// <param name="muteUUID">the mute UUID to match</param>
    /// <returns></returns>
    public bool Contains(UUID muteUUID)
    {
        return _muteStore.Contains(muteUUID);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied name is in the mute store and
    /// returns the corresponding mute.
    /// </summary>
    /// <param name="muteName">the mute name to match</param>
    /// <param name="mute">the corresponding mute</param>
    /// <returns></returns>
    public bool TryGetValue(string muteName, out Mute mute)
    {
        return _muteStore.TryGetValue(muteName, out mute);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied UUID is in the mute store and
    /// returns the corresponding mute.
    /// </summary>
    /// <param name="muteUUID">the mute UUID to match</param>
    /// <param name="mute">the corresponding mute</param>
    /// <returns></returns>
    public bool TryGetValue(UUID muteUUID, out Mute mute)
    {
        return _muteStore.TryGetValue(muteUUID, out mute);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied UUID is in the mute store and
    /// removes the corresponding mute.
    /// </summary>
    /// <param name="muteUUID">the mute UUID to match</param>
    /// <param name="mute">the corresponding mute</param>
    /// <returns></returns>
    public bool TryRemove(UUID muteUUID, out Mute mute)
    {
        return _muteStore.TryRemove(muteUUID, out mute);
    }

    /// <summary>
    /// Returns whether the mute matching the supplied name is in the mute store and
    /// removes the corresponding mute.
    /// </summary>
    /// <param name="muteName">the mute name to match</param>
    /// <param name="mute">the corresponding mute</param>
    /// <returns></returns>
    public bool TryRemove(string muteName, out Mute mute)
    {
        return _muteStore.TryRemove(muteName, out mute);
    }
}

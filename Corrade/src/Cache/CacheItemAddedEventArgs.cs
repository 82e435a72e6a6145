using System;

namespace Corrade.Cache;

/// <summary>
///     Event arguments after an item has been added to a cache store.
/// </summary>
public class CacheItemAddedEventArgs : EventArgs {
    /// <summary>
    /// The type argument is exposed as AssetType.
    /// </summary>
    public CacheItemAddedEventArgs(CacheType type, string key, string value) {
        AssetType = type;
        Key = key;
        Value = value;
    }

    /// <summary>
    ///     The key of the item that was added to the cache store.
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    ///     The value of the item that was added to the cache store.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    ///     The cache store where the item was added.
    /// </summary>
    public CacheType AssetType { get; set; }
}

using System;

namespace Corrade.Cache;

/// <summary>
///     Event arguments after an item has been removed from a cache store.
/// </summary>
public class CacheItemRemovedEventArgs : EventArgs {
    public CacheItemRemovedEventArgs(CacheType type, string key) {
        AssetType = type;
        Key = key;
    }

    public string Key { get; set; }

    public CacheType AssetType { get; set; }
}

/*
 * Names the three kinds of cache: agents, groups and regions.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace Corrade.Cache
{
    public enum CacheType
    {
        Agent,
        Group,
        Region
    }
}

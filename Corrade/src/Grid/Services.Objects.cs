using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Grid;

/// <summary>
/// The objects around the agent: primitives are every prim of the connected regions, objects are
/// the prims that no other prim holds (roots of link sets and attachments).
/// </summary>
public static partial class Services
{
    /// <summary>
    /// The primitives of the connected regions within range of the agent; a linked prim is as far
    /// as its root, and an attachment as its wearer.
    /// </summary>
    public static IEnumerable<Primitive> GetPrimitives(this GridClient client, float range,
        CancellationToken cancellationToken)
    {
        return InRange(client, range, cancellationToken, (primitives, primitive) => true);
    }

    /// <summary>
    /// The objects of the connected regions within range of the agent.
    /// </summary>
    public static IEnumerable<Primitive> GetObjects(this GridClient client, float range,
        CancellationToken cancellationToken)
    {
        return InRange(client, range, cancellationToken,
            (primitives, primitive) => !primitives.ContainsKey(primitive.ParentID));
    }

    /// <summary>
    /// Every primitive of a region, whatever the range.
    /// </summary>
    public static IEnumerable<Primitive> GetPrimitives(this Corrade corrade, Simulator simulator,
        int millisecondsTimeout)
    {
        return simulator.ObjectsPrimitives.Copy().Values;
    }

    private static IEnumerable<Primitive> InRange(GridClient client, float range,
        CancellationToken cancellationToken, System.Func<Dictionary<uint, Primitive>, Primitive, bool> select)
    {
        var here = Global(client.Network.CurrentSim?.Handle ?? 0, client.Self.SimPosition);
        foreach (var simulator in client.Network.Simulators)
        {
            var primitives = simulator.ObjectsPrimitives.Copy();
            var avatars = simulator.ObjectsAvatars.Copy();
            foreach (var primitive in primitives.Values)
            {
                if (cancellationToken.IsCancellationRequested) yield break;
                if (!select(primitives, primitive)) continue;
                var root = primitive;
                while (primitives.TryGetValue(root.ParentID, out var parent)) root = parent;
                // an attachment is where its wearer is
                if (avatars.TryGetValue(root.ParentID, out var wearer)) root = wearer;
                if (Vector3d.Distance(Global(simulator.Handle, root.Position), here) <= range)
                    yield return primitive;
            }
        }
    }

    private static Vector3d Global(ulong regionHandle, Vector3 position)
    {
        return new Vector3d((regionHandle >> 32) + position.X, (regionHandle & 0xFFFFFFFF) + position.Y, position.Z);
    }

    /// <summary>
    /// The topmost holder of a primitive in the region: its link set's root, or what that root is
    /// attached to.
    /// </summary>
    public static Primitive FindParentRecursive(Simulator simulator, Primitive primitive,
        CancellationToken cancellationToken)
    {
        var primitives = simulator.ObjectsPrimitives.Copy();
        while (!cancellationToken.IsCancellationRequested &&
               primitives.TryGetValue(primitive.ParentID, out var parent))
            primitive = parent;
        return primitive;
    }

    /// <summary>
    /// A primitive within range by its key or name, with its properties.
    /// </summary>
    public static async Task<(bool, Primitive)> FindPrimitive(this Corrade corrade, string item, float range,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Find(corrade, item, corrade.GetPrimitives(range, cancellationToken), millisecondsTimeout,
            cancellationToken);
    }

    /// <summary>
    /// An object within range by its key or name, with its properties.
    /// </summary>
    public static async Task<(bool, Primitive)> FindObject(this Corrade corrade, string item, float range,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Find(corrade, item, corrade.GetObjects(range, cancellationToken), millisecondsTimeout,
            cancellationToken);
    }

    private static async Task<(bool, Primitive)> Find(Corrade corrade, string item, IEnumerable<Primitive> candidates,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(item)) return (false, null);
        if (UUID.TryParse(item, out var id)) candidates = candidates.Where(primitive => primitive.ID == id);
        await foreach (var primitive in corrade.UpdatePrimitives(millisecondsTimeout, candidates.ToList(),
                           cancellationToken))
            if (primitive.ID == id || primitive.Properties?.Name == item)
                return (true, primitive);
        return (false, null);
    }

    /// <summary>
    /// The primitive with its properties as the region sends them; they stay null if the region
    /// does not answer in time.
    /// </summary>
    public static async Task<Primitive> UpdatePrimitive(this Corrade corrade, int millisecondsTimeout,
        Primitive primitive, CancellationToken cancellationToken)
    {
        await foreach (var updated in corrade.UpdatePrimitives(millisecondsTimeout, [primitive], cancellationToken))
            return updated;
        return primitive;
    }

    /// <summary>
    /// Asks each region for the properties of its primitives and yields the primitives once the
    /// answers are in, or the time is up.
    /// </summary>
    public static async IAsyncEnumerable<Primitive> UpdatePrimitives(this Corrade corrade, int millisecondsTimeout,
        IEnumerable<Primitive> primitives, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var regionPrimitives in primitives.GroupBy(primitive => primitive.RegionHandle))
        {
            var simulator = corrade.Network.Simulators.FirstOrDefault(region => region.Handle == regionPrimitives.Key);
            var wanted = regionPrimitives.ToList();
            var properties = new ConcurrentDictionary<UUID, Primitive.ObjectProperties>();
            if (simulator is not null && wanted.Count != 0)
                await Request<ObjectPropertiesEventArgs, bool>(
                    handler => corrade.Objects.ObjectProperties += handler,
                    handler => corrade.Objects.ObjectProperties -= handler,
                    () => corrade.Objects.SelectObjects(simulator,
                        wanted.Select(primitive => primitive.LocalID).ToArray()),
                    args =>
                    {
                        if (args.Simulator.Handle != simulator.Handle ||
                            wanted.All(primitive => primitive.ID != args.Properties.ObjectID)) return (false, false);
                        properties[args.Properties.ObjectID] = args.Properties;
                        return (properties.Count == wanted.Select(primitive => primitive.ID).Distinct().Count(), true);
                    }, millisecondsTimeout, cancellationToken);
            foreach (var primitive in wanted)
            {
                if (properties.TryGetValue(primitive.ID, out var found)) primitive.Properties = found;
                yield return primitive;
            }
        }
    }
}

// Part of the stand-in for the OpenMetaverse library: the object manager (Objects), which adds
// objects to the stand-in grid's world.
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class ObjectManager
    {
        /// <summary>
        /// Plants a tree owned by the agent, set to the group, where the agent may build.
        /// </summary>
        public void AddTree(Simulator simulator, Vector3 scale, Quaternion rotation, Vector3 position, Tree treeType,
            UUID groupOwner, bool newTree)
        {
            Reply(() =>
            {
                if (simulator.Region.ParcelAt(position) is not { } land ||
                    !World.MayManage(simulator.Region, land, Agent.Key) &&
                    (land.Flags & ParcelFlags.CreateObjects) == 0 &&
                    ((land.Flags & ParcelFlags.CreateGroupObjects) == 0 || land.GroupKey != groupOwner))
                    return;
                simulator.Region.Objects.Add(new WorldObject
                {
                    ID = UUID.Random().ToString(), LocalID = simulator.Region.NextLocalID(), Name = treeType.ToString(),
                    Owner = Agent.ID, Group = groupOwner.ToString(), At = [position.X, position.Y, position.Z],
                    Size = scale, Orientation = rotation,
                    Shape = new Primitive.ConstructionData
                        { PCode = newTree ? PCode.NewTree : PCode.Tree, State = (byte)treeType }
                });
            });
        }
    }
}

// Part of the stand-in for the OpenMetaverse library: the name-values an object carries, such as
// the inventory item an attachment came from, and the agent's own object number.
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public uint LocalID => Agent?.LocalID ?? 0;
    }

    public struct NameValue(string name, object value)
    {
        public string Name = name;
        public object Value = value;
    }
}

namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public NameValue[] NameValues;
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        private uint _localID;
        public uint LocalID => _localID == 0 ? _localID = World.NextLocalID() : _localID;
    }
}

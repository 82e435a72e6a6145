// Part of the stand-in for the OpenMetaverse library: enums the commands of the agent name.
// pending: owned by scriptserializer (the OpenMetaverse enums)
using System;

namespace OpenMetaverse
{
    [Flags]
    public enum AgentState : byte
    {
        None = 0,
        Walking = 1,
        Running = 2,
        Sitting = 4,
        Flying = 8,
        Typing = 16,
        Editing = 32
    }

    [Flags]
    public enum GroupPowers : ulong
    {
        None = 0,
        JoinChat = 1UL << 16
    }

    public partial class DirectoryManager
    {
        public enum ClassifiedCategories
        {
            Any,
            Shopping,
            LandRental,
            PropertyRental,
            SpecialAttraction,
            NewProducts,
            Employment,
            Wanted,
            Service,
            Personal
        }
    }
}

// Part of the stand-in for the OpenMetaverse library: the animations the agent plays.
// pending: owned by issue 7 (animations)
namespace OpenMetaverse
{
    public partial class AgentManager
    {
        /// <summary>
        /// The animations the agent plays, with their sequence numbers.
        /// </summary>
        public LockingDictionary<UUID, int> SignaledAnimations { get; } = new();

        public void AnimationStop(UUID animation, bool reliable)
        {
            SignaledAnimations.Remove(animation);
        }
    }
}

// Part of the stand-in for the OpenMetaverse library: the sound manager, which tells the client of
// the sounds played and preloaded around it.
// pending: owned by issue 12 (the sound notification)
namespace OpenMetaverse
{
    public partial class SoundManager(GridClient client) : StandInManager(client);

    public partial class GridClient
    {
        private SoundManager _sound;
        public SoundManager Sound => _sound ??= new SoundManager(this);
    }
}

// Part of the stand-in for the OpenMetaverse library: the assets.
// pending: owned by issue 7
namespace OpenMetaverse.Assets
{
    public abstract partial class Asset;
}

// Part of the stand-in for the OpenMetaverse library: a region's map image on the grid map.
namespace OpenMetaverse
{
    public partial struct GridRegion
    {
        /// <summary>
        /// The texture of the region's map image.
        /// </summary>
        public UUID MapImageID;
    }
}

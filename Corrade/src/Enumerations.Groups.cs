namespace Corrade;

public static partial class Enumerations
{
    /// <summary>
    /// The keys of a group proposal, named as commands take them.
    /// </summary>
    public enum Data
    {
        duration,
        majority,
        quorum,
        text
    }
}

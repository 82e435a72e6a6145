using OpenMetaverse;

namespace Corrade;

/// <summary>
/// An agent named in a command's avatar list, as the caller wrote it and as the grid knows it.
/// </summary>
public class ResolvedAgent
{
    public UUID AgentID { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Input { get; set; }
}

/*
 * Orders agent directory search results by full name, built as first and last name joined by a
 * space, compared ordinally without regard to case.
 */
using System;
using System.Collections.Generic;
using OpenMetaverse;

namespace Corrade.Grid;

public class DirAgentSearchDataNameComparer : IComparer<DirectoryManager.AgentSearchData>
{
    public int Compare(DirectoryManager.AgentSearchData x, DirectoryManager.AgentSearchData y)
    {
        // The left argument is tested first, so a default-valued entry sorts before anything it is
        // compared with.
        if (x.Equals(default(DirectoryManager.AgentSearchData)))
            return -1;
        if (y.Equals(default(DirectoryManager.AgentSearchData)))
            return 1;
        return string.Compare($"{x.FirstName} {x.LastName}", $"{y.FirstName} {y.LastName}",
            StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Orders group directory search results by group name, compared ordinally without regard to case.
 */
using System;
using System.Collections.Generic;
using OpenMetaverse;

namespace Corrade.Grid;

public class DirGroupSearchDataNameComparer : IComparer<DirectoryManager.GroupSearchData>
{
    public int Compare(DirectoryManager.GroupSearchData x, DirectoryManager.GroupSearchData y)
    {
        // The left argument is tested first, so a default-valued entry sorts before anything it is
        // compared with.
        if (x.Equals(default(DirectoryManager.GroupSearchData)))
            return -1;
        if (y.Equals(default(DirectoryManager.GroupSearchData)))
            return 1;
        return string.Compare(x.GroupName, y.GroupName, StringComparison.OrdinalIgnoreCase);
    }
}

using System;

namespace Corrade.Grid;

/// <summary>
/// Helpers over the grid's names and data shared by commands, notifications and caches.
/// </summary>
public static partial class Helpers
{
    /// <summary>
    /// Splits "First Last" at the first run of spaces; a single name gets the last name
    /// "Resident". An empty name, or one with more than two parts, fails.
    /// </summary>
    public static bool TryGetFullName(this string name, out (string FirstName, string LastName) fullName)
    {
        fullName = default;
        if (string.IsNullOrWhiteSpace(name)) return false;
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (parts.Length)
        {
            case 1:
                fullName = (parts[0], "Resident");
                return true;
            case 2:
                fullName = (parts[0], parts[1]);
                return true;
            default:
                return false;
        }
    }
}

namespace Corrade;

/// <summary>
/// Command names that commands take from their keys.
/// </summary>
public enum ScriptKeys
{
    EJECT
}

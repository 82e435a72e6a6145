/*
 * Names the six kinds of chat log, from local chat to conferences.
 */
namespace Corrade.ChatLogs
{
    public enum Type
    {
        Local,
        InstantMessage,
        Region,
        Group,
        OwnerSay,
        Conference
    }
}

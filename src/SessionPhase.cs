/*
 * The states of a game session's connection, with fixed numeric values.
 */
namespace Selbevan.Client
{
    public enum SessionPhase
    {
        LoggedOut = 0,
        Connecting = 1,
        Reconnecting = 2,
        Playing = 3,
        Terminated = 4,
    }
}

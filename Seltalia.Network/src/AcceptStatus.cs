/*
 * Enumerates six status values numbered from zero, so Ok equals 0.
 */
namespace Seltalia.Network
{
    public enum AcceptStatus
    {
        Ok,
        Continue,
        ServerIsFull,
        AlreadyStarted,
        InvalidGame,
        SteamDeny
    }
}

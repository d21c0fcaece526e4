// Stand-in for Steamworks.NET, the Steam API the game ships. Steam is a sign-in service that is
// not rebuilt here: the API reports that Steam is not running, and the calls that need a running
// client fail as they do without one.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public static class SteamAPI
    {
        public static bool IsSteamRunning()
        {
            return false;
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            throw new InvalidOperationException("Steam is not running.");
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            throw new InvalidOperationException("Steam is not running.");
        }
    }
}

/*
 * Replaces placeholder player names such as "Player 3" with a Steam persona name looked up from
 * the player's user id, but only when that id looks like a 64-bit Steam id. Successful lookups are
 * cached per user id, and a name that already looks real is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Steamworks;

namespace PeakRecord
{
    // 联机里传进来的玩家名可能是 Player1 / Player0 这种通用名。
    // 这时按 SteamID 向 Steam 查真昵称，查到后按 SteamID 缓存。
    internal static class PlayerNameResolver
    {
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        private static readonly Regex GenericPlayerName = new Regex(@"^Player\s*\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex RichText = new Regex("<[^>]*>", RegexOptions.Compiled);

        // 传进来的名字哪怕非空也可能是 Player1（Player + 编号）
        public static bool IsGeneric(string name, int actor)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            string s = name.Trim();
            if (s.Equals("Player", StringComparison.OrdinalIgnoreCase)) return true;
            // Example: for actor 3, both "Player 3" and "Player3" match; the regex after this
            // catches any other number, such as "player 12".
            if (actor > 0 && (s.Equals("Player " + actor, StringComparison.OrdinalIgnoreCase)
                           || s.Equals("Player" + actor, StringComparison.OrdinalIgnoreCase))) return true;
            return GenericPlayerName.IsMatch(s);
        }

        public static bool IsSteamId(string userId)
        {
            if (string.IsNullOrEmpty(userId) || userId == "0") return false;
            // Requires at least 16 characters that parse as a non-zero unsigned 64-bit number;
            // shorter numeric ids are treated as not Steam.
            return userId.Length >= 16 && ulong.TryParse(userId, out var id) && id != 0UL;
        }

        // 传入的已是真昵称就原样返回（不查 Steam、不缓存）
        public static string Resolve(string userId, string name, int actor)
        {
            string resolved = string.IsNullOrWhiteSpace(name) ? "Player " + actor : name.Trim();
            if (!IsGeneric(resolved, actor) || !IsSteamId(userId)) return resolved;
            // Only non-empty names are ever stored, so a failed lookup is not cached and is tried
            // again on the next call.
            if (Cache.TryGetValue(userId, out var cached) && !string.IsNullOrEmpty(cached)) return cached;
            // When the actor is the local player, the local persona name is tried before the
            // friend lookup.
            string steam = LookupSteamName(userId, actor == PeakRecorder.SafeLocalActorStatic());
            if (!string.IsNullOrEmpty(steam)) { Cache[userId] = steam; return steam; }
            return resolved;
        }

        // 本机用 SteamFriends.GetPersonaName
        public static string LocalName()
        {
            try
            {
                if (SteamAPI.IsSteamRunning()) return Clean(SteamFriends.GetPersonaName());
            }
            catch { /* Steam 不可用则放弃 */ }
            return "";
        }

        private static string LookupSteamName(string userId, bool local)
        {
            try
            {
                if (!SteamAPI.IsSteamRunning()) return "";
                if (local)
                {
                    string self = LocalName();
                    if (!string.IsNullOrEmpty(self)) return self;
                }
                if (!ulong.TryParse(userId, out ulong id) || id == 0UL) return "";
                return Clean(SteamFriends.GetFriendPersonaName(new CSteamID(id)));
            }
            catch { return ""; }
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Strips anything between angle brackets, such as rich-text colour tags, then trims
            // the name and caps it at 32 characters.
            string clean = RichText.Replace(name, "").Trim();
            if (clean.Length > 32) clean = clean.Substring(0, 32);
            // Empty names, "[unknown]" and names that begin with "SteamUser" come back as empty
            // strings, which Resolve treats as a miss, so it falls back to the name it was given.
            if (clean.Length == 0 || clean == "[unknown]" || clean.StartsWith("SteamUser", StringComparison.OrdinalIgnoreCase)) return "";
            return clean;
        }
    }
}

using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Why a sign-in is refused, worked out from the same list the server consults. These refusals happen on the
    /// server rather than in the client, so they are invisible from the player's side.
    /// </summary>
    public enum AdminListProblem
    {
        /// <summary>The file has nothing in it the server would read.</summary>
        Empty,
        /// <summary>Nothing about this account.</summary>
        Missing,
        /// <summary>The bare number is listed, but the server expects the prefixed form.</summary>
        NeedsPrefix,
        /// <summary>The number is there, but on a line with something else.</summary>
        NearMatch,
        /// <summary>Present only as STEAM_0:/[U:1:...].</summary>
        OldFormat,
        /// <summary>Listed exactly as configured and still refused.</summary>
        Listed
    }

    /// <summary>
    /// The reasons a connection fails to be recognised as an admin, worked out from what the server actually received
    /// rather than from what the person typing it was thinking.
    ///
    /// Pure and static; the list entries are passed in, so it is testable without a running game.
    /// </summary>
    static class AdminHelp
    {
        /// <summary>Steam IDs are exactly 17 digits, starting 7656119.</summary>
        static readonly Regex SteamId64 = new Regex("7656119\\d{10}");
        static readonly Regex OldSteamId = new Regex(@"^\s*(STEAM_\d:\d:\d+|\[U:1:\d+\])\s*$", RegexOptions.IgnoreCase);

        /// <summary>The 17-digit form of whatever the server received, or null if it was not a Steam ID at all.</summary>
        public static string SteamDigits(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var m = SteamId64.Match(id);
            return m.Success ? m.Value : null;
        }

        public static AdminListProblem Diagnose(string connectionId, IList<string> entries) => Diagnose(connectionId, null, entries);

        /// <summary>
        /// <paramref name="canonicalId"/> is the identity the server matches the list against, when it is known. A line
        /// equal to it means the player is listed; a line with only the bare number then needs the prefixed form.
        /// </summary>
        public static AdminListProblem Diagnose(string connectionId, string canonicalId, IList<string> entries)
        {
            var lines = new List<string>();
            if (entries != null) foreach (var e in entries) if (!string.IsNullOrEmpty(e) && e.Trim().Length > 0) lines.Add(e);
            if (lines.Count == 0) return AdminListProblem.Empty;

            if (!string.IsNullOrEmpty(canonicalId))
                foreach (var l in lines) if (l.Trim() == canonicalId) return AdminListProblem.Listed;

            var digits = SteamDigits(connectionId);
            if (digits != null)
            {
                foreach (var l in lines) if (l.Trim() == digits && !string.IsNullOrEmpty(canonicalId)) return AdminListProblem.NeedsPrefix;
                foreach (var l in lines) if (l.Contains(digits)) return AdminListProblem.NearMatch;
            }
            foreach (var l in lines) if (OldSteamId.IsMatch(l)) return AdminListProblem.OldFormat;
            return AdminListProblem.Missing;
        }

        public static List<string> Explain(string connectionId, AdminListProblem problem) => Explain(connectionId, null, problem);

        /// <summary>
        /// What the server actually saw, in the order an admin should read it — the part they can check for themselves,
        /// before asking anyone.
        /// </summary>
        public static List<string> Explain(string connectionId, string canonicalId, AdminListProblem problem)
        {
            var digits = SteamDigits(connectionId);
            var want = string.IsNullOrEmpty(canonicalId) ? (digits ?? connectionId) : canonicalId; // the ID to put in the file
            var l = new List<string>
            {
                "The server sees your connection as: " + connectionId
            };

            switch (problem)
            {
                case AdminListProblem.Empty:
                    l.Add("The adminlist.txt the server reads has no IDs in it. It uses the one in its save folder, next to worlds_local, not one in the install folder.");
                    break;
                case AdminListProblem.Listed:
                    l.Add("adminlist.txt already lists exactly that, so this should have worked. Restart the server so the list is read again, and check you are not connecting with a different account.");
                    break;
                case AdminListProblem.NeedsPrefix:
                    l.Add("Your ID is in adminlist.txt as the bare number, but this version of Valheim wants the prefixed form. Replace that line with exactly: " + want);
                    break;
                case AdminListProblem.NearMatch:
                    l.Add("adminlist.txt does list you, but with other characters on the same line (spaces, quotes, a comment). Put " + want + " alone on its own line.");
                    break;
                case AdminListProblem.OldFormat:
                    l.Add("adminlist.txt has an old-style Steam ID (STEAM_0:... or [U:1:...]). Valheim needs the 17-digit one" + (digits != null ? ": " + digits : "") + ".");
                    break;
                default:
                    l.Add("Add " + want + " on its own line to adminlist.txt in the server's save folder, next to worlds_local.");
                    break;
            }
            l.Add("The server picks up changes to adminlist.txt straight away, no restart needed.");
            return l;
        }
    }
}

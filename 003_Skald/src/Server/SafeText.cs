using System;
using System.Text;

namespace Skald.Server
{
    /// <summary>
    /// Cleans text that is about to be shown to players.
    ///
    /// Control characters and angle brackets are dropped rather than escaped, so a name cannot carry rich-text markup
    /// into what other clients see, and the result is cut at a maximum length.
    /// </summary>
    static class SafeText
    {
        public static string Clean(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
                if (sb.Length >= maxLength) break;
            }
            return sb.ToString().Trim();
        }
    }
}

using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Skald.Net;

namespace Skald.Client
{
    /// <summary>
    /// Sends Skald's chat commands to the server instead of to chat.
    ///
    /// Returns false from the patch for anything it handles, which keeps the line out of chat.
    /// Anything left alone falls through to the vanilla chat unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SendText")]
    internal static class ChatCommands
    {
        static readonly Regex Command = new Regex(@"^\s*!(skald|deaths|top|recap|world)\b",
            RegexOptions.IgnoreCase);

        static bool Prefix(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || !Command.IsMatch(text)) return true;
                if (!SkaldConfig.ChatCommands.Value) return true;

                if (!ClientReporter.Acked || ZRoutedRpc.instance == null)
                {
                    ClientDisplay.Show(ShowStyle.Private, "Skald",
                        "Skald isn't running on this server, or hasn't connected yet.", null);
                    return false;
                }

                string line = text.Trim();
                if (line.Length > 120) line = line.Substring(0, 120);

                var pkg = new ZPackage();
                pkg.Write(Protocol.Version);
                pkg.Write(line);
                ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.RpcCommand, pkg);
                return false;
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Skald command failed: " + e.Message);
                return true;
            }
        }
    }
}

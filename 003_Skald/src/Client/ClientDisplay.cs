using System;
using HarmonyLib;
using Skald.Net;

namespace Skald.Client
{
    /// <summary>
    /// Turns a Skald_Show message into the banner, the chat line, or both.
    /// </summary>
    internal static class ClientDisplay
    {
        const string PublicColour = "#E3B341";
        const string PrivateColour = "#9CC3E6";

        public static void OnShow(long sender, ZPackage pkg)
        {
            try
            {
                if (!SenderGuard.FromServer(sender)) return;
                if (pkg.ReadInt() != Protocol.Version) return;

                var style = (ShowStyle)pkg.ReadInt();
                string label = pkg.ReadString();
                string primary = pkg.ReadString();
                string secondary = pkg.ReadString();

                Show(style, label, primary, secondary);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not show Skald message: " + e.Message);
            }
        }

        public static void Show(ShowStyle style, string label, string primary, string secondary)
        {
            primary = Plain(primary);
            secondary = Plain(secondary);
            label = Plain(label);
            if (label.Length == 0) label = "Skald";

            switch (style)
            {
                case ShowStyle.Banner:
                    MessageHud hud = MessageHud.instance;
                    if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, primary);
                    ChatLine(label, secondary.Length > 0 ? primary + " - " + secondary : primary,
                             PublicColour);
                    break;
                case ShowStyle.Private:
                    ChatLine(label, primary, PrivateColour);
                    break;
                default:
                    ChatLine(label, primary, PublicColour);
                    break;
            }
        }

        // m_hideTimer is private on Chat.
        static readonly AccessTools.FieldRef<Chat, float> HideTimer =
            AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        /// <summary>
        /// Puts a line in the chat window and restarts the chat's hide timer, so the line is shown.
        /// </summary>
        static void ChatLine(string label, string text, string colour)
        {
            Chat chat = Chat.instance;
            if (chat == null) return;

            ((Terminal)chat).AddString("<color=" + colour + ">" + label + ":</color> " + text);
            HideTimer(chat) = 0f;
        }

        /// <summary>
        /// Nothing Skald sends today needs markup, and passing any of it through would let a crafted
        /// boss name or commendation line recolour chat.
        /// </summary>
        static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('<', ' ').Replace('>', ' ');
        }
    }
}

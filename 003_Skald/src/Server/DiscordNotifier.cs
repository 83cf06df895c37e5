/*
 * Queues Discord webhook embeds and sends them one at a time on a thread-pool worker. Alert and
 * Achievement check Configured, build embed JSON through BuildPayload and Escape, and pass it to
 * Enqueue. Enqueue starts a Drain worker only when none is running, and Drain sends each message
 * through Post with a two-second pause until the queue is empty. Post catches its own failures and
 * logs only the first one after any success, passing the text through Redact. Http is a separate,
 * synchronous request helper that returns the status and body to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Skald.Server
{
    // Sends embeds to a Discord channel. Alerts and achievements share one queue,
    // since Discord rate-limits a webhook to a couple of requests a second and a
    // burst of milestones would otherwise fail.
    internal static class DiscordNotifier
    {
        /// <summary>
        /// Once 50 messages are waiting, new ones are dropped and nothing is logged. At one post
        /// every PaceMs, a full queue takes at least 100 seconds to clear.
        /// </summary>
        private const int MaxQueued = 50;
        private const int PaceMs = 2000;

        /// <summary>
        /// Guarded by Gate, together with _draining. _draining is true from the moment a worker is
        /// scheduled until Drain finds the queue empty, so at most one worker is posting at any
        /// time.
        /// </summary>
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly object Gate = new object();
        private static bool _draining;
        /// <summary>
        /// Set by the first failed post and cleared by any successful one, so a dead URL logs once
        /// instead of once per message.
        /// </summary>
        private static bool _warnedAboutFailure;

        public static bool Configured
        {
            get
            {
                string url = SkaldConfig.DiscordWebhookUrl.Value;
                return !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void Alert(AlertLevel level, string title, string message)
        {
            if (!Configured)
            {
                return;
            }

            Enqueue(BuildPayload(level, title, message));
        }

        public static void Achievement(string playerName, Achievement achievement)
        {
            if (!Configured || !SkaldConfig.DiscordAnnounceAchievements.Value)
            {
                return;
            }

            // With a name, the title reads Ragna earned "Slayer", for example; with a null or
            // empty name, only the achievement's own title is used.
            string title = string.IsNullOrEmpty(playerName)
                ? achievement.Title
                : playerName + " earned \"" + achievement.Title + "\"";

            Enqueue(BuildPayload(AlertLevel.Info, title, achievement.Description));
        }

        private static void Enqueue(string json)
        {
            lock (Gate)
            {
                if (Pending.Count >= MaxQueued)
                {
                    return;
                }

                Pending.Enqueue(json);
                if (_draining)
                {
                    return;
                }

                _draining = true;
            }

            // Scheduled after the lock is released. Because _draining was already set inside it,
            // any Enqueue arriving now just adds to Pending.
            ThreadPool.QueueUserWorkItem(Drain);
        }

        private static void Drain(object _)
        {
            while (true)
            {
                string json;
                lock (Gate)
                {
                    if (Pending.Count == 0)
                    {
                        // Clearing the flag under the same lock as the empty check means a message
                        // queued just after it will start a new worker instead of being stranded.
                        _draining = false;
                        return;
                    }

                    json = Pending.Dequeue();
                }

                // The network call and the sleep run outside the lock, so Enqueue callers never
                // wait on Discord. The pause also follows the last post, so a fresh burst queued
                // during it is still spaced out.
                Post(json);
                Thread.Sleep(PaceMs);
            }
        }

        private static void Post(string json)
        {
            // Read again at send time, so messages queued before the setting was cleared are
            // dropped here.
            string url = SkaldConfig.DiscordWebhookUrl.Value;
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                try
                {
                    // ORs TLS 1.2 into the allowed protocols without removing the others; a
                    // runtime that rejects the value throws NotSupportedException, which is
                    // ignored.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch (NotSupportedException)
                {
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.UserAgent = "Skald/" + Skald.Version.SkaldVersion;
                request.Timeout = 10000;

                byte[] body = Encoding.UTF8.GetBytes(json);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    // A status of 300 or above that comes back without an exception is logged but
                    // still counts as a success and clears the warning flag.
                    if (code >= 300)
                    {
                        SkaldPlugin.Log.LogWarning("Discord webhook returned HTTP " + code + ".");
                    }
                }

                _warnedAboutFailure = false;
            }
            catch (WebException ex)
            {
                if (_warnedAboutFailure)
                {
                    return;
                }

                _warnedAboutFailure = true;
                string detail = ex.Message;
                // Error statuses arrive as a WebException that carries a response. Its status and
                // body replace the message, as in "HTTP 404" followed by the body, and any failure
                // while reading that body is ignored.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    detail = "HTTP " + (int)errorResponse.StatusCode;
                    try
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            detail += " " + reader.ReadToEnd();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Redact both possible webhook URLs before anything reaches the log
                // - a rejected POST's error body can echo the request back, and that
                // URL is a working credential on its own.
                SkaldPlugin.Log.LogWarning("Discord webhook post failed (" + Redact(detail) + "). Check the URL in the config; further failures will stay quiet until one succeeds.");
            }
            catch (Exception ex)
            {
                if (_warnedAboutFailure)
                {
                    return;
                }

                _warnedAboutFailure = true;
                SkaldPlugin.Log.LogWarning("Discord webhook post failed: " + Redact(ex.Message));
            }
        }

        // One request and the status code that came back, with the same TLS setup
        // as the webhook posts. Writes the response body to `body` when one was sent.
        public static int Http(string method, string url, string json, int timeoutMs, out string body)
        {
            body = "";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/json";
            request.UserAgent = "Skald/" + Skald.Version.SkaldVersion;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;

            byte[] bytes = Encoding.UTF8.GetBytes(json);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status arrives as an exception, so the response has to
                // be read rather than rethrown.
                response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }

            using (response)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                }

                // Error statuses come back the same way as successes, so the caller has to check
                // the number itself.
                return (int)response.StatusCode;
            }
        }

        public static string Redact(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            foreach (string url in new[] { SkaldConfig.DiscordWebhookUrl.Value, SkaldConfig.StatusWebhookUrl.Value })
            {
                // Empty or short settings are skipped; calling Replace with an empty search string
                // would throw.
                if (!string.IsNullOrEmpty(url) && url.Length > 12)
                {
                    message = message.Replace(url, "<your webhook>");
                }
            }
            return message;
        }

        private static string BuildPayload(AlertLevel level, string title, string message)
        {
            int color;
            switch (level)
            {
                case AlertLevel.Critical:
                    // Append writes the colour as a decimal integer, so 0xD1495B goes into the
                    // JSON as 13715803, the integer form the embed's color field takes.
                    color = 0xD1495B; // red
                    break;
                case AlertLevel.Warning:
                    color = 0xE0A458; // amber
                    break;
                case AlertLevel.Recovery:
                    color = 0x5B8C5A; // green
                    break;
                default:
                    color = 0x5A7D9A; // slate blue
                    break;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"embeds\":[{");
            sb.Append("\"title\":\"").Append(Escape(title)).Append("\",");
            sb.Append("\"description\":\"").Append(Escape(message)).Append("\",");
            sb.Append("\"color\":").Append(color);
            sb.Append("}],");
            // Withhold the group mention, so a @everyone inside a message that
            // names a player can't page half the server.
            sb.Append("\"allowed_mentions\":{\"parse\":[]}}");
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}

// Stand-in for the servers the plug-ins upload to, on 127.0.0.1: the portrait receiver (POST of a raw PNG with
// the upload key and the character's name in headers) and the Discord webhook API (Discord.cs). Each part
// listens on a port of its own, set by its options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Receiver
{
    /// <summary>
    /// Main reads flag-value pairs, creates the folder, starts a portrait listener and a Discord
    /// handler for whichever ports are given, prints usage and returns 2 if neither is, then blocks
    /// forever. Serve answers one request at a time on a thread of its own, logging failures and
    /// closing each response. PortraitHandler accepts only POSTs with the matching key and a
    /// character name, storing the body as a PNG named from it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            string dir = Path.GetFullPath(options.GetValueOrDefault("--dir", "received"));
            Directory.CreateDirectory(dir);
            int started = 0;
            if (options.TryGetValue("--portrait-port", out string port))
            {
                var portraits = new PortraitHandler(options.GetValueOrDefault("--portrait-key", ""), Path.Combine(dir, "portraits"));
                Serve("http://127.0.0.1:" + int.Parse(port, CultureInfo.InvariantCulture) + "/", portraits.Handle);
                started++;
            }
            if (options.TryGetValue("--discord-port", out string discordPort))
            {
                new DiscordHandler(dir).Serve(int.Parse(discordPort, CultureInfo.InvariantCulture));
                started++;
            }
            if (started == 0)
            {
                System.Console.Error.WriteLine("usage: Receiver [--portrait-port PORT --portrait-key KEY] [--discord-port PORT] [--dir DIR]");
                return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Answers each request on the prefix with the handler, one request at a time.</summary>
        static void Serve(string prefix, Action<HttpListenerContext> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            System.Console.WriteLine("Listening on " + prefix);
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try { handle(context); }
                    catch (Exception e) { System.Console.WriteLine("Request failed: " + e.Message); }
                    finally { context.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Answer(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>The portrait receiver: checks the upload key and keeps the latest PNG of each character.</summary>
    public sealed class PortraitHandler
    {
        readonly string m_key, m_dir;

        public PortraitHandler(string key, string dir) { m_key = key; m_dir = dir; Directory.CreateDirectory(dir); }

        public void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string character = Uri.UnescapeDataString(request.Headers["X-MIRIZA-Character"] ?? "").Trim();
            if (request.HttpMethod != "POST") { Program.Answer(context.Response, 405, "POST only"); return; }
            if (request.Headers["X-MIRIZA-Upload-Key"] != m_key)
            {
                System.Console.WriteLine("Portrait refused (bad key) for " + character);
                Program.Answer(context.Response, 403, "bad key");
                return;
            }
            if (character.Length == 0) { Program.Answer(context.Response, 400, "no character"); return; }
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string stem = string.Join("_", character.Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(m_dir, stem + ".png");
            File.WriteAllBytes(path, body.ToArray());
            System.Console.WriteLine("Portrait stored: " + path + " (" + body.Length + " bytes) for " + character);
            Program.Answer(context.Response, 200, "ok");
        }
    }
}

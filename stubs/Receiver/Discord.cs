// Stand-in for the Discord webhook API, on 127.0.0.1 over HTTPS with a self-signed certificate of its own (kept
// as PEM files in the receiver's folder, so that a process can trust it through SSL_CERT_FILE). It records each
// request, answers a POST with 204, a POST with ?wait=true with 200 and the new message's id, and a PATCH of
// /messages/<id> with 200 for a message it made, else 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Receiver
{
    public sealed class DiscordHandler
    {
        readonly X509Certificate2 m_certificate;
        readonly string m_log;
        readonly HashSet<string> m_messages = new HashSet<string>();
        long m_nextId = 1300000000000000000L;

        /// <summary>The certificate a client trusts (PEM, for SSL_CERT_FILE): made on the first start, then reused.</summary>
        public string CertificatePath { get; }

        public DiscordHandler(string dir)
        {
            Directory.CreateDirectory(dir);
            CertificatePath = Path.Combine(dir, "discord-cert.pem");
            string keyPath = Path.Combine(dir, "discord-key.pem");
            m_log = Path.Combine(dir, "discord-requests.log");
            if (!File.Exists(CertificatePath) || !File.Exists(keyPath))
            {
                using RSA key = RSA.Create(2048);
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(CertificatePath, made.ExportCertificatePem());
            }
            m_certificate = X509Certificate2.CreateFromPemFile(CertificatePath, keyPath);
        }

        /// <summary>Serves HTTPS on 127.0.0.1:port, one connection at a time, one request each.</summary>
        public void Serve(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            System.Console.WriteLine("Listening on https://127.0.0.1:" + port + "/ (certificate " + CertificatePath + ")");
            new Thread(() =>
            {
                while (true)
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    try
                    {
                        using var tls = new SslStream(client.GetStream());
                        tls.AuthenticateAsServer(m_certificate);
                        Handle(tls);
                    }
                    catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException)
                    {
                        System.Console.WriteLine("Discord request failed: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        void Handle(Stream stream)
        {
            string[] head = ReadHead(stream).Split("\r\n");
            string[] start = head[0].Split(' ');
            string method = start[0], target = start.Length > 1 ? start[1] : "/";
            int length = 0;
            foreach (string line in head)
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value, CultureInfo.InvariantCulture);
                if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            byte[] body = new byte[length];
            for (int read = 0, n; read < length; read += n)
                if ((n = stream.Read(body, read, length - read)) == 0) throw new IOException("body cut short");

            string path = target.Split('?')[0];
            int status;
            string answer = "";
            lock (m_messages)
            {
                int at = path.IndexOf("/messages/", StringComparison.Ordinal);
                if (method == "POST" && at < 0 && target.Contains("wait=true"))
                {
                    string id = (m_nextId++).ToString(CultureInfo.InvariantCulture);
                    m_messages.Add(id);
                    status = 200;
                    answer = "{\"id\":\"" + id + "\",\"type\":0}";
                }
                else if (method == "POST" && at < 0) status = 204;
                else if (method == "PATCH" && at >= 0)
                {
                    string id = path.Substring(at + "/messages/".Length);
                    status = m_messages.Contains(id) ? 200 : 404;
                    answer = status == 200 ? "{\"id\":\"" + id + "\",\"type\":0}" : "{\"message\":\"Unknown Message\",\"code\":10008}";
                }
                else status = 405;
            }
            // JSON keeps its line breaks inside strings escaped, so one request is one line of the record.
            string record = method + " " + target + " -> " + status + " " + Regex.Replace(Encoding.UTF8.GetString(body), "\r?\n\\s*", "");
            System.Console.WriteLine("Discord " + record);
            File.AppendAllText(m_log, record + "\n");

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            Write(stream, "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 204 ? "No Content" : status == 404 ? "Not Found" : "Method Not Allowed") +
                "\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if ((b = stream.ReadByte()) < 0) throw new IOException("connection closed in the request head");
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A copy of the host's folder without Riverheim.dll: a game without the world generator plug-in, which makes
    /// its worlds at once (Riverheim takes tens of seconds a world). Tests of the other plug-ins start their hosts here.
    /// </summary>
    static class VanillaHost
    {
        static readonly Lazy<string> s_folder = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "vanilla-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                if (Path.GetFileName(file) != "Riverheim.dll") File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        public static string Folder => s_folder.Value;

        /// <summary>A host of this folder with this root and these options.</summary>
        public static HostRun StartHost(string root, string args, string trustedCertificate = null) =>
            new HostRun(Path.Combine(Folder, "Host.dll"), $"--root \"{root}\" {args}", trustedCertificate);

        /// <summary>A loopback port that is free now, for a server or receiver that a test starts.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A host or receiver process: lines to its input, its output lines kept.</summary>
    sealed class HostRun : IDisposable
    {
        readonly Process m_process;
        readonly List<string> m_lines = new List<string>();
        bool m_disposed;

        public HostRun(string dll, string args, string trustedCertificate = null)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (trustedCertificate != null) info.Environment["SSL_CERT_FILE"] = trustedCertificate;
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public string[] Lines { get { lock (m_lines) return m_lines.ToArray(); } }
        public int ExitCode => m_process.ExitCode;

        public void Send(string line) => m_process.StandardInput.WriteLine(line);

        public int Count(string text) => Lines.Count(l => l.Contains(text));

        /// <summary>The line holding this text, after <paramref name="skip"/> earlier ones.</summary>
        public string WaitFor(string text, int seconds = 60, int skip = 0)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                string found = Lines.Where(l => l.Contains(text)).Skip(skip).FirstOrDefault();
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException($"no line with '{text}' in:\n" + string.Join("\n", Lines));
        }

        public bool WaitForExit() => m_process.WaitForExit(60000);

        public void Quit()
        {
            Send("quit");
            Assert.True(WaitForExit());
        }

        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            if (!m_process.HasExited) m_process.Kill(true);
            m_process.Dispose();
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// All tests share the one %APPDATA% below (the client's config file, chirps and logs), so they
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CynoVik.Tests
{
    // Points the client's %APPDATA% and local app data (XDG folders under Mono) at a fresh
    // folder, so tests never read or write the user's own config, chirps or logs. It also picks
    // the backend stand-in's address: the client reads CYNOVIK_CLIENT_BACKEND_URL once per
    // process (ClientConfig.BuiltInBackendUrl), so it is set before any test touches the config.
    internal static class TestHome
    {
        private static readonly object Sync = new object();
        private static string root;

        public static string BackendUrl { get; private set; }

        public static string Ensure()
        {
            lock (Sync)
            {
                if (root != null) return root;
                root = Path.Combine(Path.GetTempPath(), "cynovik-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
                BackendUrl = "http://127.0.0.1:" + FreePort();
                Environment.SetEnvironmentVariable("CYNOVIK_CLIENT_BACKEND_URL", BackendUrl);
                return root;
            }
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

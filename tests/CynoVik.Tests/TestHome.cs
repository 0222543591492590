using System;
using System.IO;

// All tests share the one %APPDATA% below (the client's config file, chirps and logs), so they
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CynoVik.Tests
{
    // Points the client's %APPDATA% and local app data (XDG folders under Mono) at a fresh
    // folder, so tests never read or write the user's own config, chirps or logs.
    internal static class TestHome
    {
        private static readonly object Sync = new object();
        private static string root;

        public static string Ensure()
        {
            lock (Sync)
            {
                if (root != null) return root;
                root = Path.Combine(Path.GetTempPath(), "cynovik-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
                return root;
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using Xunit;

namespace Tests
{
    public class PortraitTests
    {
        [Fact]
        public void HostLoadsThePortraitPluginAndItsAwakeSetsUp()
        {
            string root = Path.Combine(Path.GetTempPath(), "portrait-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(root);
            var lines = new System.Collections.Generic.List<string>();
            BepInEx.Logging.Logger.LogEvent += (level, source, text) => { lock (lines) lines.Add(text); };

            var started = PluginLoader.LoadAll(AppContext.BaseDirectory);

            Assert.Contains(started, p => p.Info.GUID == "miriza.valheim.portraitcapture");
            Assert.True(Directory.Exists(Path.Combine(root, "GF4Portraits")));
            lock (lines)
            {
                Assert.Contains("ElneLia 0.3.3 loaded.", lines);
                Assert.Contains(lines, l => l.StartsWith("MIRIZA session gate allowed endpoints: 203.0.113.10:2456, 192.168.1.151:2456"));
            }
            string cfg = File.ReadAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"));
            foreach (string key in new[] { "[Upload]", "Enabled = true", "Url = https://", "Key = ", "[Auto]", "AppearanceDebounceSeconds = 30", "[MIRIZA Server]", "AllowedEndpoints = " })
                Assert.Contains(key, cfg);
        }
    }
}

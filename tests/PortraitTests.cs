/*
 * Loads the plug-ins once into the test process through a class fixture and checks what the
 * portrait plug-in's startup leaves behind and how F8 treats a preview with nothing drawn. The
 * fixture points the game paths at a temp root and hooks the log before loading, so the Awake
 * lines and files land where the tests look. Lines is locked both where log events add to it and
 * where tests read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The plug-ins loaded once into this process by the host's loader, with every log line kept.</summary>
    public sealed class LoadedPlugins
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "portrait-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Lines = new List<string>();

        public LoadedPlugins()
        {
            // The root must be set before LoadAll so the plug-in's config file and GF4Portraits
            // folder are created under this temp folder.
            Paths.SetRoot(Root);
            BepInEx.Logging.Logger.LogEvent += (level, source, text) => { lock (Lines) Lines.Add(text); };
            PluginLoader.LoadAll(AppContext.BaseDirectory);
        }

        public bool Logged(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
    }

    /// <summary>
    /// xUnit runs the test classes of one collection one at a time, so this class never runs
    /// alongside the others placed in "Game".
    /// </summary>
    [Collection("Game")]
    public class PortraitTests : IClassFixture<LoadedPlugins>
    {
        readonly LoadedPlugins m_host;

        public PortraitTests(LoadedPlugins host) { m_host = host; }

        [Fact]
        public void HostLoadsThePortraitPluginAndItsAwakeSetsUp()
        {
            string root = m_host.Root;
            var lines = m_host.Lines;

            Assert.Contains(PluginLoader.Plugins, p => p.Info.GUID == "miriza.valheim.portraitcapture");
            Assert.True(Directory.Exists(Path.Combine(root, "GF4Portraits")));
            lock (lines)
            {
                Assert.Contains("ElneLia 0.3.3 loaded.", lines);
                Assert.Contains(lines, l => l.StartsWith("MIRIZA session gate allowed endpoints: 203.0.113.10:2456, 192.168.1.151:2456"));
            }
            string cfg = File.ReadAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"));
            // These are the defaults the plug-in writes when no config exists: uploads enabled, a
            // 30 s debounce and an empty key.
            foreach (string key in new[] { "[Upload]", "Enabled = true", "Url = https://", "Key = ", "[Auto]", "AppearanceDebounceSeconds = 30", "[MIRIZA Server]", "AllowedEndpoints = " })
                Assert.Contains(key, cfg);
        }

        [Fact]
        public void F8RejectsABlackPreview()
        {
            // A new RenderTexture here has every pixel zero, so the preview exists but holds only
            // transparent black.
            var go = new GameObject("AzuEPI_PlayerPreviewImg", typeof(RawImage));
            go.GetComponent<RawImage>().texture = new RenderTexture(64, 64, 24);
            try
            {
                Commands.Run("key F8");
                // One 0.02 s frame gives the plug-in a chance to handle the key before the log is
                // checked.
                Program.Frame(0.02f);
                Assert.True(m_host.Logged("AzuEPI preview exists but does not contain a valid visible portrait yet."));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }
    }
}

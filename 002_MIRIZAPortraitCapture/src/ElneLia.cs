/*
 * Captures a player preview render texture as a PNG and saves it under the BepInEx root. When the
 * current multiplayer server matches a configured endpoint list, it also posts the image to a
 * configured HTTP receiver. Update drives everything as a per-frame state machine: a change of the
 * local Player object resets the session, and a throttled gate probe inspects the connected server
 * endpoint by reflection. Once the gate allows the session, an initial capture is awaited; after
 * that, equipped visual gear is fingerprinted, and a change triggers a debounced recapture. F8
 * attempts a capture whatever the gate says, and uploads go to the thread pool only when the gate,
 * config and key permit. Reflection helpers read game members by name, so members that are absent
 * yield null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace MIRIZA.PortraitCapture
{
    /// <summary>
    /// BepInEx creates this component when it loads the plugin; every other method here runs from
    /// the Awake and Update callbacks.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class ElneLia : BaseUnityPlugin
    {
        public const string PluginGuid = "miriza.valheim.portraitcapture";
        public const string PluginName = "ElneLia";
        /// <summary>
        /// Also sent in the User-Agent header built in UploadPortrait.
        /// </summary>
        public const string PluginVersion = "0.3.3";

        private const KeyCode CaptureKey = KeyCode.F8;
        /// <summary>
        /// AzuPreviewImageName is the exact RawImage name tried first when searching for the
        /// preview texture; AzuPreviewName is the root object searched last through
        /// GameObject.Find.
        /// </summary>
        private const string AzuPreviewImageName = "AzuEPI_PlayerPreviewImg";
        private const string AzuPreviewName = "AzuEPI_PlayerPreview";
        /// <summary>
        /// Only the config default; QueueUpload reads the bound Upload/Url value.
        /// </summary>
        private const string DefaultUploadUrl = "https://portraits.example/valheim-portrait/upload";
        /// <summary>
        /// Entries are comma- or semicolon-separated host[:port] items, and port 2456 is assumed
        /// when one is missing.
        /// </summary>
        private const string DefaultAllowedEndpoints = "203.0.113.10:2456,192.168.1.151:2456";
        /// <summary>
        /// These intervals throttle work in Update and are measured against
        /// Time.realtimeSinceStartup: preview searches every 0.25 s, gate probes every 2 s while
        /// the gate is unknown, fingerprint checks every 0.25 s.
        /// </summary>
        private const float PreviewProbeIntervalSeconds = 0.25f;
        private const float SessionGateProbeIntervalSeconds = 2.0f;
        private const float AppearanceProbeIntervalSeconds = 0.25f;

        /// <summary>
        /// Set in Awake to a GF4Portraits folder beneath the BepInEx root; every saved PNG is
        /// written here.
        /// </summary>
        private string _outputDirectory;

        private ConfigEntry<bool> _uploadEnabled;
        private ConfigEntry<string> _uploadUrl;
        private ConfigEntry<string> _uploadKey;
        private ConfigEntry<bool> _autoEnabled;
        private ConfigEntry<float> _appearanceDebounceSeconds;
        private ConfigEntry<string> _allowedEndpoints;

        /// <summary>
        /// The Player this session belongs to; it is compared by reference each frame, so a new or
        /// cleared local player restarts the session.
        /// </summary>
        private Player _sessionPlayer;
        /// <summary>
        /// True between the gate opening and the first successful automatic save; while it is set,
        /// Update waits for the initial portrait and skips appearance monitoring.
        /// </summary>
        private bool _initialPortraitPending;
        /// <summary>
        /// Set only after an initial or F8 capture records a baseline fingerprint, so appearance
        /// changes are always measured from a saved portrait.
        /// </summary>
        private bool _appearanceMonitoringReady;
        /// <summary>
        /// _appearanceDirty marks a fingerprint that differs from the last saved one.
        /// _delayedCapturePending is raised when its debounce expires and cleared once a capture
        /// succeeds or becomes unnecessary.
        /// </summary>
        private bool _appearanceDirty;
        private bool _delayedCapturePending;
        /// <summary>
        /// Realtime at which the debounce expires; -1 means no debounce is running, which Update
        /// tests with &gt;= 0.
        /// </summary>
        private float _captureDueAt = -1.0f;
        private float _nextPreviewProbeAt;
        private float _nextAppearanceProbeAt;
        /// <summary>
        /// Observed is the latest fingerprint seen by polling. Uploaded is the fingerprint recorded
        /// with the last successful local save, and it is set even when the upload was skipped or
        /// later fails.
        /// </summary>
        private string _lastObservedAppearanceFingerprint = "";
        private string _lastUploadedAppearanceFingerprint = "";
        /// <summary>
        /// Allowed is only true while Known is true; Update probes only while Known is false, so a
        /// known result stands until the session restarts.
        /// </summary>
        private bool _gf4SessionAllowed;
        private bool _gf4SessionGateKnown;
        private float _nextSessionGateProbeAt;
        /// <summary>
        /// Summary of the last logged probe, kept so identical unknown results every 2 s are not
        /// logged again.
        /// </summary>
        private string _lastGateSummary = "";
        /// <summary>
        /// Filled in Awake with canonical ip:port strings; IsAllowedEndpoint scans it linearly.
        /// </summary>
        private readonly List<AllowedEndpoint> _resolvedAllowedEndpoints = new List<AllowedEndpoint>();

        /// <summary>
        /// Outcome of one gate probe. Known false means retry later; this covers no ZNet, no
        /// connection, no exposed endpoint, or an exception. Allowed only counts when Known is
        /// true. Endpoint holds the first normalized candidate, for logging.
        /// </summary>
        private sealed class GateProbeResult
        {
            public bool Known;
            public bool Allowed;
            public string Endpoint = "";
            public string Summary = "";
        }

        /// <summary>
        /// Canonical is the ip:port string matched against; Source keeps the raw config entry, so
        /// one hostname resolving to several addresses gives entries that share a Source.
        /// </summary>
        private sealed class AllowedEndpoint
        {
            public string Canonical = "";
            public string Source = "";
        }

        /// <summary>
        /// Snapshot taken when an upload is queued, so the worker thread reads no ConfigEntry
        /// values.
        /// </summary>
        private sealed class UploadJob
        {
            public byte[] Png;
            public string CharacterName;
            public string Url;
            public string Key;
            public string Reason;
        }

        /// <summary>
        /// Runs once at load: it creates the output folder, binds the config entries and resolves
        /// the allowed endpoints. ResolveAllowedEndpoints is called only here, so hostnames are
        /// looked up by blocking DNS at startup, and later edits to AllowedEndpoints are not
        /// re-resolved by this code.
        /// </summary>
        private void Awake()
        {
            _outputDirectory = Path.Combine(Paths.BepInExRootPath, "GF4Portraits");
            // CreateDirectory succeeds without change when the folder already exists.
            Directory.CreateDirectory(_outputDirectory);

            _uploadEnabled = Config.Bind("Upload", "Enabled", true,
                "Upload captured portraits to MIRIZA after local save.");
            _uploadUrl = Config.Bind("Upload", "Url", DefaultUploadUrl,
                "MIRIZA portrait receiver URL.");
            _uploadKey = Config.Bind("Upload", "Key", "",
                "MIRIZA shared portrait upload key. Keep this private.");
            _autoEnabled = Config.Bind("Auto", "Enabled", true,
                "Enable automatic first-session portrait and appearance-change capture.");
            _appearanceDebounceSeconds = Config.Bind("Auto", "AppearanceDebounceSeconds", 30.0f,
                "Seconds of visual-equipment stability required before automatic capture.");
            _allowedEndpoints = Config.Bind("MIRIZA Server", "AllowedEndpoints", DefaultAllowedEndpoints,
                "Comma-separated Valheim server endpoints for which MIRIZA portrait upload/auto-capture is enabled. Hostnames and IPv4 addresses are supported.");

            ResolveAllowedEndpoints();

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            Logger.LogInfo("F8 = force local portrait capture; upload occurs only when the MIRIZA server gate is open.");
            Logger.LogInfo("Auto: MIRIZA session gate + first valid AzuEPI preview + appearance change after debounce.");
            Logger.LogInfo("MIRIZA gate defaults: " + _allowedEndpoints.Value);
            Logger.LogInfo("MIRIZA gate v0.3.3: passive endpoint inspection only; no GetServerIP/GetServerIPCached probes.");
            Logger.LogInfo("Portrait output: " + _outputDirectory);
            // This warning only informs; QueueUpload checks the key again for every portrait.
            if (_uploadEnabled.Value && string.IsNullOrWhiteSpace(_uploadKey.Value))
            {
                Logger.LogWarning("MIRIZA upload is enabled, but Upload/Key is empty. Local capture will work; upload will be skipped until the key is configured.");
            }
        }

        /// <summary>
        /// Order matters. The session change is handled first, so stale state is cleared before
        /// probing. F8 runs before the automatic guard, so manual capture works without a player or
        /// an open gate. A pending initial capture blocks appearance monitoring until it succeeds.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Compares raw references, so a new Player after joining a world, or m_localPlayer
            // becoming null, starts a new session and resets all state.
            if (!object.ReferenceEquals(player, _sessionPlayer))
            {
                BeginSession(player);
            }

            // realtimeSinceStartup keeps advancing while the game is paused or time-scaled, so
            // throttles and the debounce run in wall-clock seconds.
            float now = Time.realtimeSinceStartup;

            // Requires a player and an unknown gate, and runs at most every 2 s; once a probe
            // returns a known result, probing stops for the session.
            if (player != null && !_gf4SessionGateKnown && now >= _nextSessionGateProbeAt)
            {
                _nextSessionGateProbeAt = now + SessionGateProbeIntervalSeconds;
                UpdateSessionGate(player);
            }

            if (Input.GetKeyDown(CaptureKey))
            {
                try
                {
                    ForceManualCapture(player);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Portrait capture failed: " + ex);
                }
            }

            // Automatic capture needs a player, Auto/Enabled and an allowed gate;
            // _gf4SessionAllowed is only true after a known, matching probe.
            if (player == null || !_autoEnabled.Value || !_gf4SessionAllowed) return;

            if (_initialPortraitPending)
            {
                // Returning here keeps appearance polling off until the baseline portrait exists.
                ProbeInitialPortrait(player, now);
                return;
            }

            // Stays false after arming until ProbeInitialPortrait succeeds.
            if (!_appearanceMonitoringReady) return;

            if (now >= _nextAppearanceProbeAt)
            {
                _nextAppearanceProbeAt = now + AppearanceProbeIntervalSeconds;
                DetectAppearanceChange(player, now);
            }

            // Debounce expiry. For example, a change at t=100 with the 30 s default sets
            // _captureDueAt to 130; on the first frame with now >= 130 the capture becomes
            // pending, and the due time is reset to -1 so this fires once.
            if (_appearanceDirty && _captureDueAt >= 0.0f && now >= _captureDueAt)
            {
                _captureDueAt = -1.0f;
                _delayedCapturePending = true;
                Logger.LogInfo("Appearance debounce complete. Waiting for one valid visible AzuEPI preview.");
            }

            // The preview search retries every 0.25 s until a visible preview gives a non-blank
            // image. A further appearance change in between clears the pending flag and restarts
            // the debounce.
            if (_delayedCapturePending && now >= _nextPreviewProbeAt)
            {
                _nextPreviewProbeAt = now + PreviewProbeIntervalSeconds;
                TryCompleteDelayedAppearanceCapture(player);
            }
        }

        /// <summary>
        /// Clears every per-session flag, fingerprint and timer, the gate included, so a new player
        /// must pass a fresh endpoint check. Zeroed timers let the first probes run on the next
        /// eligible frame.
        /// </summary>
        private void BeginSession(Player player)
        {
            _sessionPlayer = player;
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
            _nextPreviewProbeAt = 0.0f;
            _nextAppearanceProbeAt = 0.0f;
            _lastObservedAppearanceFingerprint = "";
            _lastUploadedAppearanceFingerprint = "";
            _gf4SessionAllowed = false;
            _gf4SessionGateKnown = false;
            _nextSessionGateProbeAt = 0.0f;
            _lastGateSummary = "";
            _initialPortraitPending = false;
            _appearanceMonitoringReady = false;

            // A null player, as when leaving a world, only clears state; nothing is armed.
            if (player == null) return;

            string characterName = GetCurrentCharacterName();
            Logger.LogInfo("Portrait session started" + (string.IsNullOrWhiteSpace(characterName) ? "." : (" for character: " + characterName)) + ". Waiting for MIRIZA server endpoint verification; no login-time capture will be made.");
        }

        /// <summary>
        /// Applies one probe to the gate fields. An unknown result clears the gate and disarms
        /// capture, logging only when the summary text changes. A known result records allowed or
        /// denied, and arms capture on a transition to allowed. Update calls this only while the
        /// gate is unknown, so _gf4SessionAllowed is false on entry from there.
        /// </summary>
        private void UpdateSessionGate(Player player)
        {
            GateProbeResult probe = ProbeCurrentServerEndpoint();
            if (!probe.Known)
            {
                // Lets a known gate drop back to unknown, and otherwise suppresses repeats of the
                // same message from the 2 s retries.
                if (_gf4SessionGateKnown || !string.Equals(_lastGateSummary, probe.Summary, StringComparison.Ordinal))
                {
                    _gf4SessionGateKnown = false;
                    _gf4SessionAllowed = false;
                    _lastGateSummary = probe.Summary;
                    DisarmAutomaticCapture();
                    Logger.LogInfo("MIRIZA session gate: waiting/unknown | " + probe.Summary);
                }
                return;
            }

            bool wasAllowed = _gf4SessionAllowed;
            bool changedState = !_gf4SessionGateKnown || wasAllowed != probe.Allowed;
            bool changedSummary = !string.Equals(_lastGateSummary, probe.Summary, StringComparison.Ordinal);
            _gf4SessionGateKnown = true;
            _gf4SessionAllowed = probe.Allowed;
            _lastGateSummary = probe.Summary;

            if (changedState || changedSummary)
            {
                Logger.LogInfo("MIRIZA session gate: connected=" + probe.Endpoint + " | allowed=" + (probe.Allowed ? "true" : "false") + " | " + probe.Summary);
            }

            // Arming only on a false-to-true transition keeps a repeated allowed result from
            // resetting fingerprints and pending captures.
            if (probe.Allowed && !wasAllowed)
            {
                ArmAutomaticCaptureForMiriza(player);
            }
            else if (!probe.Allowed && wasAllowed)
            {
                DisarmAutomaticCapture();
            }
        }

        /// <summary>
        /// Resets fingerprints and pending work, then waits for the first visible preview as the
        /// session baseline if Auto/Enabled is on. The capture itself happens later in
        /// ProbeInitialPortrait.
        /// </summary>
        private void ArmAutomaticCaptureForMiriza(Player player)
        {
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
            _nextPreviewProbeAt = 0.0f;
            _nextAppearanceProbeAt = 0.0f;
            _lastObservedAppearanceFingerprint = "";
            _lastUploadedAppearanceFingerprint = "";

            if (_autoEnabled.Value)
            {
                _initialPortraitPending = true;
                _appearanceMonitoringReady = false;
                Logger.LogInfo("MIRIZA endpoint verified. Waiting for the first valid visible AzuEPI preview; no login-time capture will be made.");
            }
            else
            {
                _initialPortraitPending = false;
                _appearanceMonitoringReady = false;
                Logger.LogInfo("MIRIZA endpoint verified. Automatic portrait capture is disabled by config.");
            }
        }

        /// <summary>
        /// Stops all automatic work but keeps the fingerprints; F8 capture and its local save are
        /// unaffected.
        /// </summary>
        private void DisarmAutomaticCapture()
        {
            _initialPortraitPending = false;
            _appearanceMonitoringReady = false;
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
        }

        /// <summary>
        /// Decides the gate from game state read by reflection. No ZNet or no connection gives
        /// unknown, and a process that is itself the server is known but denied. A client
        /// connection is allowed when any candidate normalizes to an ip:port listed in
        /// _resolvedAllowedEndpoints. Any exception becomes an unknown result carrying its message,
        /// so the probe is retried 2 s later.
        /// </summary>
        private GateProbeResult ProbeCurrentServerEndpoint()
        {
            GateProbeResult result = new GateProbeResult();
            try
            {
                ZNet znet = ZNet.instance;
                if (znet == null)
                {
                    result.Summary = "ZNet unavailable";
                    return result;
                }

                // Local and self-hosted worlds are never allowed, so they get no automatic capture
                // and no upload.
                if (znet.IsServer())
                {
                    result.Known = true;
                    result.Allowed = false;
                    result.Endpoint = "local/server";
                    result.Summary = "single-player/local host or server process";
                    return result;
                }

                // The status is read by reflection and compared as text, so a value whose string
                // form is Connected matches. A missing member or null result gives an empty status
                // and an unknown result.
                object statusValue = InvokeStaticNoArgMember(typeof(ZNet), "GetConnectionStatus");
                string status = statusValue == null ? "" : statusValue.ToString();
                if (!string.Equals(status, "Connected", StringComparison.OrdinalIgnoreCase))
                {
                    result.Summary = "connection status=" + (status.Length == 0 ? "unknown" : status);
                    return result;
                }

                List<string> candidates = CollectServerEndpointCandidates(znet);
                if (candidates.Count == 0)
                {
                    result.Summary = "connected, but endpoint not exposed yet";
                    return result;
                }

                for (int i = 0; i < candidates.Count; i++)
                {
                    string normalized;
                    // Hostnames and values without a port fail normalization and are skipped; only
                    // IPv4 ip:port text can match.
                    if (!TryNormalizeEndpoint(candidates[i], out normalized)) continue;

                    // The first normalizable candidate is kept for logging even when a later one
                    // is the match.
                    if (result.Endpoint.Length == 0) result.Endpoint = normalized;
                    if (IsAllowedEndpoint(normalized))
                    {
                        result.Known = true;
                        result.Allowed = true;
                        result.Endpoint = normalized;
                        result.Summary = "endpoint matches MIRIZA config";
                        return result;
                    }
                }

                result.Known = true;
                result.Allowed = false;
                // If nothing normalized, the raw first candidate is reported so the log still
                // shows what was seen.
                result.Endpoint = result.Endpoint.Length == 0 ? candidates[0] : result.Endpoint;
                result.Summary = "endpoint does not match MIRIZA config";
                return result;
            }
            catch (Exception ex)
            {
                result.Summary = "gate probe error: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Gathers possible server endpoint strings from the server peer's socket and from static
        /// ZNet members, all by name through reflection. Members absent at runtime contribute
        /// nothing. AddCandidate keeps first-seen order and drops duplicates.
        /// </summary>
        private List<string> CollectServerEndpointCandidates(ZNet znet)
        {
            List<string> values = new List<string>();

            // A null peer or socket passes null on through ReadMember and TryInvokeNoArgMember, so
            // these calls then add nothing instead of throwing.
            object peer = TryInvokeNoArgMember(znet, "GetServerPeer");
            object socket = ReadMember(peer, "m_socket");
            AddCandidate(values, TryInvokeNoArgMember(socket, "GetEndPointString"));
            AddCandidate(values, TryInvokeNoArgMember(socket, "GetEndPoint"));
            AddCandidate(values, TryInvokeNoArgMember(socket, "GetIP"));
            AddCandidate(values, TryInvokeNoArgMember(socket, "GetHostName"));

            AddCandidate(values, ReadStaticMember(typeof(ZNet), "m_serverIP"));
            AddCandidate(values, ReadStaticMember(typeof(ZNet), "m_serverHost"));
            AddCandidate(values, ReadStaticMember(typeof(ZNet), "m_serverIPAddr"));
            AddCandidate(values, InvokeStaticNoArgMember(typeof(ZNet), "GetServerString"));

            // Port from m_serverPort, or from m_serverHostPort when that is blank; used only to
            // complete candidates that have a host but no port.
            object portValue = ReadStaticMember(typeof(ZNet), "m_serverPort");
            object hostPortValue = ReadStaticMember(typeof(ZNet), "m_serverHostPort");
            string portCandidate = ObjectToInvariantString(portValue);
            if (string.IsNullOrWhiteSpace(portCandidate)) portCandidate = ObjectToInvariantString(hostPortValue);
            if (!string.IsNullOrWhiteSpace(portCandidate))
            {
                // Bounding by baseCount keeps the loop from revisiting entries it appends. For
                // example, a bare dotted-quad candidate with a stored port of 2456 adds the same
                // quad with :2456 appended, which TryNormalizeEndpoint can then accept.
                int baseCount = values.Count;
                for (int i = 0; i < baseCount; i++)
                {
                    string host;
                    int port;
                    if (TryExtractHostAndPort(values[i], out host, out port) && port <= 0)
                    {
                        values.Add(host + ":" + portCandidate.Trim());
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Converts with invariant culture and trims, then skips blank text and case-insensitive
        /// duplicates.
        /// </summary>
        private static void AddCandidate(List<string> values, object value)
        {
            string text = ObjectToInvariantString(value);
            if (string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], text, StringComparison.OrdinalIgnoreCase)) return;
            }
            values.Add(text);
        }

        /// <summary>
        /// Plain text comparison, so both sides must already be in the ip:port form produced by
        /// TryNormalizeEndpoint and AddAllowedEndpoint.
        /// </summary>
        private bool IsAllowedEndpoint(string normalizedEndpoint)
        {
            for (int i = 0; i < _resolvedAllowedEndpoints.Count; i++)
            {
                AllowedEndpoint allowed = _resolvedAllowedEndpoints[i];
                if (string.Equals(normalizedEndpoint, allowed.Canonical, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the AllowedEndpoints text into canonical ip:port entries. IP literals are kept as
        /// parsed, and hostnames are resolved through DNS, keeping only IPv4 results. Invalid or
        /// unresolvable entries are logged and skipped, and an empty result means no session is
        /// ever allowed.
        /// </summary>
        private void ResolveAllowedEndpoints()
        {
            _resolvedAllowedEndpoints.Clear();
            string raw = _allowedEndpoints.Value == null ? "" : _allowedEndpoints.Value;
            // Commas and semicolons both separate entries; empty pieces are dropped, and
            // TryExtractHostAndPort trims each one.
            string[] entries = raw.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < entries.Length; i++)
            {
                string host;
                int port;
                if (!TryExtractHostAndPort(entries[i], out host, out port) || string.IsNullOrWhiteSpace(host))
                {
                    Logger.LogWarning("MIRIZA gate ignored invalid AllowedEndpoints entry: " + entries[i]);
                    continue;
                }

                // An entry with no port, or with port 0, defaults to 2456.
                if (port <= 0) port = 2456;
                IPAddress parsedIp;
                // Writing out the parsed address gives the same text form that
                // TryNormalizeEndpoint produces for candidates.
                if (IPAddress.TryParse(host, out parsedIp))
                {
                    AddAllowedEndpoint(parsedIp.ToString(), port, entries[i]);
                    continue;
                }

                try
                {
                    // Blocking lookup; each IPv4 address returned becomes its own allowed entry
                    // with the same port.
                    IPAddress[] addresses = Dns.GetHostAddresses(host);
                    bool ipv4Found = false;
                    for (int j = 0; j < addresses.Length; j++)
                    {
                        if (addresses[j].AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        AddAllowedEndpoint(addresses[j].ToString(), port, entries[i]);
                        ipv4Found = true;
                    }
                    if (!ipv4Found)
                    {
                        Logger.LogWarning("MIRIZA gate hostname resolved without IPv4 address: " + host);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("MIRIZA gate could not resolve " + host + ": " + ex.Message);
                }
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _resolvedAllowedEndpoints.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(_resolvedAllowedEndpoints[i].Canonical);
            }
            Logger.LogInfo("MIRIZA session gate allowed endpoints: " + (sb.Length == 0 ? "<none resolved>" : sb.ToString()));
        }

        /// <summary>
        /// Builds host:port with an invariant-culture port and skips duplicates, so a hostname
        /// resolving to an IP that is already listed adds nothing.
        /// </summary>
        private void AddAllowedEndpoint(string host, int port, string source)
        {
            string canonical = host.Trim() + ":" + port.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < _resolvedAllowedEndpoints.Count; i++)
            {
                if (string.Equals(_resolvedAllowedEndpoints[i].Canonical, canonical, StringComparison.OrdinalIgnoreCase)) return;
            }
            AllowedEndpoint allowed = new AllowedEndpoint();
            allowed.Canonical = canonical;
            allowed.Source = source == null ? "" : source.Trim();
            _resolvedAllowedEndpoints.Add(allowed);
        }

        /// <summary>
        /// Accepts only an IPv4 literal with a positive port and returns it as ip:port. IPv4-mapped
        /// IPv6 is converted first so it equals its plain IPv4 form; hostnames and other IPv6
        /// addresses are rejected.
        /// </summary>
        private static bool TryNormalizeEndpoint(string value, out string normalized)
        {
            normalized = "";
            string host;
            int port;
            if (!TryExtractHostAndPort(value, out host, out port)) return false;
            if (port <= 0) return false;

            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip)) return false;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;

            normalized = ip.ToString() + ":" + port.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private static bool TryExtractHostAndPort(string value, out string host, out int port)
        {
            host = "";
            port = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;

            string text = value.Trim();

            Match match = Regex.Match(text, @"(?<!\d)(?<ip>(?:\d{1,3}\.){3}\d{1,3})(?::(?<port>\d{1,5}))?");
            if (match.Success)
            {
                host = match.Groups["ip"].Value;
                if (match.Groups["port"].Success)
                {
                    // A failed parse leaves port at 0, which callers treat as no port.
                    int.TryParse(match.Groups["port"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
                }
                return true;
            }

            string working = text;
            int slash = working.LastIndexOf('/');
            if (slash >= 0 && slash < working.Length - 1) working = working.Substring(slash + 1);
            working = working.Trim().Trim(new char[] { '[', ']' });

            int colon = working.LastIndexOf(':');
            if (colon > 0 && colon < working.Length - 1)
            {
                int parsedPort;
                if (int.TryParse(working.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort))
                {
                    host = working.Substring(0, colon).Trim();
                    port = parsedPort;
                    return host.Length > 0;
                }
            }

            // A dotted name without spaces is returned with port 0; the dot must come after the
            // first character, and anything else fails.
            if (working.IndexOf('.') > 0 && working.IndexOf(' ') < 0)
            {
                host = working;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invariant culture keeps numbers free of locale separators; if conversion throws, the
        /// object's own ToString is used.
        /// </summary>
        private static string ObjectToInvariantString(object value)
        {
            if (value == null) return "";
            try
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            catch
            {
                return value.ToString() ?? "";
            }
        }

        /// <summary>
        /// Wraps InvokeNoArgMember so that a throwing member yields null; used for the peer and
        /// socket calls, any of which may be absent.
        /// </summary>
        private static object TryInvokeNoArgMember(object owner, string methodName)
        {
            try
            {
                return InvokeNoArgMember(owner, methodName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up a parameterless static method declared on the given type, public or not;
        /// absence or any exception returns null.
        /// </summary>
        private static object InvokeStaticNoArgMember(Type type, string methodName)
        {
            if (type == null) return null;
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            System.Reflection.MethodInfo method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
            if (method == null) return null;
            try
            {
                return method.Invoke(null, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries a static field first, then a non-indexed static property; a failure while reading
        /// returns null.
        /// </summary>
        private static object ReadStaticMember(Type type, string memberName)
        {
            if (type == null) return null;
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            System.Reflection.FieldInfo field = type.GetField(memberName, flags);
            if (field != null)
            {
                try { return field.GetValue(null); }
                catch { return null; }
            }
            System.Reflection.PropertyInfo property = type.GetProperty(memberName, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try { return property.GetValue(null, null); }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Attempts the session's baseline portrait every 0.25 s. A missing or hidden preview, a
        /// blank image or a failed save leaves _initialPortraitPending set for the next try. On
        /// success the current fingerprint becomes both observed and uploaded, and appearance
        /// polling starts one interval later.
        /// </summary>
        private void ProbeInitialPortrait(Player player, float now)
        {
            if (now < _nextPreviewProbeAt) return;
            _nextPreviewProbeAt = now + PreviewProbeIntervalSeconds;

            // Passing true requires the preview to be active in the hierarchy, so a hidden UI is
            // not captured.
            RenderTexture renderTexture = FindAzuPreviewRenderTexture(true);
            if (renderTexture == null) return;

            byte[] png;
            if (!TryRenderTextureToPng(renderTexture, out png)) return;

            string characterName = GetCurrentCharacterName();
            if (!SaveAndQueuePortrait(png, renderTexture, characterName, "AUTO INITIAL")) return;

            string fingerprint = ComputeAppearanceFingerprint(player);
            _lastObservedAppearanceFingerprint = fingerprint;
            _lastUploadedAppearanceFingerprint = fingerprint;
            _initialPortraitPending = false;
            _appearanceMonitoringReady = true;
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
            _nextAppearanceProbeAt = now + AppearanceProbeIntervalSeconds;
            Logger.LogInfo("AUTO INITIAL PORTRAIT PASS. Appearance monitoring is now armed.");
        }

        /// <summary>
        /// Accepts a preview that is not visible but still rejects blank pixels, and the upload
        /// stays gated by QueueUpload. A successful capture replaces the baseline fingerprint and
        /// cancels any pending initial or debounced capture. Monitoring is enabled only with a
        /// player, and Update still needs an allowed gate before it uses it.
        /// </summary>
        private void ForceManualCapture(Player player)
        {
            Logger.LogInfo("F8 pressed. Force-capturing AzuEPI Player Preview...");

            RenderTexture renderTexture = FindAzuPreviewRenderTexture(false);
            if (renderTexture == null)
            {
                Logger.LogWarning("AzuEPI preview RenderTexture was not found. Open the inventory and make sure Player Preview has been initialized, then press F8 again.");
                return;
            }

            byte[] png;
            if (!TryRenderTextureToPng(renderTexture, out png))
            {
                Logger.LogWarning("AzuEPI preview exists but does not contain a valid visible portrait yet. Open the inventory and try F8 again.");
                return;
            }

            string characterName = GetCurrentCharacterName();
            if (!SaveAndQueuePortrait(png, renderTexture, characterName, "F8 MANUAL")) return;

            if (player != null)
            {
                string fingerprint = ComputeAppearanceFingerprint(player);
                _lastObservedAppearanceFingerprint = fingerprint;
                _lastUploadedAppearanceFingerprint = fingerprint;
            }
            _initialPortraitPending = false;
            _appearanceMonitoringReady = (player != null);
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
            Logger.LogInfo("F8 PORTRAIT PASS. Pending automatic capture state cleared.");
        }

        /// <summary>
        /// The first call after a reset only records a baseline. After that, a different
        /// fingerprint restarts the debounce from now, so repeated gear swaps keep pushing the
        /// capture back. Returning to the saved fingerprint cancels the pending capture. A setting
        /// of 0 becomes a 1 s debounce through the max; 30 stays 30 s.
        /// </summary>
        private void DetectAppearanceChange(Player player, float now)
        {
            string fingerprint = ComputeAppearanceFingerprint(player);
            if (string.IsNullOrEmpty(_lastObservedAppearanceFingerprint))
            {
                _lastObservedAppearanceFingerprint = fingerprint;
                return;
            }
            if (string.Equals(fingerprint, _lastObservedAppearanceFingerprint, StringComparison.Ordinal)) return;

            _lastObservedAppearanceFingerprint = fingerprint;
            if (string.Equals(fingerprint, _lastUploadedAppearanceFingerprint, StringComparison.Ordinal))
            {
                _appearanceDirty = false;
                _delayedCapturePending = false;
                _captureDueAt = -1.0f;
                Logger.LogInfo("Appearance returned to the last uploaded fingerprint; automatic upload cancelled.");
                return;
            }

            float debounce = Mathf.Max(1.0f, _appearanceDebounceSeconds.Value);
            _appearanceDirty = true;
            _delayedCapturePending = false;
            _captureDueAt = now + debounce;
            Logger.LogInfo("Visual appearance changed. Automatic portrait debounce restarted: " + debounce.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
        }

        /// <summary>
        /// Rechecks the fingerprint just before capturing, so a change that was reverted during the
        /// debounce produces no portrait. If no visible, non-blank preview exists, the pending flag
        /// stays set and Update retries every 0.25 s.
        /// </summary>
        private void TryCompleteDelayedAppearanceCapture(Player player)
        {
            string fingerprint = ComputeAppearanceFingerprint(player);
            if (string.Equals(fingerprint, _lastUploadedAppearanceFingerprint, StringComparison.Ordinal))
            {
                _appearanceDirty = false;
                _delayedCapturePending = false;
                Logger.LogInfo("Delayed portrait skipped: visual fingerprint already matches the uploaded portrait.");
                return;
            }

            RenderTexture renderTexture = FindAzuPreviewRenderTexture(true);
            if (renderTexture == null) return;

            byte[] png;
            if (!TryRenderTextureToPng(renderTexture, out png)) return;

            string characterName = GetCurrentCharacterName();
            if (!SaveAndQueuePortrait(png, renderTexture, characterName, "AUTO APPEARANCE")) return;

            // The stored fingerprint is the one computed before the capture, so a change made
            // between the check and the save shows up as a new change on the next poll.
            _lastObservedAppearanceFingerprint = fingerprint;
            _lastUploadedAppearanceFingerprint = fingerprint;
            _appearanceDirty = false;
            _delayedCapturePending = false;
            _captureDueAt = -1.0f;
            Logger.LogInfo("AUTO APPEARANCE PORTRAIT PASS.");
        }

        /// <summary>
        /// Writes the PNG first and returns false only when that write fails. A missing character
        /// name skips the upload but still counts as success, so callers advance their state after
        /// any local save.
        /// </summary>
        private bool SaveAndQueuePortrait(byte[] png, RenderTexture renderTexture, string characterName, string reason)
        {
            string localStem = MakeLocalFileStem(characterName);
            // Uses local time to the second, so two captures for the same character within one
            // second get the same name and WriteAllBytes replaces the earlier file.
            string localFileName = "MIRIZA_portrait_" + localStem + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
            string localPath = Path.Combine(_outputDirectory, localFileName);

            try
            {
                File.WriteAllBytes(localPath, png);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Portrait local save failed: " + ex.Message);
                return false;
            }

            Logger.LogInfo("PORTRAIT LOCAL PASS [" + reason + "]: " + localPath + " (" + renderTexture.width + "x" + renderTexture.height + ", " + png.Length + " bytes)");

            if (string.IsNullOrWhiteSpace(characterName))
            {
                Logger.LogWarning("Portrait upload skipped: current Valheim character name is unavailable.");
                return true;
            }

            QueueUpload(png, characterName, reason);
            return true;
        }

        /// <summary>
        /// Reads and trims the current local player's name; no player, a null name or an exception
        /// gives an empty string.
        /// </summary>
        private string GetCurrentCharacterName()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return "";
                string name = player.GetPlayerName();
                return name == null ? "" : name.Trim();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not read current character name: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Checks, in order, the session gate, Upload/Enabled, a non-empty trimmed key and a
        /// non-empty trimmed URL, logging which one stopped the upload. When all pass, the request
        /// goes to the thread pool so it does not block the frame.
        /// </summary>
        private void QueueUpload(byte[] png, string characterName, string reason)
        {
            if (!_gf4SessionAllowed)
            {
                Logger.LogInfo("Portrait upload skipped [" + reason + "]: current session is not an allowed MIRIZA Valheim endpoint. Local PNG kept.");
                return;
            }

            if (!_uploadEnabled.Value)
            {
                Logger.LogInfo("Portrait upload disabled by config. Local PNG kept.");
                return;
            }

            string key = _uploadKey.Value == null ? "" : _uploadKey.Value.Trim();
            if (key.Length == 0)
            {
                Logger.LogWarning("Portrait upload skipped: Upload/Key is empty. Local PNG kept.");
                return;
            }

            string url = _uploadUrl.Value == null ? "" : _uploadUrl.Value.Trim();
            if (url.Length == 0)
            {
                Logger.LogWarning("Portrait upload skipped: Upload/Url is empty. Local PNG kept.");
                return;
            }

            UploadJob job = new UploadJob();
            job.Png = png;
            job.CharacterName = characterName;
            job.Url = url;
            job.Key = key;
            job.Reason = reason;

            Logger.LogInfo("MIRIZA upload queued [" + reason + "] for character: " + characterName);
            // The job carries copies of the key and URL taken now, so later setting changes do not
            // affect an upload already queued.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                UploadPortrait((UploadJob)state);
            }, job);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It sends the PNG bytes as a raw image/png POST body, with
        /// the key and character name in headers and 15 s timeouts. The outcome is only logged; the
        /// local file exists either way and nothing is retried.
        /// </summary>
        private void UploadPortrait(UploadJob job)
        {
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)WebRequest.Create(job.Url);
                request.Method = "POST";
                request.ContentType = "image/png";
                request.ContentLength = job.Png.Length;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = PluginName.Replace(" ", "") + "/" + PluginVersion;
                request.Headers["X-MIRIZA-Upload-Key"] = job.Key;
                // EscapeDataString keeps names with spaces or non-ASCII characters valid as header
                // text.
                request.Headers["X-MIRIZA-Character"] = Uri.EscapeDataString(job.CharacterName);

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(job.Png, 0, job.Png.Length);
                }

                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    string responseText = reader.ReadToEnd();
                    Logger.LogInfo("PORTRAIT HTTPS UPLOAD PASS [" + job.Reason + "]: " + ((int)response.StatusCode).ToString() + " " + response.StatusDescription + " | character=" + job.CharacterName + " | response=" + responseText);
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest reports non-success status codes as WebException; any response
                // body is read for the log, and errors while reading it are ignored.
                string responseText = "";
                try
                {
                    System.Net.HttpWebResponse response = ex.Response as System.Net.HttpWebResponse;
                    if (response != null)
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            responseText = reader.ReadToEnd();
                        }
                    }
                }
                catch { }

                Logger.LogWarning("Portrait upload failed [" + job.Reason + "] for " + job.CharacterName + ": " + ex.Message + (responseText.Length > 0 ? " | response=" + responseText : "") + ". Local PNG kept.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Portrait upload failed [" + job.Reason + "] for " + job.CharacterName + ": " + ex.Message + ". Local PNG kept.");
            }
        }

        /// <summary>
        /// Searches loaded RawImages, then cameras, then a named root object. Among RawImages, a
        /// name matching the preview constants returns at once, and any other Preview-named one is
        /// held as a fallback. Resources.FindObjectsOfTypeAll also returns inactive objects, which
        /// is why requireVisible checks active state.
        /// </summary>
        private RenderTexture FindAzuPreviewRenderTexture(bool requireVisible)
        {
            RawImage[] images = Resources.FindObjectsOfTypeAll<RawImage>();
            RawImage best = null;
            for (int i = 0; i < images.Length; i++)
            {
                RawImage image = images[i];
                if (image == null) continue;

                if (requireVisible && (!image.isActiveAndEnabled || image.gameObject == null || !image.gameObject.activeInHierarchy)) continue;

                RenderTexture texture = image.texture as RenderTexture;
                if (texture == null) continue;

                string objectName = image.gameObject != null ? image.gameObject.name : image.name;
                if (string.Equals(objectName, AzuPreviewImageName, StringComparison.OrdinalIgnoreCase)) return texture;
                if (!string.IsNullOrEmpty(objectName) && objectName.IndexOf("AzuEPI", StringComparison.OrdinalIgnoreCase) >= 0 && objectName.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) return texture;
                // Only the first Preview-named image is kept, and a later exact match still wins
                // because those checks return immediately.
                if (best == null && !string.IsNullOrEmpty(objectName) && objectName.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) best = image;
            }

            if (best != null) return best.texture as RenderTexture;

            Camera[] cameras = Resources.FindObjectsOfTypeAll<Camera>();
            Camera bestCamera = null;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera camera = cameras[i];
                if (camera == null || camera.targetTexture == null) continue;

                if (requireVisible && (!camera.isActiveAndEnabled || camera.gameObject == null || !camera.gameObject.activeInHierarchy)) continue;

                string objectName = camera.gameObject != null ? camera.gameObject.name : camera.name;
                if (!string.IsNullOrEmpty(objectName) && objectName.IndexOf("AzuEPI", StringComparison.OrdinalIgnoreCase) >= 0 && objectName.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) return camera.targetTexture;
                if (bestCamera == null && !string.IsNullOrEmpty(objectName) && objectName.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) bestCamera = camera;
            }
            if (bestCamera != null) return bestCamera.targetTexture;

            // GameObject.Find only finds active objects; its child camera is searched including
            // inactive ones and is then filtered by requireVisible.
            GameObject previewRoot = GameObject.Find(AzuPreviewName);
            if (previewRoot != null)
            {
                Camera camera = previewRoot.GetComponentInChildren<Camera>(true);
                if (camera != null && camera.targetTexture != null && (!requireVisible || (camera.isActiveAndEnabled && camera.gameObject.activeInHierarchy))) return camera.targetTexture;
            }

            return null;
        }

        /// <summary>
        /// Copies the render texture into a temporary RGBA32 texture through RenderTexture.active,
        /// rejects images without visible pixels, and encodes a PNG. The finally block restores the
        /// previous active target and destroys the temporary texture on every path, including the
        /// early false return.
        /// </summary>
        private static bool TryRenderTextureToPng(RenderTexture source, out byte[] png)
        {
            png = null;
            if (source == null || source.width <= 0 || source.height <= 0) return false;

            RenderTexture oldActive = RenderTexture.active;
            Texture2D texture = null;
            try
            {
                RenderTexture.active = source;
                texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                texture.Apply(false, false);

                Color32[] pixels = texture.GetPixels32();
                if (!ContainsVisiblePortraitPixels(pixels)) return false;

                png = texture.EncodeToPNG();
                // An encoding of 32 bytes or fewer counts as failure.
                return png != null && png.Length > 32;
            }
            finally
            {
                RenderTexture.active = oldActive;
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Samples about 4096 evenly spaced pixels and passes once four have alpha above 12 and two
        /// of those have an RGB sum above 24. A 512x512 texture has 262144 pixels, so the step is
        /// 64; a 32x32 texture gives step 1 and checks every pixel. A fully transparent or fully
        /// black image fails.
        /// </summary>
        private static bool ContainsVisiblePortraitPixels(Color32[] pixels)
        {
            if (pixels == null || pixels.Length == 0) return false;
            int step = Math.Max(1, pixels.Length / 4096);
            int alphaCount = 0;
            int colorCount = 0;
            for (int i = 0; i < pixels.Length; i += step)
            {
                Color32 c = pixels[i];
                if (c.a <= 12) continue;
                alphaCount++;
                if (c.r + c.g + c.b > 24) colorCount++;
                if (alphaCount >= 4 && colorCount >= 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a string from equipped items of visual gear types, each written as
        /// type:prefab;name;quality;variant. The parts are sorted ordinally, giving
        /// GF4V032|Chest:...|Helmet:...|, so equip order does not matter. Any exception gives a
        /// fallback built only from the character name, which stays the same across gear changes
        /// while the failure lasts.
        /// </summary>
        private string ComputeAppearanceFingerprint(Player player)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("GF4V032|");

                // Both calls are made by name; a null at either step leaves the item list empty
                // and returns the bare prefix.
                object inventory = InvokeNoArgMember(player, "GetInventory");
                object equippedObject = InvokeNoArgMember(inventory, "GetEquippedItems");
                IEnumerable equippedItems = equippedObject as IEnumerable;
                List<string> equippedParts = new List<string>();

                if (equippedItems != null)
                {
                    foreach (object item in equippedItems)
                    {
                        if (item == null) continue;
                        object shared = ReadMember(item, "m_shared");
                        object itemTypeValue = ReadMember(shared, "m_itemType");
                        // The text form of the item type is what IsVisualEquipmentType compares,
                        // so types it does not list never affect the fingerprint.
                        string itemType = itemTypeValue == null ? "" : Convert.ToString(itemTypeValue, CultureInfo.InvariantCulture);
                        if (!IsVisualEquipmentType(itemType)) continue;

                        StringBuilder part = new StringBuilder();
                        part.Append(itemType);
                        part.Append(':');

                        object dropPrefab = ReadMember(item, "m_dropPrefab");
                        object prefabName = ReadMember(dropPrefab, "name");
                        object sharedName = ReadMember(shared, "m_name");
                        object quality = ReadMember(item, "m_quality");
                        object variant = ReadMember(item, "m_variant");

                        part.Append(prefabName == null ? "<noprefab>" : Convert.ToString(prefabName, CultureInfo.InvariantCulture));
                        part.Append(';');
                        part.Append(sharedName == null ? "<noname>" : Convert.ToString(sharedName, CultureInfo.InvariantCulture));
                        part.Append(';');
                        part.Append(quality == null ? "<noquality>" : Convert.ToString(quality, CultureInfo.InvariantCulture));
                        part.Append(';');
                        part.Append(variant == null ? "<novariant>" : Convert.ToString(variant, CultureInfo.InvariantCulture));

                        equippedParts.Add(part.ToString());
                    }
                }

                equippedParts.Sort(StringComparer.Ordinal);
                for (int i = 0; i < equippedParts.Count; i++)
                {
                    sb.Append(equippedParts[i]);
                    sb.Append('|');
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Appearance fingerprint fallback used: " + ex.Message);
                return "GF4V032|fallback|" + GetCurrentCharacterName();
            }
        }

        /// <summary>
        /// Case-insensitive match against seven type names; anything else, including an empty
        /// string, is excluded.
        /// </summary>
        private static bool IsVisualEquipmentType(string itemType)
        {
            if (string.IsNullOrEmpty(itemType)) return false;
            return string.Equals(itemType, "Helmet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Chest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Legs", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Shoulder", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Utility", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Hands", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemType, "Customization", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes memberName=value| for one member read by reflection, formatting the value through
        /// AppendFingerprintValue.
        /// </summary>
        private static void AppendFingerprintMember(StringBuilder sb, object owner, string memberName)
        {
            sb.Append(memberName);
            sb.Append('=');
            object value = ReadMember(owner, memberName);
            AppendFingerprintValue(sb, value);
            sb.Append('|');
        }

        /// <summary>
        /// Formats simple values with invariant culture and Unity objects by name, or by type name
        /// when the name is null. Item data objects are written as prefab, shared name, quality and
        /// variant, and anything else by ToString. Nested types show a plus sign in FullName, which
        /// the ItemDrop+ItemData check relies on.
        /// </summary>
        private static void AppendFingerprintValue(StringBuilder sb, object value)
        {
            if (value == null)
            {
                sb.Append("<null>");
                return;
            }

            Type type = value.GetType();
            if (value is string || type.IsPrimitive || type.IsEnum || value is decimal)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            if (unityObject != null)
            {
                sb.Append(unityObject.name == null ? type.FullName : unityObject.name);
                return;
            }

            if (type.FullName != null && type.FullName.IndexOf("ItemDrop+ItemData", StringComparison.Ordinal) >= 0)
            {
                object dropPrefab = ReadMember(value, "m_dropPrefab");
                object shared = ReadMember(value, "m_shared");
                sb.Append("item[");
                AppendSimpleNestedMember(sb, dropPrefab, "name");
                sb.Append(';');
                AppendSimpleNestedMember(sb, shared, "m_name");
                sb.Append(';');
                AppendSimpleNestedMember(sb, value, "m_quality");
                sb.Append(';');
                AppendSimpleNestedMember(sb, value, "m_variant");
                sb.Append(']');
                return;
            }

            sb.Append(value.ToString());
        }

        /// <summary>
        /// A missing owner or member prints &lt;null&gt; instead of failing.
        /// </summary>
        private static void AppendSimpleNestedMember(StringBuilder sb, object owner, string memberName)
        {
            object value = ReadMember(owner, memberName);
            if (value == null)
            {
                sb.Append("<null>");
                return;
            }
            sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, because GetMethod on a derived
        /// type does not return private methods declared on a base. Exceptions from the invoked
        /// method reach the caller wrapped by reflection.
        /// </summary>
        private static object InvokeNoArgMember(object owner, string methodName)
        {
            if (owner == null) return null;
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                System.Reflection.MethodInfo method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (method != null) return method.Invoke(owner, null);
            }
            return null;
        }

        /// <summary>
        /// Uses the same walk up the base types, trying a field before a non-indexed property at
        /// each level. A null owner returns null, so chained reads end quietly.
        /// </summary>
        private static object ReadMember(object owner, string memberName)
        {
            if (owner == null) return null;
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                System.Reflection.FieldInfo field = type.GetField(memberName, flags);
                if (field != null) return field.GetValue(owner);

                System.Reflection.PropertyInfo property = type.GetProperty(memberName, flags);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(owner, null);
            }
            return null;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore, then trims; a
        /// blank input or result becomes unknown, so the file name always has a stem.
        /// </summary>
        private static string MakeLocalFileStem(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            StringBuilder sb = new StringBuilder();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool isInvalid = false;
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (c == invalid[j])
                    {
                        isInvalid = true;
                        break;
                    }
                }
                sb.Append(isInvalid ? '_' : c);
            }
            string text = sb.ToString().Trim();
            return text.Length == 0 ? "unknown" : text;
        }
    }
}

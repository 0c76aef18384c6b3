using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace CyleVel.Shared
{
    // Settings the server decides for everybody on it. The server sends the values of the added
    // entries to each client as it joins and again when one changes; a client puts them into its
    // own entries while it is connected, and gives the player's own values back when it leaves.
    // The player's .cfg file keeps the player's own values throughout.
    internal sealed class ServerSettings : IDisposable
    {
        private readonly string _rpc;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // The player's own values of the entries the server has overwritten.
        private readonly Dictionary<ConfigEntryBase, object> _own = new Dictionary<ConfigEntryBase, object>();
        private readonly HashSet<long> _sentTo = new HashSet<long>();
        private ZRoutedRpc _registered;
        private Dictionary<string, string> _received;
        private bool _changed, _taking, _disposed;

        /// <summary>True while the added entries hold the server's values.</summary>
        public bool FromServer { get; private set; }

        public ServerSettings(string id, ConfigFile config, ManualLogSource log)
        {
            _rpc = id + ".ServerSettings";
            _config = config;
            _log = log;
        }

        /// <summary>Hands the same entry back, so a Bind can be wrapped in place.</summary>
        public ConfigEntry<T> Add<T>(ConfigEntry<T> entry)
        {
            _entries.Add(entry);
            // On the server a change goes out to everybody; the server's own values coming in on a
            // client are not a change of the player's.
            entry.SettingChanged += (s, e) => { if (!_taking) _changed = true; };
            return entry;
        }

        public void Update()
        {
            if (_disposed) return;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A new network (a new game, or the first one) needs the handler again.
            if (rpc != _registered)
            {
                _registered = rpc;
                _sentTo.Clear();
                rpc?.Register<ZPackage>(_rpc, Receive);
            }
            ZNet net = ZNet.instance;
            if (net == null || rpc == null)
            {
                GiveBack();
                return;
            }

            if (net.IsServer())
            {
                var peers = net.GetPeers();
                if (_changed)
                {
                    _changed = false;
                    rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, _rpc, Pack());
                    foreach (ZNetPeer peer in peers) _sentTo.Add(peer.m_uid);
                }
                foreach (ZNetPeer peer in peers)
                    if (_sentTo.Add(peer.m_uid)) rpc.InvokeRoutedRPC(peer.m_uid, _rpc, Pack());
                return;
            }

            if (_received != null)
            {
                Take(_received);
                _received = null;
            }
        }

        private ZPackage Pack()
        {
            var package = new ZPackage();
            package.Write(_entries.Count);
            foreach (ConfigEntryBase entry in _entries)
            {
                package.Write(Key(entry));
                package.Write(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            }
            return package;
        }

        // Kept for Update, so the values change on the frame loop and not in the middle of it.
        private void Receive(long sender, ZPackage package)
        {
            if (_disposed || ZNet.instance == null || ZNet.instance.IsServer()) return;
            var values = new Dictionary<string, string>();
            for (int i = package.ReadInt(); i > 0; i--) values[package.ReadString()] = package.ReadString();
            _received = values;
        }

        private void Take(Dictionary<string, string> values)
        {
            int taken = 0;
            Quietly(() =>
            {
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (!values.TryGetValue(Key(entry), out string text)) continue;
                    object value;
                    try { value = Convert.ChangeType(text, entry.SettingType, CultureInfo.InvariantCulture); }
                    catch (Exception) { _log.LogWarning($"The server's {Key(entry)} = {text} can't be read: the own value stays"); continue; }
                    if (!_own.ContainsKey(entry)) _own[entry] = entry.BoxedValue;
                    // The entry keeps the value within its range.
                    entry.BoxedValue = value;
                    taken++;
                }
            });
            FromServer = true;
            _log.LogInfo($"Took {taken} settings from the server");
        }

        // The player's own values back, when the client leaves the server or the mod unloads.
        private void GiveBack()
        {
            if (!FromServer) return;
            Quietly(() =>
            {
                foreach (var own in _own) own.Key.BoxedValue = own.Value;
            });
            _own.Clear();
            FromServer = false;
            _log.LogInfo("Off the server: your own settings are back");
        }

        // The file already holds the player's own values, so nothing set here is saved.
        private void Quietly(Action set)
        {
            bool save = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            _taking = true;
            try { set(); }
            finally
            {
                _taking = false;
                _config.SaveOnConfigSet = save;
            }
        }

        private static string Key(ConfigEntryBase entry) => entry.Definition.Section + "/" + entry.Definition.Key;

        public void Dispose()
        {
            GiveBack();
            _disposed = true;
        }
    }
}

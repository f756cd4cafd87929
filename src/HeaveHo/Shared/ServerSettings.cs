/*
 * Binds settings in the player's config file and, during a session, has the server's values of
 * those settings apply on clients while the file keeps the player's own. Update must be called
 * repeatedly. Off any server, it restores the player's values. On a client, it registers Receive
 * once for each routed-RPC object. On the server, it sends every bound value to peers not yet sent
 * to, or to all peers after any bound setting changed. A package holds the entry count, then the
 * section, key and value strings of each entry, and Receive matches them back by section and key.
 * The first package received saves the player's values and turns saving off, and Dispose puts both
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeaveHo.Shared;

// Settings bound in the player's file; on a server, the server's values stand in for them without being written there.
internal sealed class ServerSettings : IDisposable
{
    private readonly string _rpc;
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    private readonly HashSet<long> _sentTo = new HashSet<long>();

    private Dictionary<ConfigEntryBase, string> _own;
    private bool _ownSaveOnSet;
    private ZRoutedRpc _listening;
    private bool _changed;

    public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
    {
        _rpc = guid + ".ServerSettings";
        _config = config;
        _log = log;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase acceptable)
    {
        var entry = _config.Bind(section, key, value, new ConfigDescription(description, acceptable));
        _entries.Add(entry);
        // Any change, including one made by Receive or Dispose, has the server's next Update
        // resend to every peer.
        entry.SettingChanged += (_, _) => _changed = true;
        return entry;
    }

    public void Update()
    {
        var net = ZNet.instance;
        if (net == null)
        {
            // Off any server, the player's own values are back.
            Dispose();
            // With the list cleared, the next server session sends to every peer afresh.
            _sentTo.Clear();
        }
        else if (!net.IsServer() && _listening != ZRoutedRpc.instance)
        {
            _listening = ZRoutedRpc.instance;
            _listening.Register<ZPackage>(_rpc, Receive);
        }
        else if (net.IsServer())
        {
            // A player who just connected gets every value; after a change everybody does.
            ZPackage package = null;
            // The non-short-circuit | records each peer in _sentTo even when _changed already
            // selects it; with || a peer joining during a change would be sent the values twice.
            foreach (var peer in net.GetPeers().Where(p => _sentTo.Add(p.m_uid) | _changed).ToList())
            {
                // The package is built only when some peer needs it, and that one package goes to
                // each of them.
                if (package == null)
                {
                    package = new ZPackage();
                    package.Write(_entries.Count);
                    _entries.ForEach(e => new[] { e.Definition.Section, e.Definition.Key, e.GetSerializedValue() }.ToList().ForEach(package.Write));
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, _rpc, package);
            }

            _changed = false;
        }
    }

    public void Dispose()
    {
        // With this null, Receive ignores packages that arrive after leaving.
        _listening = null;
        if (_own != null)
        {
            _own.ToList().ForEach(pair => pair.Key.SetSerializedValue(pair.Value));
            _config.SaveOnConfigSet = _ownSaveOnSet;
            _own = null;
        }
    }

    private void Receive(long sender, ZPackage package)
    {
        if (_listening == null)
        {
            return;
        }

        if (_own == null)
        {
            _own = _entries.ToDictionary(e => e, e => e.GetSerializedValue());
            // Saving is held off so the server's values never reach the player's file.
            _ownSaveOnSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
        }

        for (var count = package.ReadInt(); count > 0; count--)
        {
            var (section, key, value) = (package.ReadString(), package.ReadString(), package.ReadString());
            // A section and key not bound here is skipped.
            _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key)?.SetSerializedValue(value);
        }

        _log.LogInfo("Settings received from the server");
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeaveHo.Shared;

// Settings the host decides: bound in the player's config file as usual, and while the player is on a server the
// server's values stand in for the player's own, without being written to the player's file.
internal sealed class ServerSettings : IDisposable
{
    private readonly string _rpc;
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    // The players who have every value already.
    private readonly HashSet<long> _sentTo = new HashSet<long>();

    // The player's own values, kept while the server's are in force.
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
        // A change on the server goes out to every player on the next update.
        entry.SettingChanged += (_, _) => _changed = true;
        return entry;
    }

    public void Update()
    {
        var net = ZNet.instance;
        if (net == null)
        {
            // Off any server, the player's own values are back.
            Restore();
            _listening = null;
            _sentTo.Clear();
            return;
        }

        if (!net.IsServer())
        {
            if (_listening != ZRoutedRpc.instance)
            {
                _listening = ZRoutedRpc.instance;
                _listening.Register<ZPackage>(_rpc, Receive);
            }

            return;
        }

        // A player who just connected gets every value; after a change everybody does.
        ZPackage package = null;
        foreach (var peer in net.GetPeers())
        {
            if (_sentTo.Add(peer.m_uid) | _changed)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, _rpc, package ??= Pack());
            }
        }

        _changed = false;
    }

    public void Dispose()
    {
        Restore();
        _listening = null;
    }

    private ZPackage Pack()
    {
        var package = new ZPackage();
        package.Write(_entries.Count);
        foreach (var entry in _entries)
        {
            package.Write(entry.Definition.Section);
            package.Write(entry.Definition.Key);
            package.Write(entry.GetSerializedValue());
        }

        return package;
    }

    private void Receive(long sender, ZPackage package)
    {
        // A handler left behind by a disposed instance does nothing.
        if (_listening == null)
        {
            return;
        }

        if (_own == null)
        {
            _own = new Dictionary<ConfigEntryBase, string>();
            foreach (var entry in _entries)
            {
                _own[entry] = entry.GetSerializedValue();
            }

            // Saving is held off so the server's values never reach the player's file.
            _ownSaveOnSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
        }

        for (var count = package.ReadInt(); count > 0; count--)
        {
            var section = package.ReadString();
            var key = package.ReadString();
            var value = package.ReadString();
            _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key)?.SetSerializedValue(value);
        }

        _log.LogInfo("Settings received from the server");
    }

    private void Restore()
    {
        if (_own == null)
        {
            return;
        }

        foreach (var pair in _own)
        {
            pair.Key.SetSerializedValue(pair.Value);
        }

        _config.SaveOnConfigSet = _ownSaveOnSet;
        _own = null;
    }
}

/*
 * The test classes derive from this base, and since xUnit builds one instance per test, every test
 * gets a fresh temporary config folder, a freshly loaded plugin and a woken example world. Dispose
 * undoes all of this: it destroys the loader and all root objects, drops the selected network,
 * restores English and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

// The game's singletons and Plugin's statics are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WisplightArrows.Tests;

public abstract class Host : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "wisplight-" + Guid.NewGuid());
    protected GameObject Loader;

    protected Host()
    {
        Paths.ConfigPath = ConfigDir;
        Loader = Example.Program.LoadPlugin();
        Example.Program.WakeWorld();
    }

    protected string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Loader);
        Engine.Clear();
        ZNet.Select(null);
        Localization.instance.SetLanguage("English");
        Directory.Delete(ConfigDir, true);
    }

    /// <summary>
    /// Single throws unless there is exactly one recipe, which reads like "Wood:4, Feathers:1
    /// piece_workbench:1 10", with an empty station name when there is none.
    /// </summary>
    protected static string Recipe() => ObjectDB.instance.m_recipes.Select(r =>
        $"{string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount))} {r.m_craftingStation?.name}:{r.m_minStationLevel} {r.m_amount}").Single();

    protected static int Count(string name) => ZNetScene.instance.m_prefabs.Count(p => p.name == name) + ObjectDB.instance.m_items.Count(p => p.name == name);
    protected static float[] Radii(Component holder) => holder.gameObject.GetComponentsInChildren<ParticleSystemForceField>(true).Select(f => f.endRange).ToArray();
    protected static Projectile Arrow() => UnityEngine.Object.Instantiate(ArrowItem.ProjectilePrefab, new Vector3(0f, 1.5f, 0f), Quaternion.identity).GetComponent<Projectile>();
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

// The game's singletons and Plugin's statics are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WisplightArrows.Tests;

// Each test has its own config folder, and its loader, world and scene come and go with it.
public abstract class Host : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "wisplight-" + Guid.NewGuid());
    protected GameObject Loader;

    protected Host(bool world)
    {
        Paths.ConfigPath = ConfigDir;
        Loader = Example.Program.LoadPlugin();
        if (world)
        {
            Example.Program.WakeWorld();
        }
    }

    protected string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
    protected static Recipe Recipe => ObjectDB.instance.m_recipes.SingleOrDefault();
    protected static string Resources => string.Join(", ", Recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Loader);
        Engine.Clear();
        ZNet.Select(null);
        Localization.instance.SetLanguage("English");
        Directory.Delete(ConfigDir, true);
    }

    protected static int Count(string name) => ZNetScene.instance.m_prefabs.Count(p => p.name == name) + ObjectDB.instance.m_items.Count(p => p.name == name);
    protected static float[] Radii(Component holder) => holder.gameObject.GetComponentsInChildren<ParticleSystemForceField>(true).Select(f => f.endRange).ToArray();
    protected static Projectile Arrow() => UnityEngine.Object.Instantiate(ArrowItem.ProjectilePrefab, new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<Projectile>();

    protected static Character Boar(float z)
    {
        var boar = new GameObject("Boar") { transform = { position = new Vector3(0f, 1f, z) } };
        boar.AddComponent<SphereCollider>();
        return boar.AddComponent<Character>();
    }
}

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WisplightArrows;

// What the mod put into the game, so an unload takes out just that.
internal static class Content
{
    private static readonly FieldInfo NamedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

    private static readonly List<(ZNetScene Scene, ObjectDB Db, GameObject Prefab)> Prefabs = new List<(ZNetScene, ObjectDB, GameObject)>();
    private static readonly List<(ObjectDB Db, Recipe Recipe)> Recipes = new List<(ObjectDB, Recipe)>();

    public static void Add(ZNetScene scene, ObjectDB db, GameObject prefab)
    {
        if (!Prefabs.Contains((scene, db, prefab)))
        {
            Prefabs.Add((scene, db, prefab));
        }
    }

    public static void Add(ObjectDB db, Recipe recipe)
    {
        if (!Recipes.Contains((db, recipe)))
        {
            Recipes.Add((db, recipe));
        }
    }

    public static void RemoveAll(bool keepItems)
    {
        // The recipe always goes, so nothing is crafted into an item the mod no longer runs.
        foreach (var (db, recipe) in Recipes)
        {
            if (db != null)
            {
                db.m_recipes.Remove(recipe);
            }
        }

        Recipes.Clear();
        if (!keepItems)
        {
            foreach (var (scene, db, prefab) in Prefabs)
            {
                if (scene != null && scene.m_prefabs.Remove(prefab))
                {
                    ((Dictionary<int, GameObject>)NamedField.GetValue(scene)).Remove(prefab.name.GetStableHashCode());
                }

                if (db != null && db.m_items.Remove(prefab))
                {
                    UpdateRegisters.Invoke(db, null);
                }
            }

            foreach (var (_, _, prefab) in Prefabs)
            {
                Object.Destroy(prefab);
            }
        }

        Prefabs.Clear();
    }
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WisplightArrows;

// What the mod put into the game, so an unload takes out just that.
internal static class Content
{
    private static readonly List<(ZNetScene Scene, ObjectDB Db, GameObject Prefab)> Prefabs = new List<(ZNetScene, ObjectDB, GameObject)>();
    private static readonly List<(ObjectDB Db, Recipe Recipe)> Recipes = new List<(ObjectDB, Recipe)>();

    public static void Add(ZNetScene scene, ObjectDB db, params GameObject[] prefabs) => Prefabs.AddRange(prefabs.Select(p => (scene, db, p)));

    public static void Add(ObjectDB db, Recipe recipe) => Recipes.Add((db, recipe));

    // A destroyed prefab left in the game's lookups compares equal to null there.
    public static void RemoveAll(bool keepItems)
    {
        Recipes.ForEach(r => r.Db?.m_recipes.Remove(r.Recipe));
        foreach (var (scene, db, prefab) in keepItems ? [] : Prefabs)
        {
            scene?.m_prefabs.Remove(prefab);
            db?.m_items.Remove(prefab);
            Object.Destroy(prefab);
        }

        Recipes.Clear();
        Prefabs.Clear();
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WisplightArrows;

// The wisplight arrow, made from the game's wooden arrow: its item, its projectile with the wisp, the glows and the recipe.
internal static class ArrowItem
{
    private const string RecipeName = "Recipe_melvorio_wisparrow";

    // Copies the wooden arrow's stat block, so the arrow's own numbers leave the wooden arrow's alone.
    private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");

    // Landing glows still lit, with the time each was lit for.
    private static readonly List<(TrailPoint Glow, float Seconds)> Lit = new List<(TrailPoint, float)>();

    private static GameObject _landingGlow;
    private static Recipe _recipe;

    public static GameObject Prefab { get; private set; }
    public static GameObject ProjectilePrefab { get; private set; }
    public static GameObject TrailPoint { get; private set; }
    public static GameObject NockTemplate { get; private set; }

    public static void Register(ZNetScene scene, ObjectDB db)
    {
        var wood = db != null ? db.GetItemPrefab("ArrowWood") : scene != null ? scene.GetPrefab("ArrowWood") : null;
        if (Prefab == null && wood != null)
        {
            Build(wood);
        }

        if (Prefab == null)
        {
            return;
        }

        // The projectile and the glow are no items, so they go into the scene alone.
        ItemReload.Replace(scene, db, new[] { Prefab });
        ItemReload.Replace(scene, null, new[] { ProjectilePrefab, _landingGlow });
        Content.Add(scene, db, Prefab);
        Content.Add(scene, null, ProjectilePrefab);
        Content.Add(scene, null, _landingGlow);
        if (db != null)
        {
            if (_recipe == null)
            {
                _recipe = ScriptableObject.CreateInstance<Recipe>();
                _recipe.name = RecipeName;
                _recipe.m_item = Prefab.GetComponent<ItemDrop>();
            }

            db.m_recipes.RemoveAll(r => r != null && r != _recipe && r.name == RecipeName);
            db.m_recipes.Remove(_recipe);
            db.m_recipes.Add(_recipe);
            Content.Add(db, _recipe);
        }

        ApplyRecipeSettings();
    }

    public static void ApplyRecipeSettings()
    {
        if (_recipe == null || ObjectDB.instance == null)
        {
            return;
        }

        _recipe.m_amount = Plugin.PerCraft.Value;
        _recipe.m_resources = Cost(Plugin.Cost.Value) ?? _recipe.m_resources;
        // Stations are pieces of the world: in the menu there is none to look up yet.
        if (ZNetScene.instance != null && Station(Plugin.Station.Value, out var station, out var level))
        {
            _recipe.m_craftingStation = station;
            _recipe.m_minStationLevel = level;
        }
    }

    // Copies of the arrow share the prefab's stat block, so they take the new pierce with it.
    public static void ApplyDamage()
    {
        if (Prefab != null)
        {
            Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce = Plugin.Damage.Value;
        }
    }

    public static void ApplyMist()
    {
        SetRadius(ProjectilePrefab, Plugin.FlightRadius.Value);
        foreach (var trail in Object.FindObjectsByType<MistTrail>(FindObjectsSortMode.None))
        {
            SetRadius(trail.gameObject, Plugin.FlightRadius.Value);
        }

        // Begin again keeps a glow's age, so it takes the new radius and keeps its time.
        Lit.RemoveAll(l => l.Glow == null);
        Lit.ForEach(l => l.Glow.Begin(Plugin.LandingRadius.Value, l.Seconds));
    }

    public static void Forget()
    {
        Prefab = ProjectilePrefab = TrailPoint = NockTemplate = _landingGlow = null;
        _recipe = null;
        Lit.Clear();
    }

    // Prefabs sit in an inactive holder, so they never run as objects of the world.
    private static void Build(GameObject wood)
    {
        var holder = new GameObject("melvorio_wisparrow_prefabs");
        holder.SetActive(false);
        var woodShared = wood.GetComponent<ItemDrop>().m_itemData.m_shared;
        ProjectilePrefab = Object.Instantiate(woodShared.m_attack.m_attackProjectile, holder.transform);
        ProjectilePrefab.name = "melvorio_wisparrow_projectile";
        ProjectilePrefab.AddComponent<MistTrail>();
        // A force field is what parts the game's mist; the wisp is the light MistTrail.PutOut hides.
        Field("wisp", ProjectilePrefab);
        SetRadius(ProjectilePrefab, Plugin.FlightRadius.Value);

        Prefab = Object.Instantiate(wood, holder.transform);
        Prefab.name = "melvorio_wisparrow";
        var item = Prefab.GetComponent<ItemDrop>();
        var shared = (ItemDrop.ItemData.SharedData)Clone.Invoke(woodShared, null);
        shared.m_name = "$item_melvorio_wisparrow";
        shared.m_description = "$item_melvorio_wisparrow_description";
        shared.m_attack = shared.m_attack.Clone();
        shared.m_attack.m_attackProjectile = ProjectilePrefab;
        item.m_itemData = item.m_itemData.Clone();
        item.m_itemData.m_shared = shared;
        item.m_itemData.m_dropPrefab = Prefab;
        ApplyDamage();

        TrailPoint = Field("melvorio_wisparrow_trail", holder);
        TrailPoint.AddComponent<TrailPoint>();
        NockTemplate = Field("melvorio_wisparrow_nock", holder);
        // Every player sees the landing glow, so it is a networked prefab like the arrow.
        _landingGlow = Field("melvorio_wisparrow_glow", holder);
        _landingGlow.AddComponent<ZNetView>();
        _landingGlow.AddComponent<TrailPoint>();
    }

    private static GameObject Field(string name, GameObject parent)
    {
        var field = new GameObject(name);
        field.transform.SetParent(parent.transform, false);
        field.AddComponent<ParticleSystemForceField>();
        return field;
    }

    private static void SetRadius(GameObject holder, float radius)
    {
        foreach (var field in holder != null ? holder.GetComponentsInChildren<ParticleSystemForceField>(true) : new ParticleSystemForceField[0])
        {
            field.endRange = radius;
        }
    }

    // `Name:amount, ...`, or null when a part has a mistake.
    private static Piece.Requirement[] Cost(string text)
    {
        var cost = new List<Piece.Requirement>();
        foreach (var part in text.Split(','))
        {
            var pair = part.Split(':');
            var prefab = pair.Length == 2 ? ObjectDB.instance.GetItemPrefab(pair[0].Trim()) : null;
            if (prefab == null || !int.TryParse(pair[1], out var amount) || amount < 1)
            {
                Plugin.Log.LogWarning($"Cost: '{part.Trim()}' is no item name and amount above 0; the last good cost stays");
                return null;
            }

            cost.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount });
        }

        return cost.ToArray();
    }

    // `prefab:level`, or `none` for no station.
    private static bool Station(string text, out CraftingStation station, out int level)
    {
        var pair = text.Split(':');
        var prefab = pair.Length == 2 ? ZNetScene.instance.GetPrefab(pair[0].Trim()) : null;
        station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        level = 1;
        if (text.Trim().Equals("none", StringComparison.OrdinalIgnoreCase) || station != null && int.TryParse(pair[1], out level) && level > 0)
        {
            return true;
        }

        Plugin.Log.LogWarning($"Station: '{text.Trim()}' is no station and level above 0, nor none; the last good station stays");
        return false;
    }

    // Whenever a world, or the menu's database, wakes after the plug-in has loaded, the arrow goes in.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SceneAwake
    {
        private static void Postfix(ZNetScene __instance) => Register(__instance, ObjectDB.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class DatabaseAwake
    {
        private static void Postfix(ObjectDB __instance) => Register(ZNetScene.instance, __instance);
    }

    // The hit: every copy of the arrow stops its trail, and a glow keeps the mist away where it landed, or round the
    // creature it hit, following it.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class Hit
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            if (__instance.GetComponent<MistTrail>() == null || _landingGlow == null)
            {
                return;
            }

            __instance.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, MistTrail.HitRpc);
            var glow = Object.Instantiate(_landingGlow, hitPoint, Quaternion.identity);
            var creature = collider != null ? collider.GetComponentInParent<Character>() : null;
            if (creature != null)
            {
                glow.transform.SetParent(creature.transform, true);
            }

            var point = glow.GetComponent<TrailPoint>();
            point.Begin(Plugin.LandingRadius.Value, Plugin.LandingSeconds.Value);
            Lit.Add((point, Plugin.LandingSeconds.Value));
        }
    }
}

/*
 * Builds the wisplight arrow once from the game's wooden arrow and puts it into the scene and item
 * database whenever either of them wakes. Build copies the wooden arrow's item and projectile
 * under an inactive holder. It gives the copy its own stat block and projectile, and it makes
 * force-field templates for the flight wisp, trail points, nock and landing glow. Register,
 * reached from the two Awake postfixes, records each addition with Content and appends the recipe;
 * the Apply methods push the plug-in's settings into the built objects and can be called again
 * later. The OnHit postfix turns a landing into a timed glow that Lit keeps, so a later radius
 * change reaches it, and Forget drops every reference.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WisplightArrows;

// The wisplight arrow, made from the wooden one: its item, projectile with the wisp, glows and recipe.
internal static class ArrowItem
{
    private static readonly List<(TrailPoint Glow, float Seconds)> Lit = new List<(TrailPoint, float)>();

    private static GameObject _landingGlow;
    private static Recipe _recipe;

    public static GameObject Prefab { get; private set; }
    public static GameObject ProjectilePrefab { get; private set; }
    public static GameObject TrailPoint { get; private set; }
    public static GameObject NockTemplate { get; private set; }

    public static void Register(ZNetScene scene, ObjectDB db)
    {
        // The database is asked first and the scene only when there is no database; with neither,
        // nothing is built.
        var wood = db != null ? db.GetItemPrefab("ArrowWood") : scene != null ? scene.GetPrefab("ArrowWood") : null;
        // Build runs once, and later wakes reuse the same prefabs.
        if (Prefab == null && wood != null)
        {
            Build(wood);
        }

        // Without a wooden arrow there is nothing to add yet; a later wake can still build it.
        if (Prefab == null)
        {
            return;
        }

        ItemReload.Replace(scene, db, new[] { Prefab });
        ItemReload.Replace(scene, null, new[] { ProjectilePrefab, _landingGlow });
        // Content records the arrow with both lookups and the projectile and glow with the scene
        // only, so an unload removes each from where it went.
        Content.Add(scene, db, Prefab);
        Content.Add(scene, null, ProjectilePrefab, _landingGlow);
        if (db != null)
        {
            // A recipe of the same name from an earlier wake is taken out first, so a database
            // that wakes again holds one copy.
            db.m_recipes.RemoveAll(r => r != null && r.name == _recipe.name);
            db.m_recipes.Add(_recipe);
            Content.Add(db, _recipe);
        }

        ApplyRecipeSettings();
    }

    // A cost or station with a mistake keeps the last good one; stations are pieces of the world, so the menu has none.
    public static void ApplyRecipeSettings()
    {
        if (_recipe == null || ObjectDB.instance == null)
        {
            return;
        }

        _recipe.m_amount = Plugin.PerCraft.Value;
        // For example, "Wood:8, Feathers:2" gives two requirements, while "Wood:8, Feathers" gives
        // null and the old array stays.
        _recipe.m_resources = Cost(Plugin.Cost.Value) ?? _recipe.m_resources;
        // The setting reads as prefab:level, so "forge:2" gives the forge at level 2; "forge"
        // alone splits into one part and finds no prefab.
        var station = Plugin.Station.Value.Split(':');
        var prefab = station.Length == 2 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(station[0].Trim()) : null;
        // "none" is tested before the prefab, so it clears the station even without a scene.
        if (Plugin.Station.Value.Trim() == "none")
        {
            _recipe.m_craftingStation = null;
        }
        else if (prefab != null && prefab.GetComponent<CraftingStation>() != null && int.TryParse(station[1], out var level) && level > 0)
        {
            _recipe.m_craftingStation = prefab.GetComponent<CraftingStation>();
            _recipe.m_minStationLevel = level;
        }
        else if (ZNetScene.instance != null)
        {
            Plugin.Log.LogWarning($"Station '{Plugin.Station.Value}' is no station and level above 0, nor none: the last good one stays");
        }
    }

    // Copies of the arrow share the prefab's stat block, so they take the new pierce with it.
    public static void ApplyDamage()
    {
        if (Prefab != null)
        {
            // Only this arrow changes, since Build gave it a shared block of its own.
            Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce = Plugin.Damage.Value;
        }
    }

    public static void ApplyMist()
    {
        // Force fields under every live trail and under the projectile prefab, inactive ones
        // included, take the flight radius, so arrows shot later start with it; before Build the
        // prefab is null and is filtered out.
        foreach (var field in Object.FindObjectsByType<MistTrail>(FindObjectsSortMode.None).Select(t => t.gameObject).Append(ProjectilePrefab).Where(a => a != null)
            .SelectMany(a => a.GetComponentsInChildren<ParticleSystemForceField>(true)))
        {
            field.endRange = Plugin.FlightRadius.Value;
        }

        // Begin again keeps a glow's age, so it takes the new radius and keeps its time.
        Lit.RemoveAll(l => l.Glow == null);
        Lit.ForEach(l => l.Glow.Begin(Plugin.LandingRadius.Value, l.Seconds));
    }

    public static void Forget()
    {
        // Only the references are cleared here, nothing is destroyed, and with Prefab null the
        // next Register builds everything anew.
        Prefab = ProjectilePrefab = TrailPoint = NockTemplate = _landingGlow = null;
        _recipe = null;
        Lit.Clear();
    }

    private static void Build(GameObject wood)
    {
        var holder = new GameObject("melvorio_wisparrow_prefabs");
        // The holder is inactive, so copies made under it do not wake and stay templates until
        // instantiated elsewhere.
        holder.SetActive(false);
        var woodShared = wood.GetComponent<ItemDrop>().m_itemData.m_shared;
        ProjectilePrefab = Object.Instantiate(woodShared.m_attack.m_attackProjectile, holder.transform);
        ProjectilePrefab.name = "melvorio_wisparrow_projectile";
        ProjectilePrefab.AddComponent<MistTrail>();
        // A force field is what parts the game's mist; the wisp is the light MistTrail.PutOut hides.
        Field("wisp", ProjectilePrefab);
        ApplyMist();

        Prefab = Object.Instantiate(wood, holder.transform);
        Prefab.name = "melvorio_wisparrow";
        var item = Prefab.GetComponent<ItemDrop>();
        // The arrow's own stat block, so its numbers leave the wooden arrow's alone.
        var shared = Traverse.Create(woodShared).Method("MemberwiseClone").GetValue<ItemDrop.ItemData.SharedData>();
        shared.m_name = "$item_melvorio_wisparrow";
        shared.m_description = "$item_melvorio_wisparrow_description";
        // Without its own Attack, setting the projectile would change the wooden arrow's attack
        // too.
        shared.m_attack = shared.m_attack.Clone();
        shared.m_attack.m_attackProjectile = ProjectilePrefab;
        item.m_itemData = item.m_itemData.Clone();
        item.m_itemData.m_shared = shared;
        // Dropping the item makes this arrow, not the wooden one.
        item.m_itemData.m_dropPrefab = Prefab;
        ApplyDamage();

        // Trail point and nock are templates under the inactive holder and get no ZNetView, unlike
        // the landing glow.
        TrailPoint = Field("melvorio_wisparrow_trail", holder);
        TrailPoint.AddComponent<TrailPoint>();
        NockTemplate = Field("melvorio_wisparrow_nock", holder);
        // Every player sees the landing glow, so it is a networked prefab like the arrow.
        _landingGlow = Field("melvorio_wisparrow_glow", holder);
        _landingGlow.AddComponent<ZNetView>();
        _landingGlow.AddComponent<TrailPoint>();
        _recipe = ScriptableObject.CreateInstance<Recipe>();
        _recipe.name = "Recipe_melvorio_wisparrow";
        _recipe.m_item = item;
    }

    private static GameObject Field(string name, GameObject parent)
    {
        var field = new GameObject(name);
        field.transform.SetParent(parent.transform, false);
        field.AddComponent<ParticleSystemForceField>();
        return field;
    }

    private static Piece.Requirement[] Cost(string text)
    {
        var cost = new List<Piece.Requirement>();
        // Each comma part must be item:amount, with a known item and an amount of at least 1;
        // int.TryParse allows spaces round the amount.
        foreach (var pair in text.Split(',').Select(part => part.Split(':')))
        {
            var prefab = pair.Length == 2 ? ObjectDB.instance.GetItemPrefab(pair[0].Trim()) : null;
            // When a part does not split in two, the prefab is null, and the test stops before
            // pair[1] is read.
            if (prefab == null || !int.TryParse(pair[1], out var amount) || amount < 1)
            {
                Plugin.Log.LogWarning($"Cost '{string.Join(":", pair).Trim()}' is no item and amount above 0: the last good cost stays");
                return null;
            }

            cost.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount });
        }

        return cost.ToArray();
    }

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

    // Every copy of the arrow stops its trail, and a glow keeps the mist away where it landed, or follows the creature hit.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class Hit
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Only projectiles carrying MistTrail, which are copies of this arrow, go on; other
            // arrows are left to the game's hit alone.
            if (__instance.GetComponent<MistTrail>() == null)
            {
                return;
            }

            // The hit goes to every copy of this projectile's network object under
            // MistTrail.HitRpc.
            __instance.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, MistTrail.HitRpc);
            var glow = Object.Instantiate(_landingGlow, hitPoint, Quaternion.identity);
            var creature = collider != null ? collider.GetComponentInParent<Character>() : null;
            if (creature != null)
            {
                // With worldPositionStays true the glow stays at the hit point and then moves with
                // the creature.
                glow.transform.SetParent(creature.transform, true);
            }

            var point = glow.GetComponent<TrailPoint>();
            point.Begin(Plugin.LandingRadius.Value, Plugin.LandingSeconds.Value);
            // The starting seconds are stored so ApplyMist can restart the glow with a new radius.
            Lit.Add((point, Plugin.LandingSeconds.Value));
        }
    }
}

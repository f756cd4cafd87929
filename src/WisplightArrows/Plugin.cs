/*
 * Plugin entry point. Awake loads translations, binds the server-synced settings with saving
 * paused so the file is written once, wires each setting change to re-apply to live arrows, glows
 * or the recipe, applies the Harmony patches, and registers the arrow. When loaded into a running
 * game, it also points existing arrow copies at the new prefab. Update ticks settings sync and the
 * draw glow each frame. OnDestroy undoes this: patches, glow state and draw flag, content,
 * settings and translations.
 */
using Melvorio.Shared;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeaveHo.Shared;

namespace WisplightArrows;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony id, the settings id and the name of the translation override folder.
    /// </summary>
    public const string Guid = "melvorio.valheim.wisplightarrows";
    public const string Name = "WisplightArrows";
    public const string Version = "1.0.0";

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    // Server-authoritative settings.
    internal static ServerSettings Synced;
    internal static ConfigEntry<float> FlightRadius, LandingRadius, LandingSeconds, TrailSeconds, DrawRadius, Damage;

    internal static ConfigEntry<string> Cost, Station;
    internal static ConfigEntry<int> PerCraft;

    private Harmony _harmony;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        Translations.Load(this);

        Synced = new ServerSettings(Guid, Config, Logger);

        // Saving is off while binding, so the single Save below writes every entry at once.
        Config.SaveOnConfigSet = false;
        FlightRadius = Synced.Bind("1 - Mist", "Clear radius in flight", 10f, "How far round the arrow the mist is pushed away while it flies (metres).", new AcceptableValueRange<float>(1f, 20f));
        LandingRadius = Synced.Bind("1 - Mist", "Clear radius where it lands", 15f, "How far round the spot where the arrow lands, or the creature it hit, the mist stays away (metres).", new AcceptableValueRange<float>(1f, 30f));
        LandingSeconds = Synced.Bind("1 - Mist", "Seconds clear where it lands", 60f, "How long the mist stays away where the arrow lands, or round the creature it hit. Glows already lit keep their time.", new AcceptableValueRange<float>(5f, 600f));
        TrailSeconds = Synced.Bind("1 - Mist", "Seconds the path stays clear", 4f, "How long the mist stays parted along the arrow's path before closing in again (0 = it closes right behind the arrow).", new AcceptableValueRange<float>(0f, 30f));
        DrawRadius = Synced.Bind("1 - Mist", "Clear radius while drawn", 5f, "How far round the archer the mist is pushed away while a wisplight arrow is drawn on the bow (metres).", new AcceptableValueRange<float>(0f, 15f));
        Damage = Synced.Bind("2 - Arrow", "Pierce damage", 6f, "The arrow's own pierce damage, added to the bow's (a wooden arrow has 22). It is a light to see by more than a weapon.", new AcceptableValueRange<float>(0f, 100f));

        // Bound with no value check.
        Cost = Synced.Bind("3 - Crafting", "Cost", "Wood:4, Feathers:1, Silver:1, Wisp:1", "What one craft costs. Item prefab names and amounts, separated by commas, like FineWood:12, BronzeNails:30 (Claude Tools' `prefabs <text>` shows exact names). A cost with a mistake in it keeps the last good one.", null);
        Station = Synced.Bind("3 - Crafting", "Station", "piece_workbench:1", "Where they are crafted, and the station's level. The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable), or none.", null);
        PerCraft = Synced.Bind("3 - Crafting", "Arrows per craft", 10, "How many arrows one craft makes.", new AcceptableValueRange<int>(1, 100));
        Config.SaveOnConfigSet = true;
        Config.Save();

        // Changes reach arrows already in the game without a restart.
        FlightRadius.SettingChanged += (_, _) => ArrowItem.ApplyMist();
        LandingRadius.SettingChanged += (_, _) => ArrowItem.ApplyMist();
        LandingSeconds.SettingChanged += (_, _) => ArrowItem.ApplyMist();
        DrawRadius.SettingChanged += (_, _) => NockGlow.ApplyRadius();
        Damage.SettingChanged += (_, _) => ArrowItem.ApplyDamage();
        Cost.SettingChanged += (_, _) => ArrowItem.ApplyRecipeSettings();
        Station.SettingChanged += (_, _) => ArrowItem.ApplyRecipeSettings();
        PerCraft.SettingChanged += (_, _) => ArrowItem.ApplyRecipeSettings();

        _harmony = new Harmony(Guid);
        // Applies the patches from every class in this assembly.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        // The scene and ObjectDB may still be null at startup.
        ArrowItem.Register(ZNetScene.instance, ObjectDB.instance);
        // Loaded into a running game: points every existing copy of the arrow at the new prefab.
        if (ZNetScene.instance != null)
        {
            // The lookup returns a prefab only for the arrow's name, so no other item is moved.
            ItemReload.Repoint(n => n == "melvorio_wisparrow" ? ArrowItem.Prefab : null);
        }

        Log.LogInfo(Name + " " + Version + " loaded");
    }

    private void Update()
    {
        // Synced is nulled in OnDestroy, hence the null check.
        Synced?.Update();
        NockGlow.Update();
    }

    private void OnDestroy()
    {
        // Unpatching by this Guid removes only this plugin's patches.
        _harmony?.UnpatchAll(Guid);
        NockGlow.Reset();

        // KeepOnUnload is read now, so the outcome depends on whether a world is loaded at unload
        // time.
        Content.RemoveAll(ItemReload.KeepOnUnload);
        Synced?.Dispose();

        // This only drops the language hook.
        Translations.Unload();
        ArrowItem.Forget();
        Instance = null;
        Synced = null;
    }
}

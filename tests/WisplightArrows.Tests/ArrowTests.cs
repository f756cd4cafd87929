using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace WisplightArrows.Tests;

public class ArrowTests() : Host(true)
{
    [Fact]
    public void TheArrowIsInTheWorldOnceWithItsRecipe()
    {
        Assert.Equal(2, Count("melvorio_wisparrow"));
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "melvorio_wisparrow_projectile");
        Assert.Equal("Wood:4, Feathers:1, Silver:1, Wisp:1", Resources);
        Assert.Equal(("piece_workbench", 1, 10), (Recipe.m_craftingStation.name, Recipe.m_minStationLevel, Recipe.m_amount));
    }

    [Fact]
    public void RecipeFollowsItsSettingsAndKeepsTheLastGoodOnAMistake()
    {
        Plugin.Cost.Value = "Wood:2, Silver:3";
        Plugin.Station.Value = "forge:2";
        Plugin.PerCraft.Value = 5;
        new[] { "Wood 2", "Wood:0", "Wood:two", "Nothing:1" }.ToList().ForEach(c => Plugin.Cost.Value = c);
        new[] { "forge", "forge:0", "Wood:1", "nowhere:1" }.ToList().ForEach(s => Plugin.Station.Value = s);

        Assert.Equal("Wood:2, Silver:3", Resources);
        Assert.Equal(("forge", 2, 5), (Recipe.m_craftingStation.name, Recipe.m_minStationLevel, Recipe.m_amount));
        Plugin.Station.Value = "none";
        Assert.Null(Recipe.m_craftingStation);
    }

    [Fact]
    public void DamageReachesHeldCopiesAndLeavesTheWoodenArrow()
    {
        var held = Program.GiveArrows(Program.MakePlayer(true));
        Plugin.Damage.Value = 40f;

        Assert.Equal(40f, held.m_shared.m_damages.m_pierce);
        Assert.Equal(22f, ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);
    }

    [Fact]
    public void UnloadInAWorldKeepsItemsAndAReloadRepointsThem()
    {
        var player = Program.MakePlayer(true);
        var held = Program.GiveArrows(player);
        player.m_attackDrawTime = 1f;
        Engine.Frame();
        Object.Destroy(Loader);

        Assert.Null(Recipe);
        Assert.Equal(2, Count("melvorio_wisparrow"));
        Assert.Equal(0, player.GetComponent<ZNetView>().GetZDO().GetInt("melvorio_wisparrow_drawing"));
        Assert.Empty(Radii(player));

        var old = held.m_dropPrefab;
        Loader = Program.LoadPlugin();
        Assert.Equal(2, Count("melvorio_wisparrow"));
        Assert.NotSame(old, held.m_dropPrefab);
        Assert.Same(ArrowItem.Prefab, held.m_dropPrefab);
        Assert.NotNull(Recipe);
    }
}

public class LoadTests() : Host(false)
{
    [Fact]
    public void LoadWritesEveryEntryOnceAndKeepsValuesInTheFile()
    {
        Object.Destroy(Loader);
        File.WriteAllText(ConfigFile, "[1 - Mist]\nClear radius in flight = 3\n");
        Loader = Program.LoadPlugin();

        var lines = File.ReadAllLines(ConfigFile);
        Assert.Equal(9, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("Clear radius in flight = 3", lines);
        Assert.Equal(3f, Plugin.FlightRadius.Value);
    }

    [Fact]
    public void AWorldWakingAfterLoadGetsTheArrowAndUnloadWithNoWorldRemovesItAndItsHooks()
    {
        Program.WakeWorld();
        Assert.Equal(2, Count("melvorio_wisparrow"));
        Object.Destroy(Object.FindObjectsByType<ZNetScene>(FindObjectsSortMode.None)[0]);

        Object.Destroy(Loader);

        Assert.Null(ObjectDB.instance.GetItemPrefab("melvorio_wisparrow"));
        Assert.Empty(ObjectDB.instance.m_recipes);
        Program.WakeWorld();
        Assert.Equal(0, Count("melvorio_wisparrow"));
    }
}

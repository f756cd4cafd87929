/*
 * Tests the plugin through the example host in three groups: the arrow item and its recipe, the
 * mist glows, and the settings sent from a server along with the translations. Time moves only
 * when Engine.Frame runs, so each wait below is the sum of the frame lengths passed since
 * something was lit. Settings are changed through Plugin's entries, and their effects are read
 * back through Host's helpers.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeaveHo.Shared;
using Melvorio.Shared;
using UnityEngine;
using Xunit;
using static Example.Program;

namespace WisplightArrows.Tests;

public class ArrowTests : Host
{
    [Fact]
    public void LoadWritesEveryEntryOnceAndKeepsValuesInTheFile()
    {
        // The plugin is unloaded first so the file can be written before the next load reads it.
        Object.Destroy(Loader);
        File.WriteAllText(ConfigFile, "[1 - Mist]\nClear radius in flight = 3\n");
        Loader = LoadPlugin();

        // The file named only one entry, so loading must add the other eight, write none of them
        // twice and keep the 3 that was already there.
        Assert.Equal(9, File.ReadAllLines(ConfigFile).Count(l => l.Contains(" = ")));
        Assert.Equal(3f, Plugin.FlightRadius.Value);
    }

    [Fact]
    public void TheArrowIsInTheWorldOnceWithItsRecipe()
    {
        // Count adds ZNetScene's prefabs and ObjectDB's items, so 2 here means one of each.
        Assert.Equal(2, Count("melvorio_wisparrow"));
        Assert.Equal(1, Count("melvorio_wisparrow_projectile"));
        Assert.Equal("Wood:4, Feathers:1, Silver:1, Wisp:1 piece_workbench:1 10", Recipe());
    }

    [Fact]
    public void RecipeFollowsItsSettingsAndKeepsTheLastGoodOnAMistake()
    {
        (Plugin.Cost.Value, Plugin.Station.Value, Plugin.PerCraft.Value) = ("Wood:2, Silver:3", "forge:2", 5);
        // Each of these is malformed in its own way (no colon, a zero, a name that is no item or
        // station), and the assert below shows that none of them replaced the last good value.
        new[] { "Wood 2", "Wood:0", "Nothing:1" }.ToList().ForEach(c => Plugin.Cost.Value = c);
        new[] { "forge", "forge:0", "Wood:1" }.ToList().ForEach(s => Plugin.Station.Value = s);
        Assert.Equal("Wood:2, Silver:3 forge:2 5", Recipe());

        // With no station, the station name comes out empty, but the level of 2 is still kept.
        Plugin.Station.Value = "none";
        Assert.Equal("Wood:2, Silver:3 :2 5", Recipe());
    }

    [Fact]
    public void DamageReachesHeldCopiesAndLeavesTheWoodenArrow()
    {
        var held = GiveArrows(MakePlayer(true));
        Plugin.Damage.Value = 40f;

        var wood = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
        // 40 reaches the copy the player already holds, while the wooden arrow keeps its 22.
        Assert.Equal((40f, 22f), (held.m_shared.m_damages.m_pierce, wood.m_shared.m_damages.m_pierce));
    }

    [Fact]
    public void UnloadInAWorldKeepsItemsAndAReloadRepointsThem()
    {
        var player = MakePlayer(true);
        var held = GiveArrows(player);
        // A draw time above zero starts drawing, so the drawing flag and the hand glow exist
        // before the unload, and the next assert can show that both are cleared.
        player.m_attackDrawTime = 1f;
        Engine.Frame();
        Object.Destroy(Loader);

        Assert.Empty(ObjectDB.instance.m_recipes);
        Assert.Equal((2, 0, 0), (Count("melvorio_wisparrow"), player.GetComponent<ZNetView>().GetZDO().GetInt("melvorio_wisparrow_drawing"), Radii(player).Length));
        Loader = LoadPlugin();
        Assert.Equal(2, Count("melvorio_wisparrow"));
        // After the reload, the item the player kept points at the new prefab.
        Assert.Same(ArrowItem.Prefab, held.m_dropPrefab);
        Assert.Single(ObjectDB.instance.m_recipes);

        Object.Destroy(ZNetScene.instance);
        Object.Destroy(Loader);
        // With the scene gone and the plugin unloaded, the item leaves ObjectDB, and a world woken
        // afterwards has no arrow at all.
        Assert.True(ObjectDB.instance.GetItemPrefab("melvorio_wisparrow") == null);
        WakeWorld();
        Assert.Equal(0, Count("melvorio_wisparrow"));
    }
}

public class MistTests : Host
{
    /// <summary>
    /// Returns the z position of each trail point, in order.
    /// </summary>
    private static float[] Points() => Object.FindObjectsByType<TrailPoint>(FindObjectsSortMode.None).Select(p => p.transform.position.z).ToArray();

    private static Player Archer()
    {
        var archer = MakePlayer(true);
        GiveArrows(archer);
        archer.m_attackDrawTime = 0.5f;
        return archer;
    }

    private static void Fly(Component arrow)
    {
        // Moves the arrow 1 m per 0.01 s frame from z = 0 to z = 30, which is 31 frames.
        for (var z = 0f; z <= 30f; z++)
        {
            arrow.transform.position = new Vector3(0f, 1.5f, z);
            Engine.Frame(0.01f);
        }
    }

    [Fact]
    public void TrailPointsAreDroppedInsideTheMistAndCloseInOverTheirTime()
    {
        // Within reach of a 10 m radius, this mist starts after z = 17.
        new GameObject("Mist") { transform = { position = new Vector3(0f, 0f, 30f) } }.AddComponent<Mister>().m_radius = 3f;
        Fly(Arrow());

        // Points are dropped 6 m apart once the arrow is in reach.
        Assert.Equal(new[] { 18f, 24f, 30f }, Points());
        var newest = Object.FindObjectsByType<ParticleSystemForceField>(FindObjectsSortMode.None).Last();
        // The glow still holds 10 m at 2.3 s, and is down to 5 m 0.9 s later.
        Engine.Frame(2.3f);
        Assert.Equal(10f, newest.endRange);
        Engine.Frame(0.9f);
        Assert.Equal(5f, newest.endRange, 3);
        Engine.Frame(0.81f);
        Plugin.TrailSeconds.Value = 0f;
        Fly(Arrow());
        // Empty means both that the old points ran out in the extra 0.81 s and that a time of zero
        // drops no new ones.
        Assert.Empty(Points());
    }

    [Fact]
    public void AHitPutsOutEveryCopyAndLightsAGlowThatFollowsTheCreature()
    {
        new GameObject("Mist").AddComponent<Mister>().m_radius = 100f;
        var boar = MakeBoar(10f);
        var arrow = Arrow();
        // The second arrow takes the first one's ZDO, so it acts as a copy of the same arrow.
        ZNetView.m_initZDO = arrow.GetComponent<ZNetView>().GetZDO();
        var copy = Arrow();
        arrow.Setup(null, new Vector3(0f, 0f, 50f));
        // Twenty-five 0.02 s frames make 0.5 s, during which the arrow flies into the boar.
        Enumerable.Range(0, 25).ToList().ForEach(_ => Engine.Frame());

        Assert.Equal(new[] { 15f }, Radii(boar));
        boar.transform.position = new Vector3(5f, 1.5f, 10f);
        // The glow's point is a child of the boar, so it moves 5 m in x along with it.
        Assert.Equal(5f, boar.gameObject.GetComponentsInChildren<TrailPoint>()[0].transform.position.x);
        var dropped = Points().Length;
        Fly(copy);
        // The copy shares the hit arrow's ZDO, so flying it drops no new points.
        Assert.Equal(dropped, Points().Length);
        Engine.Frame(59f);
        // The glow on the creature is still there 59 s after the hit and gone one second later.
        Assert.Single(Radii(boar));
        Engine.Frame(1f);
        Assert.Empty(Radii(boar));
    }

    [Fact]
    public void DrawingLightsAGlowInTheLeftHandOnEveryMachineAndItLingers()
    {
        var archer = Archer();
        var other = MakePlayer(false);
        // The other player is only marked as drawing through its ZDO, yet it gets a glow as well.
        other.GetComponent<ZNetView>().GetZDO().Set("melvorio_wisparrow_drawing", 1);
        Engine.Frame();

        Assert.Equal(new[] { 5f }, Radii(archer.GetComponent<VisEquipment>().m_leftHand));
        Assert.Single(Radii(other));
        archer.m_attackDrawTime = 0f;
        // Drawing has stopped, but the glow lingers: still there after 0.4 s and gone by 0.6 s.
        Engine.Frame(0.4f);
        Assert.Single(Radii(archer));
        Engine.Frame(0.2f);
        Assert.Empty(Radii(archer));
    }

    [Fact]
    public void NewRadiiReachLiveArrowsAndGlowsAndLandingGlowsKeepTheirTime()
    {
        var archer = Archer();
        var arrow = Arrow();
        var boar = MakeBoar(0f);
        Engine.Frame();
        // The boar's landing glow is 30 s old before the radii change.
        Engine.Frame(30f);
        (Plugin.FlightRadius.Value, Plugin.LandingRadius.Value, Plugin.DrawRadius.Value) = (4f, 20f, 8f);

        Assert.Equal(new[] { 4f }, Radii(arrow));
        Assert.Equal(new[] { 8f }, Radii(archer));
        Assert.Equal(new[] { 20f }, Radii(boar));
        Engine.Frame(30f);
        // The new radius did not restart the glow's time, so another 30 s puts it out.
        Assert.Empty(Radii(boar));
    }
}

public class SettingsTests : Host
{
    [Fact]
    public void TheServersValuesReachTheClientWithoutItsFileAndLeaveWithIt()
    {
        var arrow = Arrow();
        var serverFile = Path.Combine(ConfigDir, "server.cfg");
        // The server's file sets flight radius 3 and cost Wood:1, unlike the client's own defaults
        // of 10 and Wood:4.
        File.WriteAllText(serverFile, "[1 - Mist]\nClear radius in flight = 3\n[3 - Crafting]\nCost = Wood:1\n");
        var server = new ServerSettings(Plugin.Guid, new ConfigFile(serverFile, false), new ManualLogSource("server"));
        var flight = server.Bind("1 - Mist", "Clear radius in flight", 10f, "", null);
        server.Bind("3 - Crafting", "Cost", "", "", null);
        var (serverNet, clientNet) = (new ZNet(true), new ZNet(false));
        serverNet.Connect(clientNet);
        ZNet.Select(clientNet);
        // One client frame with the client's network selected, then Update under the server's
        // network, sends the server's values across.
        Engine.Frame();
        ZNet.Select(serverNet);
        server.Update();

        Assert.Equal(new[] { 3f }, Radii(arrow));
        Assert.StartsWith("Wood:1 ", Recipe());
        // The server's values are applied but never written to the client's file, which keeps 10.
        Assert.Contains("Clear radius in flight = 10", File.ReadAllLines(ConfigFile));
        flight.Value = 7f;
        server.Update();
        Assert.Equal(7f, Plugin.FlightRadius.Value);
        ZNet.Select(null);
        Engine.Frame();
        // With no network selected, the client goes back to its own 10 and Wood:4.
        Assert.Equal(10f, Plugin.FlightRadius.Value);
        Assert.StartsWith("Wood:4, ", Recipe());
    }

    [Fact]
    public void WordsFollowTheGamesLanguageWithThePlayersFileAndFallBack()
    {
        var (name, description) = ("$item_melvorio_wisparrow", "$item_melvorio_wisparrow_description");
        var english = Localization.instance.Localize(description);
        Assert.Equal("Wisplight arrow", Localization.instance.Localize(name));
        var folder = Directory.CreateDirectory(Path.Combine(ConfigDir, "translations", Plugin.Guid)).FullName;
        // The German file has the item name and a broken format string, but no description.
        File.WriteAllText(Path.Combine(folder, "German.json"), "{\"item_melvorio_wisparrow\": \"Irrlichtpfeil\", \"count\": \"{0 Pfeile\"}");
        Localization.instance.SetLanguage("German");

        // The description has no German entry, so it falls back to the English text.
        Assert.Equal(("Irrlichtpfeil", english), (Localization.instance.Localize(name), Localization.instance.Localize(description)));
        // The broken format comes back as written, not formatted with 3, and a key that has no
        // entry comes back as the key itself.
        Assert.Equal(("{0 Pfeile", "unknown"), (Translations.T("count", 3), Translations.T("unknown")));
        Localization.instance.SetLanguage("English");
        Assert.Equal("Wisplight arrow", Localization.instance.Localize(name));
    }
}

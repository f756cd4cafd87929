using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeaveHo.Shared;
using Melvorio.Shared;
using UnityEngine;
using Xunit;

namespace WisplightArrows.Tests;

public class SettingsTests() : Host(true)
{
    [Fact]
    public void TheServersValuesReachTheClientWithoutItsFileAndLeaveWithIt()
    {
        var arrow = Arrow();
        var serverFile = Path.Combine(ConfigDir, "server.cfg");
        File.WriteAllText(serverFile, "[1 - Mist]\nClear radius in flight = 3\n[3 - Crafting]\nCost = Wood:1\n");
        var server = new ServerSettings(Plugin.Guid, new ConfigFile(serverFile, false), new ManualLogSource("server"));
        var flight = server.Bind("1 - Mist", "Clear radius in flight", 10f, "", null);
        server.Bind("3 - Crafting", "Cost", "", "", null);
        var (serverNet, clientNet) = (new ZNet(true), new ZNet(false));
        serverNet.Connect(clientNet);

        ZNet.Select(clientNet);
        Engine.Frame();
        ZNet.Select(serverNet);
        server.Update();

        Assert.Equal(new[] { 3f }, Radii(arrow));
        Assert.Equal("Wood:1", Resources);
        Assert.Contains("Clear radius in flight = 10", File.ReadAllLines(ConfigFile));
        Assert.Contains("Cost = Wood:4, Feathers:1, Silver:1, Wisp:1", File.ReadAllLines(ConfigFile));
        flight.Value = 7f;
        server.Update();
        Assert.Equal(7f, Plugin.FlightRadius.Value);

        ZNet.Select(null);
        Engine.Frame();
        Assert.Equal(10f, Plugin.FlightRadius.Value);
        Assert.Equal("Wood:4, Feathers:1, Silver:1, Wisp:1", Resources);
    }

    [Fact]
    public void WordsFollowTheGamesLanguageWithThePlayersFileAndFallBack()
    {
        var name = "$item_melvorio_wisparrow";
        Assert.Equal("Wisplight arrow", Localization.instance.Localize(name));
        var description = Localization.instance.Localize(name + "_description");
        var folder = Directory.CreateDirectory(Path.Combine(ConfigDir, "translations", Plugin.Guid)).FullName;
        File.WriteAllText(Path.Combine(folder, "German.json"), "{\"item_melvorio_wisparrow\": \"Irrlichtpfeil\", \"melvorio_count\": \"{0 Pfeile\"}");

        Localization.instance.SetLanguage("German");

        Assert.Equal("Irrlichtpfeil", Localization.instance.Localize(name));
        Assert.Equal(description, Localization.instance.Localize(name + "_description"));
        Assert.Equal("{0 Pfeile", Translations.T("melvorio_count", 3));
        Assert.Equal("melvorio_unknown", Translations.T("melvorio_unknown"));
        Localization.instance.SetLanguage("English");
        Assert.Equal("Wisplight arrow", Localization.instance.Localize(name));
    }
}

using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace WisplightArrows.Tests;

public class MistTests() : Host(true)
{
    private static TrailPoint[] Points() => Object.FindObjectsByType<TrailPoint>(FindObjectsSortMode.None).Where(p => p.name.StartsWith("melvorio_wisparrow_trail")).ToArray();

    private static void Fly(Component arrow)
    {
        for (var z = 0f; z <= 30f; z++)
        {
            arrow.transform.position = new Vector3(0f, 1f, z);
            Engine.Frame(0.01f);
        }
    }

    [Fact]
    public void TrailPointsAreDroppedInsideTheMistAndCloseInOverTheirTime()
    {
        // Within reach of a 10 m radius, this mist starts after z = 17.
        new GameObject("Mist") { transform = { position = new Vector3(0f, 0f, 30f) } }.AddComponent<Mister>().m_radius = 3f;
        Fly(Arrow());

        Assert.Equal(new[] { 18f, 24f, 30f }, Points().Select(p => p.transform.position.z));
        var newest = Points().Last().GetComponent<ParticleSystemForceField>();
        Engine.Frame(2.3f);
        Assert.Equal(10f, newest.endRange);
        Engine.Frame(0.9f);
        Assert.Equal(5f, newest.endRange, 3);
        Engine.Frame(0.81f);
        Assert.True(newest == null);

        Plugin.TrailSeconds.Value = 0f;
        Fly(Arrow());
        Assert.Empty(Points());
    }

    [Fact]
    public void AHitPutsOutEveryCopyAndLightsAGlowThatFollowsTheCreature()
    {
        new GameObject("Mist").AddComponent<Mister>().m_radius = 100f;
        var boar = Boar(10f);
        var arrow = Arrow();
        ZNetView.m_initZDO = arrow.GetComponent<ZNetView>().GetZDO();
        var copy = Arrow();
        var wood = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
        Object.Instantiate(wood, new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<Projectile>().Setup(null, new Vector3(0f, 0f, 50f));
        arrow.Setup(null, new Vector3(0f, 0f, 50f));
        Enumerable.Range(0, 25).ToList().ForEach(_ => Engine.Frame());

        Assert.Equal(new[] { 15f }, Radii(boar));
        boar.transform.position = new Vector3(5f, 1f, 10f);
        Assert.Equal(5f, boar.gameObject.GetComponentsInChildren<TrailPoint>()[0].transform.position.x);
        Assert.False(copy.transform.Find("wisp").gameObject.activeSelf);
        var dropped = Points().Length;
        Fly(copy);
        Assert.Equal(dropped, Points().Length);
        Engine.Frame(59f);
        Assert.Single(Radii(boar));
        Engine.Frame(1f);
        Assert.Empty(Radii(boar));
    }

    [Fact]
    public void DrawingLightsAGlowInTheLeftHandOnEveryMachineAndItLingers()
    {
        var archer = Program.MakePlayer(true);
        var other = Program.MakePlayer(false);
        Program.GiveArrows(archer);
        archer.m_attackDrawTime = 0.5f;
        other.GetComponent<ZNetView>().GetZDO().Set("melvorio_wisparrow_drawing", 1);
        Engine.Frame();

        var hand = archer.GetComponent<VisEquipment>().m_leftHand;
        Assert.Equal(new[] { 5f }, Radii(hand));
        Assert.Equal(1, archer.GetComponent<ZNetView>().GetZDO().GetInt("melvorio_wisparrow_drawing"));
        Assert.Single(Radii(other.GetComponent<VisEquipment>().m_leftHand));
        archer.m_attackDrawTime = 0f;
        Engine.Frame(0.4f);
        Assert.Single(Radii(hand));
        Engine.Frame(0.2f);
        Assert.Empty(Radii(hand));

        archer.m_ammoItem = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
        archer.m_attackDrawTime = 0.5f;
        Engine.Frame();
        Assert.Empty(Radii(hand));
    }

    [Fact]
    public void NewRadiiReachLiveArrowsAndGlowsAndLandingGlowsKeepTheirTime()
    {
        var archer = Program.MakePlayer(true);
        Program.GiveArrows(archer);
        archer.m_attackDrawTime = 0.5f;
        var arrow = Arrow();
        var boar = Boar(5f);
        Arrow().Setup(null, new Vector3(0f, 0f, 50f));
        Enumerable.Range(0, 10).ToList().ForEach(_ => Engine.Frame());
        Engine.Frame(30f);

        Plugin.FlightRadius.Value = 4f;
        Plugin.LandingRadius.Value = 20f;
        Plugin.DrawRadius.Value = 8f;

        Assert.Equal(new[] { 4f }, Radii(arrow));
        Assert.Equal(new[] { 4f }, Radii(ArrowItem.ProjectilePrefab.transform));
        Assert.Equal(new[] { 8f }, Radii(archer.GetComponent<VisEquipment>().m_leftHand));
        Assert.Equal(new[] { 20f }, Radii(boar));
        Engine.Frame(30f);
        Assert.Empty(Radii(boar));
    }
}

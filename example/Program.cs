// The example host: plays the loader's part and the game's around the plug-in, then prints what the mod did.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WisplightArrows;
using Object = UnityEngine.Object;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        // The first argument, when given, is the folder the plug-in's config file is read from and
        // saved to; otherwise it is BepInEx/config under the working folder.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        // The plug-in comes first, so what it hooks into the scene's and database's Awake is there
        // when WakeWorld creates them; GiveArrows finds the arrow in the database only because of
        // this order.
        LoadPlugin();
        WakeWorld();
        // The second argument picks the language, English by default.
        Localization.instance.SetLanguage(args.Length > 1 ? args[1] : "English");
        // This is a mist column 3 m round at z = 30, which the arrow crosses on its flight along z
        // from 0 to the boar at 40.
        new GameObject("Mist") { transform = { position = new Vector3(0f, 0f, 30f) } }.AddComponent<Mister>().m_radius = 3f;
        var boar = MakeBoar(40f);
        var player = MakePlayer(true);
        var ammo = GiveArrows(player);
        // Register appends the arrow's recipe, so it is the last one.
        var recipe = ObjectDB.instance.m_recipes.Last();
        Console.WriteLine("Arrow: " + Localization.instance.Localize(ammo.m_shared.m_name));
        Console.WriteLine($"Recipe: {string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount))} at " +
            $"{(recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "no station")} level {recipe.m_minStationLevel}, makes {recipe.m_amount}");

        // One second of draw is a full draw, and a frame lets the plug-in react before the glow
        // round the hand is read.
        player.m_attackDrawTime = 1f;
        Engine.Frame();
        Console.WriteLine($"Draw glow: {Radius(player)} m round the left hand");
        // The draw is set back to zero before the shot.
        player.m_attackDrawTime = 0f;
        // The arrow starts at hand height and flies 60 m/s along z.
        var arrow = Object.Instantiate(ammo.m_shared.m_attack.m_attackProjectile, new Vector3(0f, 1.5f, 0f), Quaternion.identity);
        arrow.GetComponent<Projectile>().Setup(player, new Vector3(0f, 0f, 60f));
        // Frames run until a force field appears under the boar (the landing glow parented to it
        // on the hit) or until 100 frames have passed.
        for (var frame = 0; frame < 100 && Radius(boar) == ""; frame++)
        {
            Engine.Frame();
        }

        // StartsWith matches the trail points by name, whatever suffix their copies got.
        var points = Object.FindObjectsByType<ParticleSystemForceField>(FindObjectsSortMode.None).Where(f => f.name.StartsWith("melvorio_wisparrow_trail"));
        Console.WriteLine($"Trail points dropped in the mist at z = {string.Join(", ", points.Select(p => p.transform.position.z))}");
        Console.WriteLine($"Landing glow on the boar: {Radius(boar)} m");
    }

    public static GameObject LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    public static void WakeWorld()
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
    }

    public static Character MakeBoar(float z)
    {
        var boar = new GameObject("Boar") { transform = { position = new Vector3(0f, 1.5f, z) } };
        boar.AddComponent<SphereCollider>();
        return boar.AddComponent<Character>();
    }

    public static Player MakePlayer(bool local)
    {
        var body = new GameObject("Player");
        var hand = new GameObject("LeftHand") { transform = { localPosition = new Vector3(-0.3f, 1.4f, 0.3f) } };
        hand.transform.SetParent(body.transform, false);
        body.AddComponent<ZNetView>();
        body.AddComponent<VisEquipment>().m_leftHand = hand.transform;
        var player = body.AddComponent<Player>();
        Player.m_localPlayer = local ? player : Player.m_localPlayer;
        return player;
    }

    public static ItemDrop.ItemData GiveArrows(Player player)
    {
        var ammo = ObjectDB.instance.GetItemPrefab("melvorio_wisparrow").GetComponent<ItemDrop>().m_itemData.Clone();
        player.GetInventory().AddItem(ammo);
        return player.m_ammoItem = ammo;
    }

    /// <summary>
    /// Joins the end ranges of all force fields on the object and its children; an empty string
    /// means there are none, which the loop above waits on.
    /// </summary>
    private static string Radius(Component holder) => string.Join(", ", holder.gameObject.GetComponentsInChildren<ParticleSystemForceField>().Select(f => f.endRange));
}

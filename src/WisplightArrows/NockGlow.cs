using System.Collections.Generic;
using UnityEngine;

namespace WisplightArrows;

// Parts the mist around an archer while a wisplight arrow is drawn on the bow: a flag on the player, so every machine sees the draw, and a glow copied into the archer's hand.
internal static class NockGlow
{
    private const string DrawingKey = "melvorio_wisparrow_drawing";

    // How long after the draw ends the player stays marked, so a flag that flickers over the network doesn't flicker the cloud.
    private const float Linger = 0.5f;

    private static readonly Dictionary<Player, GameObject> Shown = new Dictionary<Player, GameObject>();
    private static readonly List<Player> Gone = new List<Player>();
    private static readonly Dictionary<Player, float> LastDrawn = new Dictionary<Player, float>();

    private static bool _sent;
    private static Player _sentFor;

    public static void Update()
    {
        // Every archer there is, not only this client.
        var mine = Player.m_localPlayer;
        if (mine != null)
        {
            // This client only writes its own flag; other players are read from their synced
            // state.
            Send(mine, IsDrawingWisplight(mine));
        }

        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null)
            {
                continue;
            }

            // The local player uses the value just sent rather than the ZDO, so the glow doesn't
            // wait on the network round trip.
            var drawing = player == mine ? _sent : Flag(player);
            if (drawing)
            {
                LastDrawn[player] = Time.time;
            }
            else if (LastDrawn.TryGetValue(player, out var stopped) && Time.time - stopped < Linger)
            {
                drawing = true;
            }

            // A glow that failed to spawn is stored as null and retried on the next frame while
            // the draw lasts.
            Shown.TryGetValue(player, out var glow);
            if (drawing && glow == null)
            {
                Shown[player] = Show(player);
            }
            else if (!drawing && glow != null)
            {
                Object.Destroy(glow);
                Shown.Remove(player);
            }
        }

        // A player that is gone, or whose glow is gone, is dropped.
        foreach (var pair in Shown)
        {
            // Unity's null check also catches destroyed players and glows, so entries left by
            // players that leave are dropped here.
            if (pair.Key == null || pair.Value == null)
            {
                Gone.Add(pair.Key);
            }
        }

        foreach (var player in Gone)
        {
            if (Shown.TryGetValue(player, out var glow) && glow != null)
            {
                Object.Destroy(glow);
            }

            Shown.Remove(player);
            LastDrawn.Remove(player);
        }

        // The scratch list is reused each frame to avoid allocating.
        Gone.Clear();
    }

    public static void ApplyRadius()
    {
        foreach (var glow in Shown.Values)
        {
            if (glow == null)
            {
                continue;
            }

            foreach (var field in glow.GetComponentsInChildren<ParticleSystemForceField>(true))
            {
                field.endRange = Plugin.DrawRadius.Value;
            }
        }
    }

    public static void Reset()
    {
        // Clears this player's flag on unload so other machines don't keep showing a glow for it.
        if (Player.m_localPlayer != null)
        {
            Send(Player.m_localPlayer, false);
        }

        foreach (var glow in Shown.Values)
        {
            if (glow != null)
            {
                Object.Destroy(glow);
            }
        }

        Shown.Clear();
        LastDrawn.Clear();
        _sent = false;
        _sentFor = null;
    }

    private static bool IsDrawingWisplight(Player player)
    {
        // Any draw at all counts; a bow that isn't pulled never parts the mist.
        if (player.GetAttackDrawPercentage() <= 0f)
        {
            return false;
        }

        var ammo = player.GetAmmoItem();
        return ammo != null && ammo.m_dropPrefab != null && ammo.m_dropPrefab.name == "melvorio_wisparrow";
    }

    private static bool Flag(Player player)
    {
        var zNet = player.GetComponent<ZNetView>();
        return zNet != null && zNet.IsValid() && zNet.GetZDO().GetInt(DrawingKey) == 1;
    }

    // Only the owner of the player's ZNetView writes the flag.
    private static void Send(Player player, bool drawing)
    {
        // Writes only on change, to avoid a ZDO write every frame; a new local player always gets
        // one write.
        if (drawing == _sent && player == _sentFor)
        {
            return;
        }

        var zNet = player.GetComponent<ZNetView>();
        if (zNet == null || !zNet.IsValid() || !zNet.IsOwner())
        {
            return;
        }

        zNet.GetZDO().Set(DrawingKey, drawing ? 1 : 0);
        _sent = drawing;
        _sentFor = player;
    }

    // The glow goes into the left hand, or onto the player when there is none.
    private static GameObject Show(Player player)
    {
        var template = ArrowItem.NockTemplate;
        var hands = player.GetComponent<VisEquipment>();
        // The hand is resolved before the template check, but nothing is made without a template.
        var hand = hands != null && hands.m_leftHand != null ? hands.m_leftHand : player.transform;
        if (template == null)
        {
            return null;
        }

        var glow = Object.Instantiate(template, hand.position, Quaternion.identity);
        // Keeps the world position when parented, so the glow follows the hand from where it was
        // spawned.
        glow.transform.SetParent(hand, true);
        foreach (var field in glow.GetComponentsInChildren<ParticleSystemForceField>(true))
        {
            field.endRange = Plugin.DrawRadius.Value;
        }

        return glow;
    }
}

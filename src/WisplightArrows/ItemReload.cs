/*
 * Replace puts item prefabs into ZNetScene's prefab list and its name-hash map and into ObjectDB's
 * item list, first removing other objects that share the item's name, then has ObjectDB rebuild
 * its lookups once. Repoint walks the live copies of items in the local inventory, in every loaded
 * container, on the ground, and any passed in, and moves each to the prefab a caller-given lookup
 * returns for its name. A copy that shared the old prefab's stat block gets the new prefab's block
 * as well.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WisplightArrows;

// Puts items into ZNetScene and ObjectDB, replacing stale entries of the same name and rebuilding their lookups.
internal static class ItemReload
{
    /// <summary>
    /// Read when it is called, so it reflects whether a world scene exists at that moment.
    /// </summary>
    public static bool KeepOnUnload => ZNetScene.instance != null;

    private static readonly FieldInfo NamedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

    /// <summary>
    /// A null scene or db skips that side; null items are skipped.
    /// </summary>
    public static void Replace(ZNetScene scene, ObjectDB db, IEnumerable<GameObject> items)
    {
        var registered = false;
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }

            if (scene != null)
            {
                // The item itself is kept, so calling Replace twice with the same item leaves one
                // copy.
                scene.m_prefabs.RemoveAll(p => p != item && p != null && p.name == item.name);
                if (!scene.m_prefabs.Contains(item))
                {
                    scene.m_prefabs.Add(item);
                }

                ((Dictionary<int, GameObject>)NamedField.GetValue(scene))[item.name.GetStableHashCode()] = item;
            }

            // An item already in the list doesn't set registered, so a repeat call doesn't rebuild
            // the registers.
            if (db != null && !db.m_items.Contains(item))
            {
                db.m_items.RemoveAll(i => i == null || (i != item && i.name == item.name));
                db.m_items.Add(item);
                registered = true;
            }
        }

        if (registered)
        {
            // Runs once after all items, and only when the db list changed.
            UpdateRegisters?.Invoke(db, null);
        }
    }

    // Points held, stored and laid down copies at the current prefab of their name, and returns how many were changed.
    public static int Repoint(Func<string, GameObject> current, params ItemDrop.ItemData[] more)
    {
        var repointed = 0;

        void One(ItemDrop.ItemData item)
        {
            var was = item?.m_dropPrefab;
            if (was == null)
            {
                return;
            }

            // A null result means "leave it alone", so the lookup decides which names are touched.
            var now = current(was.name);
            if (now == null || now == was)
            {
                return;
            }

            // Taken before m_dropPrefab changes, since it is read from the old prefab.
            var shared = was.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            item.m_dropPrefab = now;

            // Copies that share the old prefab's stat block change numbers by reference.
            if (shared != null && item.m_shared == shared)
            {
                // Copies holding their own stat block keep it.
                item.m_shared = now.GetComponent<ItemDrop>().m_itemData.m_shared;
            }

            repointed++;
        }

        if (Player.m_localPlayer != null)
        {
            foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
            {
                One(item);
            }
        }

        // Only containers that are currently loaded are found.
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (container != null && container.GetInventory() != null)
            {
                foreach (var item in container.GetInventory().GetAllItems())
                {
                    One(item);
                }
            }
        }

        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop != null)
            {
                One(drop.m_itemData);
            }
        }

        // For copies held anywhere the searches above don't reach; null entries are skipped inside
        // One.
        if (more != null)
        {
            foreach (var item in more)
            {
                One(item);
            }
        }

        return repointed;
    }
}

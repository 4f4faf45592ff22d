/*
 * Harmony patches that make the game treat the open food panel like an open inventory: the cursor
 * is freed, the scroll wheel goes to the list and not the view, and the game's menu is held back.
 * Leaving the world closes the panel, releases the pause and clears the cached food and larder
 * data, so the next world is read afresh. Biomes gives the ranks used to sort foods by where they
 * come from, and the names for those biomes and ranks.
 */
namespace TomeOfFoods;

// The panel's own patches, which do not belong to any one tab, and the patch that
// keeps the game's menu from opening over it.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Whether the panel wants the cursor: it is open and a character is in the world.
internal static class PanelPointer
{
    /// <summary>
    /// Requiring a local character keeps the cursor patches idle outside the world, even if the
    /// panel is marked open.
    /// </summary>
    internal static bool Wanted => FoodPanel.IsOpen && Player.m_localPlayer != null;
}

// While the panel is open, the cursor is freed and shown.
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class GameCamera_UpdateMouseCapture_Panel
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // This runs after the game's own cursor handling, so the unlocked, visible cursor is what
        // stays in effect.
        if (!PanelPointer.Wanted)
        {
            return;
        }

        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

// The game treats the open panel like an open inventory.
[HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
internal static class PlayerController_InInventoryEtc_Panel
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        if (PanelPointer.Wanted)
        {
            // The result is only ever forced to true; when the panel does not want the pointer,
            // the game's own answer stands.
            __result = true;
        }
    }
}

// A scroll over the list should not turn the view as well: while the panel is
// open, the wheel reads as still to the game.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class ZInput_GetMouseScrollWheel_Panel
{
    [HarmonyPostfix]
    private static void Postfix(ref float __result)
    {
        // This checks only whether the panel is open, not whether a character exists, unlike the
        // cursor patches.
        if (__result == 0f || !FoodPanel.IsOpen)
        {
            return;
        }

        __result = 0f;
    }
}

// The game's own menu does not open over the panel, nor right after it closes.
[HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
internal static class Menu_Show_Panel
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Returning false skips the game's Menu.Show entirely.
        return !FoodPanel.IsOpen && !FoodPanel.JustClosed;
    }
}

// Leaving the world closes the panel and forgets what was read from it.
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
internal static class ZNet_Shutdown_Panel
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        FoodPanel.Close();
        TomePause.Release();
        // Pantry.Reset also resets Provenance, so the next All call rebuilds everything from the
        // next world's database.
        Pantry.Reset();
        Larder.Reset();
    }
}

// The order in which a character reaches the biomes, as ranks used to sort the
// foods by where they come from.
internal static class Biomes
{
    // The highest rank; Swamp and Ocean share one.
    internal const int Ranks = 8;

    // The rank of a biome, 0 for one that has none.
    internal static int Rank(Heightmap.Biome biome)
    {
        // Any biome not listed, including none, gets 0, which Describe sorts after every known
        // biome when choosing a cooking station.
        return biome switch
        {
            Heightmap.Biome.Meadows => 1,
            Heightmap.Biome.BlackForest => 2,
            Heightmap.Biome.Swamp => 3,
            Heightmap.Biome.Ocean => 3,
            Heightmap.Biome.Mountain => 4,
            Heightmap.Biome.Plains => 5,
            Heightmap.Biome.Mistlands => 6,
            Heightmap.Biome.AshLands => 7,
            Heightmap.Biome.DeepNorth => 8,
            _ => 0
        };
    }

    // Reading order, the earliest biome first, each with its name.
    internal static readonly KeyValuePair<Heightmap.Biome, string>[] Order =
    {
        new(Heightmap.Biome.Meadows, "Meadows"),
        new(Heightmap.Biome.BlackForest, "Black Forest"),
        new(Heightmap.Biome.Swamp, "Swamp"),
        new(Heightmap.Biome.Ocean, "Ocean"),
        new(Heightmap.Biome.Mountain, "Mountain"),
        new(Heightmap.Biome.Plains, "Plains"),
        new(Heightmap.Biome.Mistlands, "Mistlands"),
        new(Heightmap.Biome.AshLands, "Ashlands"),
        new(Heightmap.Biome.DeepNorth, "Deep North"),
    };

    /// <summary>
    /// A mask made from all nine biomes in Order.
    /// </summary>
    internal static readonly Heightmap.Biome Every = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
                                                     Heightmap.Biome.BlackForest | Heightmap.Biome.Plains |
                                                     Heightmap.Biome.Ocean | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth |
                                                     Heightmap.Biome.Mistlands;

    // The name of a biome, or none for one not in the list.
    internal static string Name(Heightmap.Biome biome)
    {
        // The first entry with that exact value wins, so a combined mask matches nothing and gives
        // an empty name.
        foreach (var entry in Order)
        {
            if (entry.Key == biome)
            {
                return entry.Value;
            }
        }

        return "";
    }

    // The name of a rank; Swamp and Ocean share rank 3 and are named together.
    internal static string RankName(int rank)
    {
        // Rank 3 is answered before the loop, which would otherwise stop at Swamp. Rank 0, or any
        // rank above 8, gives an empty name.
        if (rank == 3)
        {
            return "Swamp/Ocean";
        }
        foreach (var entry in Order)
        {
            if (Rank(entry.Key) == rank)
            {
                return entry.Value;
            }
        }

        return "";
    }

    // The first biome of a mask in reading order, or none.
    internal static Heightmap.Biome Earliest(Heightmap.Biome mask)
    {
        // Example: a mask holding Plains and Swamp gives Swamp, because Swamp comes earlier in
        // Order. An empty mask gives 0.
        foreach (var entry in Order)
        {
            if ((mask & entry.Key) != 0)
            {
                return entry.Key;
            }
        }

        return 0;
    }

    // The later of two biomes: the one a player has had to reach.
    internal static Heightmap.Biome Later(Heightmap.Biome a, Heightmap.Biome b)
    {
        // On equal ranks the first argument is kept. Example: Swamp and Ocean give a, and a biome
        // of rank 0 never replaces a ranked one.
        return Rank(b) > Rank(a) ? b : a;
    }
}

/*
 * Keeps a registry of chests and cooking fires, filled by Harmony postfixes on their Awake, and on
 * Count rebuilds a per-name stock of what the player carries plus what reachable, accessible
 * chests hold. Count also records which fire prefabs are in reach and clears the memo of station
 * levels, so it must run before Makeable or Of give current answers. Makeable turns the stock into
 * portions: Yield divides held ingredients by recipe amounts, Best keeps the largest yield whose
 * station is near enough, and a cooked food also needs one of its fires in reach. Destroyed chests
 * and fires leave the registry during counting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfFoods
{
    /// <summary>Counts what the player carries and what nearby chests hold.</summary>
    internal static class Larder
    {
        /// <summary>
        /// Every chest seen waking; a destroyed Unity object compares equal to null, and Count
        /// prunes those entries.
        /// </summary>
        private static readonly List<Container> _containers = new List<Container>();
        /// <summary>
        /// Item name key to total stack count over carried items and counted chests; ordinal
        /// comparison so keys match exactly.
        /// </summary>
        private static readonly Dictionary<string, int> _stock = new Dictionary<string, int>(System.StringComparer.Ordinal);
        private static readonly List<CookingStation> _fires = new List<CookingStation>();
        /// <summary>
        /// Prefab names of fires in reach at the last Count; a set, so several fires of one kind
        /// count once.
        /// </summary>
        private static readonly HashSet<string> _firesInReach = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Best station level per station name, valid only for the position of one Count, which is
        /// why Count clears it.
        /// </summary>
        private static readonly Dictionary<string, int> _levels = new Dictionary<string, int>(System.StringComparer.Ordinal);
        /// <summary>
        /// Scratch list reused by LevelInReach so each lookup doesn't allocate a new list.
        /// </summary>
        private static readonly List<CraftingStation> _found = new List<CraftingStation>();
        private static Vector3 _here;
        /// <summary>
        /// True only after a Count with a player; before that LevelInReach answers 0, since _here
        /// has not been set.
        /// </summary>
        private static bool _counted;

        /// <summary>
        /// Radius for fires and stations. A non-positive chest range turns chests off but falls
        /// back to 20 here, so fires and stations are still found.
        /// </summary>
        private static float Reach => TomeOfFoodsMod.ChestRange.Value > 0f ? TomeOfFoodsMod.ChestRange.Value : 20f;

        internal static int Chests { get; private set; }

        internal static void Track(Container container)
        {
            if (container == null || container.GetInventory() == null) return;
            // Cheap to hold, and checked for null at count time.
            _containers.Add(container);
        }

        internal static void Track(CookingStation fire)
        {
            if (fire != null) _fires.Add(fire);
        }

        /// <summary>
        /// Drops every tracked chest and fire and all counted results; with _counted false, station
        /// lookups answer 0 until the next Count.
        /// </summary>
        internal static void Reset()
        {
            _containers.Clear();
            _fires.Clear();
            _firesInReach.Clear();
            _levels.Clear();
            _stock.Clear();
            Chests = 0;
            _counted = false;
        }

        /// <summary>Rebuilds the stock. One pass over what's carried, one over the chest registry.</summary>
        internal static void Count(Player player)
        {
            // Results are cleared before the player check, so a Count with no player leaves empty
            // stock and zero chests rather than old numbers.
            _stock.Clear();
            _firesInReach.Clear();
            _levels.Clear();
            Chests = 0;
            _counted = player != null;
            if (player == null) return;

            AddAll(player.GetInventory());

            // Saved so later station searches in LevelInReach measure from the same point as this
            // count.
            Vector3 here = _here = player.transform.position;
            float reach = Reach;

            // Walks backwards so RemoveAt on a destroyed fire doesn't shift entries still to be
            // visited.
            for (int i = _fires.Count - 1; i >= 0; i--)
            {
                CookingStation fire = _fires[i];
                if (fire == null) { _fires.RemoveAt(i); continue; }   // destroyed
                if (Vector3.Distance(here, fire.transform.position) > reach) continue;
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Stored by prefab name because Food.Fires lists prefab names.
                _firesInReach.Add(Utils.GetPrefabName(fire.gameObject));
            }
            // With chests turned off, only carried items and the fires above count.
            if (TomeOfFoodsMod.ChestRange.Value <= 0f) return;

            long me = player.GetPlayerID();
            // Backwards for the same reason as the fire loop: pruned entries must not shift the
            // rest.
            for (int i = _containers.Count - 1; i >= 0; i--)
            {
                Container container = _containers[i];
                if (container == null) { _containers.RemoveAt(i); continue; }   // destroyed
                if (Vector3.Distance(here, container.transform.position) > TomeOfFoodsMod.ChestRange.Value) continue;
                if (!Mine(container, me)) continue;
                AddAll(container.GetInventory());
                // Counts only chests that passed range and access and added their contents.
                Chests++;
            }
        }

        /// <summary>
        /// Never a tombstone; never a chest that checks guard stones when the player lacks access
        /// there; then by privacy: private only if this player built it, public always, any other
        /// setting never.
        /// </summary>
        private static bool Mine(Container container, long playerId)
        {
            if (container.GetComponent<TombStone>() != null) return false;
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) return false;
            switch (container.m_privacy)
            {
                case Container.PrivacySetting.Private:
                    Piece piece = container.GetComponent<Piece>();
                    return piece != null && piece.GetCreator() == playerId;
                case Container.PrivacySetting.Public:
                    return true;
                default:
                    return false;
            }
        }

        private static void AddAll(Inventory inventory)
        {
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) continue;
                int held;
                // TryGetValue leaves held at 0 for a new name. Example: stacks of 20 and 15 under
                // one name give 35.
                _stock.TryGetValue(item.m_shared.m_name, out held);
                _stock[item.m_shared.m_name] = held + item.m_stack;
            }
        }

        /// <summary>
        /// 0 for an empty key or a name not in the stock.
        /// </summary>
        internal static int Of(string nameKey)
        {
            int n;
            return string.IsNullOrEmpty(nameKey) || !_stock.TryGetValue(nameKey, out n) ? 0 : n;
        }

        private static int Of(ItemDrop item)
        {
            return item == null || item.m_itemData == null || item.m_itemData.m_shared == null
                ? 0 : Of(item.m_itemData.m_shared.m_name);
        }

        /// <summary>How many items the stock covers for this recipe, or 0 if any required part of it isn't
        /// covered. Each craft yields the recipe's amount.</summary>
        private static int Yield(Recipe recipe)
        {
            // All-ingredient recipes take the minimum over requirements, starting at int.MaxValue;
            // any-one-ingredient recipes sum the crafts from each, starting at 0.
            if (recipe == null || recipe.m_resources == null) return 0;
            bool any = recipe.m_requireOnlyOneIngredient;
            bool some = false;
            int crafts = any ? 0 : int.MaxValue;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Requirements with no item or a non-positive amount are ignored, which also keeps
                // the division below from dividing by zero.
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                some = true;
                // Example: needing 2 of A and 3 of B while holding 7 A and 10 B gives 3 and 3, so
                // 3 crafts; with a recipe amount of 2 that is 6 items.
                int c = Of(r.m_resItem) / r.m_amount;
                crafts = any ? crafts + c : System.Math.Min(crafts, c);
            }
            // some is false when every requirement was skipped, which keeps int.MaxValue from
            // coming back as a yield; an amount below 1 counts as 1.
            return some ? crafts * System.Math.Max(1, recipe.m_amount) : 0;
        }

        /// <summary>The best level of matching stations within reach, memoised per station name.</summary>
        private static int LevelInReach(CraftingStation station)
        {
            if (station == null || !_counted) return 0;
            string name = station.m_name ?? "";
            int best;
            if (_levels.TryGetValue(name, out best)) return best;
            best = 0;
            _found.Clear();
            // Searches around _here with Reach, so results match the position of the last Count.
            CraftingStation.FindStationsInRange(name, _here, Reach, _found);
            foreach (CraftingStation near in _found)
                if (near != null) best = System.Math.Max(best, near.GetLevel(true));
            _found.Clear();
            _levels[name] = best;
            return best;
        }

        private static bool StationInReach(Recipe recipe)
        {
            if (recipe.m_craftingStation == null) return true;
            // A missing station reads as level 0 and fails; a minimum level below 1 is treated as
            // 1.
            return LevelInReach(recipe.m_craftingStation) >= System.Math.Max(1, recipe.m_minStationLevel);
        }

        /// <summary>
        /// A recipe with a yield whose station is out of reach sets lacking to its station text; if
        /// several do, the last one wins.
        /// </summary>
        private static int Best(List<Recipe> recipes, ref string lacking)
        {
            int best = 0;
            if (recipes == null) return 0;
            foreach (Recipe recipe in recipes)
            {
                int y = Yield(recipe);
                if (y <= 0) continue;
                if (StationInReach(recipe)) best = System.Math.Max(best, y);
                else lacking = Pantry.StationText(recipe);
            }
            return best;
        }

        /// <summary>Makeable, in portions. A crafted food counts its best recipe; a cooked food counts what
        /// is held raw plus what can be prepared raw, and only when one of its fires is in reach.
        /// <paramref name="lacking"/> names the missing station or fire when nothing can be made.</summary>
        internal static int Makeable(Food food, out string lacking)
        {
            // lacking is reset on every call, since it is an out parameter shared with Best.
            lacking = "";
            int n = 0;
            if (food.Made != null)
            {
                n = Best(food.Made, ref lacking);
            }
            else if (food.RawKey.Length > 0)
            {
                // Held raw counts alongside raw that can be crafted: 4 raw held plus a best recipe
                // yield of 6 gives 10 portions.
                n = Of(food.RawKey) + Best(food.RawMade, ref lacking);
                // Portions that exist but can't be cooked count as 0, and the food's fire is named
                // as what's missing.
                if (n > 0 && !FireInReach(food.Fires)) { lacking = food.FireName; return 0; }
            }
            // Any positive count clears a station left in lacking by another recipe, so lacking is
            // set only when n is 0.
            if (n > 0) lacking = "";
            return n;
        }

        private static bool FireInReach(List<string> fires)
        {
            // A food that lists no fires needs none.
            if (fires == null || fires.Count == 0) return true;
            foreach (string f in fires) if (_firesInReach.Contains(f)) return true;
            return false;
        }
    }

    /// <summary>
    /// Each station and chest registers itself as it wakes; these postfixes are what fill the
    /// registries that Count walks.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingStation_Awake_Larder
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CookingStation __instance)
        {
            Larder.Track(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Larder
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            Larder.Track(__instance);
        }
    }
}

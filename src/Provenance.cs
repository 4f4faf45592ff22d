/*
 * Builds a graph in which every item, piece, station level, creature and choose-one recipe is a
 * string node with a list of Ways, each a floor biome plus the nodes it needs, and then works out
 * the earliest biome for each node. Ensure runs Build once. Build reads recipes, prefabs,
 * vegetation, crops, spawns and traders into _ways and into the public lookup tables. Ensure then
 * runs Solve, which fills _known and _via by seeding the Named table, running a strict fixed point
 * and then a relaxed pass over whatever is still unplaced. BiomeOf, Explain and NeedsOf read those
 * results, and Reset clears all shared state so the next Ensure rebuilds everything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TomeOfFoods
{
    // =========================================================================
    //  Where things come from.
    //
    //  Every item, piece, station and creature in the game is a node, and
    //  each node has one or more ways of being got: a biome it is found in,
    //  together with whatever else that way needs. Solve then asks, in order,
    //  what can be reached with what is already placed.
    //
    //  A thing with more than one way of being got takes the cheapest, because
    //  that is what the player did.
    // =========================================================================
    internal static class Provenance
    {
        /// <summary>
        /// _built is set before Build runs, so a Build or Solve that throws is not retried until
        /// Reset; the tables keep whatever was filled before the exception.
        /// </summary>
        static bool _built;
        internal static void Reset()
        {
            // Every table that Build or Solve writes must be cleared here, because Add only
            // appends; a table left out would carry its old nodes and ways into the next Ensure.
            _built = false;
            _ways.Clear(); _known.Clear(); _via.Clear(); _fixed.Clear();
            _keyOwners.Clear();
            Recipes.Clear(); Cooked.Clear(); Pickables.Clear(); Wild.Clear(); Plants.Clear();
            Sellers.Clear(); Droppers.Clear(); Hives.Clear(); Upgrades.Clear(); Served.Clear();
        }

        internal static void Ensure()
        {
            if (_built) return;
            _built = true;
            // Build and Solve are guarded separately, so Solve still runs over whatever ways Build
            // added before it threw.
            try { Build(); }
            catch (Exception e) { TomeOfFoodsMod.Log.LogError($"Tome of Foods could not read where things come from: {e}"); }
            try { Solve(); }
            catch (Exception e) { TomeOfFoodsMod.Log.LogError($"Tome of Foods could not work out the biomes: {e}"); }
        }

        internal static Heightmap.Biome BiomeOf(string item)
        {
            Ensure();
            Heightmap.Biome b;
            // A null item, or one the solver never placed, reads as None, the same value Weigh
            // treats as a missing need.
            if (item == null || !_known.TryGetValue(item, out b)) return Heightmap.Biome.None;
            return b;
        }

        // the piece a crafting station belongs to, by its root prefab
        internal static string StationPiece(CraftingStation station)
        {
            // The root object's name stands for the station, so a station component on a child of
            // a piece prefab maps to that piece's name; this string is what the 'piece:' and
            // 'station:' nodes are built from.
            if (station == null) return "";
            return station.transform.root.name;
        }

        // the creature whose defeat sets a global key, by its shown name
        internal static string KeyOwnerName(string key)
        {
            GameObject owner;
            // _keyOwners keeps the first creature seen for each key, compared without case; an
            // unknown key, a destroyed owner or an owner without a Character all give an empty
            // string.
            if (string.IsNullOrEmpty(key) || !_keyOwners.TryGetValue(key, out owner) || owner == null) return "";
            var creature = owner.GetComponent<Character>();
            if (creature == null) return "";
            return Pantry.Localize(creature.m_name, owner.name);
        }

        // a place it can be got, together with what is needed for it. Several per
        // node, because there are several ways of getting most things.
        static void Add(string node, Way way)
        {
            // Ways are appended and never merged, so a source read twice yields a duplicate way;
            // Solve keeps only the best way, so an exact duplicate never changes a result.
            if (string.IsNullOrEmpty(node) || way == null) return;
            List<Way> list;
            if (!_ways.TryGetValue(node, out list)) _ways[node] = list = new List<Way>();
            list.Add(way);
        }

        /// <summary>
        /// Fetches the list for a key or creates it, so callers can append without checking first.
        /// </summary>
        static List<T> ListOf<T>(Dictionary<string, List<T>> map, string key)
        {
            List<T> list;
            if (!map.TryGetValue(key, out list)) map[key] = list = new List<T>();
            return list;
        }

        // a node whose biome is understood regardless of how it is got.
        static readonly KeyValuePair<string, Heightmap.Biome>[] Named = new[]
        {
            new KeyValuePair<string, Heightmap.Biome>("QueenBee",       Heightmap.Biome.Meadows),
            new KeyValuePair<string, Heightmap.Biome>("MushroomYellow", Heightmap.Biome.BlackForest),
            new KeyValuePair<string, Heightmap.Biome>("SurtlingCore",   Heightmap.Biome.BlackForest),
            new KeyValuePair<string, Heightmap.Biome>("IronScrap",      Heightmap.Biome.Swamp),
            new KeyValuePair<string, Heightmap.Biome>("OnionSeeds",     Heightmap.Biome.Mountain),
            new KeyValuePair<string, Heightmap.Biome>("SilverOre",      Heightmap.Biome.Mountain),
            new KeyValuePair<string, Heightmap.Biome>("BlackMarble",    Heightmap.Biome.Mistlands),
            new KeyValuePair<string, Heightmap.Biome>("RoyalJelly",     Heightmap.Biome.Mistlands),
            new KeyValuePair<string, Heightmap.Biome>("Sap",            Heightmap.Biome.Mistlands),
            new KeyValuePair<string, Heightmap.Biome>("Fiddleheadfern", Heightmap.Biome.AshLands),
            new KeyValuePair<string, Heightmap.Biome>("GlowWorm",       Heightmap.Biome.DeepNorth),
            new KeyValuePair<string, Heightmap.Biome>("OatSeeds",       Heightmap.Biome.DeepNorth),
            new KeyValuePair<string, Heightmap.Biome>("PoteitrSeeds",   Heightmap.Biome.DeepNorth),
            new KeyValuePair<string, Heightmap.Biome>("Lingonberry",    Heightmap.Biome.DeepNorth),
            new KeyValuePair<string, Heightmap.Biome>("FishRaw",        Heightmap.Biome.BlackForest),
        };

        // what a killed boss leaves you able to reach, in the order the bosses
        // are fought.
        static readonly KeyValuePair<string, Heightmap.Biome>[] BossKeys = new[]
        {
            new KeyValuePair<string, Heightmap.Biome>("defeated_eikthyr",   Heightmap.Biome.BlackForest),
            new KeyValuePair<string, Heightmap.Biome>("defeated_gdking",    Heightmap.Biome.Swamp),
            new KeyValuePair<string, Heightmap.Biome>("defeated_bonemass",  Heightmap.Biome.Mountain),
            new KeyValuePair<string, Heightmap.Biome>("defeated_dragon",    Heightmap.Biome.Plains),
            new KeyValuePair<string, Heightmap.Biome>("defeated_goblinking",Heightmap.Biome.Mistlands),
            new KeyValuePair<string, Heightmap.Biome>("defeated_queen",     Heightmap.Biome.AshLands),
            new KeyValuePair<string, Heightmap.Biome>("defeated_fader",     Heightmap.Biome.DeepNorth),
        };

        /// <summary>
        /// Item nodes are bare prefab names; other nodes carry a prefix: 'piece:',
        /// 'station:&lt;piece&gt;@&lt;level&gt;', 'creature:', 'any:&lt;recipe&gt;' and 'key:'. No
        /// way is ever added under a 'key:' node, so such a node is never placed.
        /// </summary>
        static readonly Dictionary<string, List<Way>> _ways = new Dictionary<string, List<Way>>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the solved biome for each node; a node that is absent here is unplaced, and Get
        /// turns that absence into None.
        /// </summary>
        static readonly Dictionary<string, Heightmap.Biome> _known = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
        /// <summary>
        /// Records the Way that produced each value in _known, for Explain and NeedsOf.
        /// </summary>
        static readonly Dictionary<string, Way> _via = new Dictionary<string, Way>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the Named nodes, which the strict pass skips so their biomes are never replaced.
        /// </summary>
        static readonly HashSet<string> _fixed = new HashSet<string>(StringComparer.Ordinal);
        // the creature whose defeat sets each global key
        static readonly Dictionary<string, GameObject> _keyOwners = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One way of getting a node: the node can be had no earlier than Floor and no earlier than
        /// the latest of its Needs, as Weigh computes. For a choose-one way, the earliest need
        /// counts instead.
        /// </summary>
        internal sealed class Way
        {
            internal Heightmap.Biome Floor;          // its own biome, regardless of how
            internal bool AnyOne;                    // a recipe that lets you choose
            internal bool Station;                   // a station level, not an item
            /// <summary>
            /// For a recipe the order carries no meaning, but in a Station way Needs[0] must be the
            /// 'piece:' node and the rest its upgrade pieces, because Weigh reads them by position.
            /// </summary>
            internal readonly List<string> Needs = new List<string>();
            internal int Level = 1;                  // a station level needs that many less one of its upgrades
            /// <summary>
            /// A short label shown by Explain and AppendWay; it plays no part in solving.
            /// </summary>
            internal string Why = "";
        }

        /// <summary>
        /// Recipes and Cooked are keyed by the made item's prefab name and filled for the recipe
        /// book to read; Solve does not use them.
        /// </summary>
        internal static readonly Dictionary<string, List<Recipe>> Recipes = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<Cooking>> Cooked = new Dictionary<string, List<Cooking>>(StringComparer.Ordinal);

        /// <summary>
        /// One cooking-station conversion into an item: the raw input, the station prefab and the
        /// station's shown name.
        /// </summary>
        internal sealed class Cooking
        {
            internal ItemDrop From;
            internal GameObject Station;
            internal string StationName = "";
        }

        /// <summary>
        /// Lists every pickable prefab for each item it gives, planted or wild; Wild holds only the
        /// items picked directly from world vegetation.
        /// </summary>
        internal static readonly Dictionary<string, List<GameObject>> Pickables = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        internal static readonly HashSet<string> Wild = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Seed prefabs for each crop item, filled by ReadCrops.
        /// </summary>
        internal static readonly Dictionary<string, List<GameObject>> Plants = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<Seller>> Sellers = new Dictionary<string, List<Seller>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<GameObject>> Droppers = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the last hive prefab seen for each honey item; Served likewise keeps the last
        /// feast prefab for each food.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Hives = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// The number of extension pieces recorded for each station piece.
        /// </summary>
        internal static readonly Dictionary<string, int> Upgrades = new Dictionary<string, int>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, GameObject> Served = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// One offer of an item by a trader, as listed in Sellers.
        /// </summary>
        internal sealed class Seller
        {
            internal string Trader = "";
            /// <summary>
            /// Empty when the trader sells the item without waiting for any key.
            /// </summary>
            internal string Key = "";     // the world key it waits for
        }

        // ----- reading the prefab tree ------------------------------------
        static void Build()
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            // Without the object database or the scene, Build adds nothing, and Solve can place
            // only the Named nodes.
            if (db == null || scene == null) return;

            // Collects each station level that some recipe needs, keyed by its node name, so each
            // level gets one station way however many recipes use it.
            var stations = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
            var upgrades = new Dictionary<string, List<string>>(StringComparer.Ordinal); // station -> pieces
            // Maps each grown plant stage back to the seed prefabs that grow into it; ReadCrops
            // reads it once every prefab has been seen.
            var grown = new Dictionary<GameObject, List<GameObject>>();
            var traders = new List<Trader>();
            var creatures = new Dictionary<string, GameObject>(StringComparer.Ordinal);

            foreach (var recipe in db.m_recipes)
            {
                // Disabled recipes and recipes without a result item add no way.
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                string made = recipe.m_item.name;
                ListOf(Recipes, made).Add(recipe);

                var way = new Way { Why = "recipe" };
                // a recipe that requires ONE of several ingredients is reached
                // by the earliest of them, not by all of them.
                var needed = new List<string>();
                // Requirements with a zero amount are left out, so they cannot delay a recipe.
                if (recipe.m_resources != null)
                    foreach (var req in recipe.m_resources)
                        if (req != null && req.m_resItem != null && req.m_amount > 0) needed.Add(req.m_resItem.name);
                // A choose-one recipe gets a separate 'any:' node whose single AnyOne way lists
                // the options, and the recipe needs that node. For example, a recipe taking item A
                // or item B is placed at whichever of A and B is earlier. With only one option,
                // that option becomes a plain need.
                if (recipe.m_requireOnlyOneIngredient && needed.Count > 1)
                {
                    string any = "any:" + recipe.name;
                    var alt = new Way { AnyOne = true, Why = "any one ingredient" };
                    alt.Needs.AddRange(needed);
                    Add(any, alt);
                    way.Needs.Add(any);
                }
                else
                {
                    way.Needs.AddRange(needed);
                }
                if (recipe.m_craftingStation != null)
                {
                    string station = StationPiece(recipe.m_craftingStation);
                    // Levels below 1 are raised to 1, so a recipe at level 0 and a recipe at level
                    // 1 share the node 'station:<piece>@1'.
                    int lvl = Mathf.Max(1, recipe.m_minStationLevel);
                    string skey = "station:" + station + "@" + lvl;
                    stations[skey] = new KeyValuePair<string, int>(station, lvl);
                    way.Needs.Add(skey);
                    way.Why = "made at " + station + " level " + lvl;
                }
                Add(made, way);
            }

            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // Each prefab is read inside its own try, so one failing prefab is logged and
                // skipped without stopping the rest.
                try { ReadPrefab(prefab, upgrades, grown, traders, creatures); }
                catch (Exception e) { TomeOfFoodsMod.Log.LogWarning($"Tome of Foods skipped {prefab.name}: {e.Message}"); }
            }

            // a trader that is loaded but not among the registered prefabs
            foreach (var trader in Resources.FindObjectsOfTypeAll<Trader>())
                if (trader != null && !traders.Contains(trader)) traders.Add(trader);

            // These run after the prefab loop because ReadCrops needs the full grown map,
            // ReadSpawns the creatures, and ReadTraders the traders list and _keyOwners, all of
            // which ReadPrefab fills.
            ReadVegetation();
            ReadCrops(grown);
            ReadSpawns(scene, creatures);
            ReadTraders(traders);

            // Only stations with at least one extension piece get an entry, counted from the lists
            // ReadPrefab built.
            foreach (var u in upgrades) Upgrades[u.Key] = u.Value.Count;
            // a station is only reached by making it, which needs the piece
            // and, for a higher level, its upgrades
            foreach (var st in stations)
            {
                // Example: 'station:P@3' gets a way with Level 3 that needs 'piece:P' first and
                // then every known upgrade of P; Weigh takes the later of the piece and the
                // second-earliest upgrade.
                var way = new Way { Station = true, Level = st.Value.Value, Why = "station level " + st.Value.Value };
                way.Needs.Add("piece:" + st.Value.Key);
                List<string> pieces;
                // A station without upgrades gets only its piece as a need; the strict pass then
                // rejects any level above 1, because fewer than Level - 1 upgrades are present.
                if (upgrades.TryGetValue(st.Value.Key, out pieces)) way.Needs.AddRange(pieces);
                Add(st.Key, way);
            }
            // a creature that is not known to spawn anywhere is placed by its
            // faction, or, for a boss, by the boss before it.
            foreach (var entry in creatures)
            {
                string node = "creature:" + entry.Key;
                // Only a creature with no way yet (no spawn, no growing up or hatching) falls back
                // to its faction or its boss order; this runs after ReadSpawns so spawn ways take
                // precedence.
                if (_ways.ContainsKey(node)) continue;
                var creature = entry.Value.GetComponent<Character>();
                if (creature == null) continue;
                var home = FromFaction(creature.m_faction);
                string why = "by faction";
                // The faction is tried first, and only a creature whose faction maps to None is
                // tried as a boss, by the key its defeat sets.
                if (home == Heightmap.Biome.None)
                {
                    home = BossHome(creature.m_defeatSetGlobalKey);
                    why = "a boss";
                }
                // A creature that neither its faction nor its key can place gets no way here.
                if (home == Heightmap.Biome.None) continue;
                Add(node, new Way { Floor = home, Why = why });
            }
        }

        /// <summary>
        /// Example: the creature setting defeated_gdking is placed at the biome paired with
        /// defeated_eikthyr, which is BlackForest, and the first boss in the list is placed at
        /// Meadows. Keys compare without case, and an unlisted key gives None.
        /// </summary>
        static Heightmap.Biome BossHome(string key)
        {
            if (string.IsNullOrEmpty(key)) return Heightmap.Biome.None;
            // a boss waits for the boss before it, not for its own key
            for (int i = 0; i < BossKeys.Length; i++)
                if (string.Equals(BossKeys[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return i > 0 ? BossKeys[i - 1].Value : Heightmap.Biome.Meadows;
            return Heightmap.Biome.None;
        }

        static void ReadPrefab(GameObject go,
            Dictionary<string, List<string>> upgrades, Dictionary<GameObject, List<GameObject>> grown, List<Trader> traders, Dictionary<string, GameObject> creatures)
        {
            string prefabName = go.name;
            Piece piece = go.GetComponent<Piece>();

            // A piece is reached once all its build materials are and, if it must be built near a
            // station, once that station piece is; a piece naming itself as its station is not
            // made to need itself, which would leave it unplaceable.
            if (piece != null)
            {
                var way = new Way { Why = "built" };
                if (piece.m_resources != null)
                    foreach (var req in piece.m_resources)
                        if (req != null && req.m_resItem != null && req.m_amount > 0) way.Needs.Add(req.m_resItem.name);
                // a structure that needs nothing is there from the start
                if (way.Needs.Count == 0) way.Floor = Heightmap.Biome.Meadows;
                if (piece.m_craftingStation != null)
                {
                    string need = StationPiece(piece.m_craftingStation);
                    if (need.Length > 0 && need != prefabName) way.Needs.Add("piece:" + need);
                }

                Add("piece:" + prefabName, way);
            }

            var feast = go.GetComponent<Feast>();
            // A feast counts only when it is also a piece; its food is the feast's item or else
            // the prefab's own ItemDrop, and getting that food needs the feast piece built.
            if (feast != null && piece != null)
            {
                var food = feast.m_foodItem != null ? feast.m_foodItem : go.GetComponent<ItemDrop>();
                if (food != null)
                {
                    Served[food.name] = go;
                    var way = new Way { Why = "set out as " + prefabName };
                    way.Needs.Add("piece:" + prefabName); Add(food.name, way);
                }
            }

            var ext = go.GetComponent<StationExtension>();
            // An extension is recorded as an upgrade of its station's root piece only when the
            // extension is itself a buildable piece; these lists become the upgrade needs of the
            // station ways.
            if (ext != null && ext.m_craftingStation != null && piece != null)
                ListOf(upgrades, StationPiece(ext.m_craftingStation)).Add("piece:" + prefabName);

            var cook = go.GetComponent<CookingStation>();
            if (cook != null && cook.m_conversion != null)
            {
                // The shown name prefers the cooking station's own name, then the piece name, then
                // the prefab name.
                var stationName = !string.IsNullOrEmpty(cook.m_name) ? cook.m_name : piece != null ? piece.m_name : prefabName;
                foreach (CookingStation.ItemConversion conv in cook.m_conversion)
                {
                    if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                    Convert(conv.m_from.name, conv.m_to.name, prefabName, piece != null, "cooked on " + prefabName);
                    // Cooked is filled only from cooking stations, not from smelters or
                    // fermenters, although all three add conversion ways.
                    ListOf(Cooked, conv.m_to.name).Add(new Cooking { From = conv.m_from, Station = go, StationName = stationName });
                }
            }
            var smelter = go.GetComponent<Smelter>();
            if (smelter != null && smelter.m_conversion != null)
                foreach (Smelter.ItemConversion conv in smelter.m_conversion)
                    if (conv != null && conv.m_from != null && conv.m_to != null)
                        Convert(conv.m_from.name, conv.m_to.name, prefabName, piece != null, "worked in " + prefabName);
            var ferment = go.GetComponent<Fermenter>();
            if (ferment != null && ferment.m_conversion != null)
                foreach (Fermenter.ItemConversion conv in ferment.m_conversion)
                    if (conv != null && conv.m_from != null && conv.m_to != null)
                        Convert(conv.m_from.name, conv.m_to.name, prefabName, piece != null, "fermented in " + prefabName);

            var pickable = go.GetComponent<Pickable>();
            // Every pickable prefab is listed here, whether planted or wild; biome placement
            // happens in ReadVegetation and ReadCrops.
            if (pickable != null && pickable.m_itemPrefab != null)
                ListOf(Pickables, pickable.m_itemPrefab.name).Add(go);
            // what each plant grows into
            var plant = go.GetComponent<Plant>();
            // The map is turned around from plant-to-stages into stage-to-plants, because the
            // pickable sits on the grown stage while the allowed biome sits on the plant.
            if (plant != null && plant.m_grownPrefabs != null)
                foreach (GameObject stage in plant.m_grownPrefabs)
                {
                    if (stage == null) continue;
                    if (!grown.TryGetValue(stage, out var of)) grown[stage] = of = new List<GameObject>();
                    of.Add(go);
                }
            var hive = go.GetComponent<Beehive>();
            if (hive != null && hive.m_honeyItem != null)
            {
                // Honey from a hive and sap from a collector need only the built piece, with no
                // floor of their own.
                Hives[hive.m_honeyItem.name] = go;
                var way = new Way { Why = "from " + prefabName };
                way.Needs.Add("piece:" + prefabName);
                Add(hive.m_honeyItem.name, way);
            }
            var sap = go.GetComponent<SapCollector>();
            if (sap != null && sap.m_spawnItem != null)
            {
                var way = new Way { Why = "from " + prefabName };
                way.Needs.Add("piece:" + prefabName);
                Add(sap.m_spawnItem.name, way);
            }

            // a creature, what it drops, and the key its defeat sets
            var character = go.GetComponent<Character>();
            if (character != null)
            {
                // Every Character is kept for the fallback placement in Build; the first prefab
                // seen setting a global key becomes its owner in _keyOwners.
                creatures[prefabName] = go;
                if (!string.IsNullOrEmpty(character.m_defeatSetGlobalKey) && !_keyOwners.ContainsKey(character.m_defeatSetGlobalKey)) _keyOwners[character.m_defeatSetGlobalKey] = go;
                var drops = go.GetComponent<CharacterDrop>();
                if (drops != null && drops.m_drops != null)
                    foreach (CharacterDrop.Drop drop in drops.m_drops)
                    {
                        if (drop == null || drop.m_prefab == null) continue;
                        // Each drop entry adds a way that needs the creature node, so a dropped
                        // item is placed wherever its dropper is; repeated entries only add equal
                        // ways.
                        ListOf(Droppers, drop.m_prefab.name).Add(go);
                        var way = new Way { Why = "dropped by " + prefabName };
                        way.Needs.Add("creature:" + prefabName); Add(drop.m_prefab.name, way);
                    }
            }
            var grows = go.GetComponent<Growup>();
            if (grows != null && grows.m_grownPrefab != null)
            {
                // An adult can be got wherever its young form is, so an adult with no spawn of its
                // own takes its young's biome.
                var way = new Way { Why = "grows from " + prefabName };
                way.Needs.Add("creature:" + prefabName); Add("creature:" + grows.m_grownPrefab.name, way);
            }
            var egg = go.GetComponent<EggGrow>();
            if (egg != null && egg.m_grownPrefab != null)
            {
                var way = new Way { Why = "hatches from " + prefabName };
                // The hatch way needs the egg's prefab name as an item node, not a 'creature:'
                // node, so the hatched creature follows wherever the egg item is placed.
                way.Needs.Add(prefabName); Add("creature:" + egg.m_grownPrefab.name, way);
            }

            var traderHere = go.GetComponent<Trader>();
            if (traderHere != null) traders.Add(traderHere);
        }

        /// <summary>
        /// The product needs its input and, when the converter is a piece, that built piece; a
        /// converter that is not a piece adds only the input need.
        /// </summary>
        static void Convert(string from, string to, string station, bool isPiece, string why)
        {
            var way = new Way { Why = why };
            way.Needs.Add(from);
            if (isPiece) way.Needs.Add("piece:" + station);
            Add(to, way);
        }

        // what grows wild, placed on the earliest biome the world puts it in
        static void ReadVegetation()
        {
            var zones = ZoneSystem.instance;
            if (zones == null || zones.m_vegetation == null) return;
            var found = new Dictionary<GameObject, Heightmap.Biome>();
            // All enabled entries for one prefab are OR-ed into a single mask, trimmed by
            // Biomes.Every, so a plant listed in several biomes is placed once, at the earliest of
            // them.
            foreach (ZoneSystem.ZoneVegetation veg in zones.m_vegetation)
            {
                if (veg == null || !veg.m_enable || veg.m_prefab == null) continue;
                var biome = veg.m_biome & Biomes.Every;
                if (biome == Heightmap.Biome.None) continue;
                Heightmap.Biome had;
                found.TryGetValue(veg.m_prefab, out had);
                found[veg.m_prefab] = had | biome;
            }
            foreach (var kv in found)
            {
                // Example: a bush listed in two biomes has its mask reduced by Biomes.Earliest to
                // one biome, and every item it yields gets that biome as its Floor.
                var first = Biomes.Earliest(kv.Key != null ? kv.Value : Heightmap.Biome.None);
                if (first == Heightmap.Biome.None) continue;
                // Depth starts at 0 and wild is true only for this top call, so only items picked
                // directly from vegetation enter Wild.
                try { ReadYield(kv.Key, first, "found in " + Biomes.Name(first) + " on " + kv.Key.name, 0, true); }
                catch (Exception e) { TomeOfFoodsMod.Log.LogWarning($"Tome of Foods skipped {kv.Key.name}: {e.Message}"); }
            }
        }

        // what a wild thing gives when it is picked, mined or felled, following
        // logs and remains a few steps down
        static void ReadYield(GameObject go, Heightmap.Biome biome, string why, int depth, bool wild)
        {
            // The depth limit stops chains of logs and remains after a few steps, so a prefab that
            // spawns itself cannot recurse without end.
            if (go == null || depth > 4) return;
            var pickable = go.GetComponent<Pickable>();
            if (pickable != null)
            {
                if (pickable.m_itemPrefab != null)
                {
                    Add(pickable.m_itemPrefab.name, new Way { Floor = biome, Why = why });
                    if (wild) Wild.Add(pickable.m_itemPrefab.name);
                }
                // Extra drops share the pickable's biome and reason but are not marked wild.
                Yield(pickable.m_extraDrops, biome, why);
            }
            var destroyed = go.GetComponent<DropOnDestroyed>();
            if (destroyed != null) Yield(destroyed.m_dropWhenDestroyed, biome, why);
            var rock = go.GetComponent<MineRock>();
            if (rock != null) Yield(rock.m_dropItems, biome, why);
            var rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null) Yield(rock5.m_dropItems, biome, why);
            var tree = go.GetComponent<TreeBase>();
            if (tree != null)
            {
                Yield(tree.m_dropWhenDestroyed, biome, why);
                // Logs, sub-logs and remains inherit the biome and reason of the vegetation they
                // came from.
                ReadYield(tree.m_logPrefab, biome, why, depth + 1, false);
            }
            var log = go.GetComponent<TreeLog>();
            if (log != null)
            {
                Yield(log.m_dropWhenDestroyed, biome, why);
                ReadYield(log.m_subLogPrefab, biome, why, depth + 1, false);
            }
            var destructible = go.GetComponent<Destructible>();
            if (destructible != null) ReadYield(destructible.m_spawnWhenDestroyed, biome, why, depth + 1, false);
        }

        static void Yield(DropTable table, Heightmap.Biome biome, string why)
        {
            if (table == null || table.m_drops == null) return;
            // Every entry in the table counts, whatever its chance, each as a way with the given
            // floor.
            foreach (DropTable.DropData drop in table.m_drops)
                if (drop.m_item != null) Add(drop.m_item.name, new Way { Floor = biome, Why = why });
        }

        // what a planted crop yields, placed on the earliest biome it grows in
        static void ReadCrops(Dictionary<GameObject, List<GameObject>> grown)
        {
            foreach (var kv in grown)
            {
                if (kv.Key == null) continue;
                // The crop item comes from the grown stage's pickable, searched through its
                // children including inactive ones.
                var pickable = kv.Key.GetComponentInChildren<Pickable>(true);
                if (pickable == null || pickable.m_itemPrefab == null) continue;
                string item = pickable.m_itemPrefab.name;
                foreach (var seed in kv.Value)
                {
                    var plant = seed.GetComponent<Plant>();
                    ListOf(Plants, item).Add(seed);
                    // Each seed becomes a way at the earliest biome its plant allows, plus its own
                    // piece when the seed is buildable.
                    var way = new Way { Floor = Biomes.Earliest(plant.m_biome & Biomes.Every), Why = "grown as " + seed.name };
                    if (seed.GetComponent<Piece>() != null) way.Needs.Add("piece:" + seed.name);
                    Add(item, way);
                }
            }
        }

        // where creatures and items spawn on their own; a spawn that waits for
        // a key or an event only counts when there is no other
        static void ReadSpawns(ZNetScene scene, Dictionary<string, GameObject> creatures)
        {
            // Only the first SpawnSystem found in the loaded scene is read; with none, no spawn
            // ways are added and creatures rely on the fallback in Build.
            var spawner = UnityEngine.Object.FindAnyObjectByType<SpawnSystem>();
            if (spawner == null || spawner.m_spawnLists == null) return;
            var open = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
            var gated = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
            var prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (SpawnSystemList list in spawner.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                {
                    if (data == null || data.m_prefab == null || !data.m_enabled) continue;
                    var biome = data.m_biome & Biomes.Every;
                    if (biome == Heightmap.Biome.None) continue;
                    string name = data.m_prefab.name;
                    prefabs[name] = data.m_prefab;
                    // Entries that need a global key or an event go into gated, the rest into
                    // open, each OR-ing biome masks per prefab.
                    var into = !string.IsNullOrEmpty(data.m_requiredGlobalKey) || !string.IsNullOrEmpty(data.m_requiredPersistentEvent) ? gated : open;
                    Heightmap.Biome had;
                    into.TryGetValue(name, out had);
                    into[name] = had | biome;
                }
            }
            foreach (var kv in prefabs)
            {
                Heightmap.Biome free, waits;
                open.TryGetValue(kv.Key, out free);
                gated.TryGetValue(kv.Key, out waits);
                // Open biomes win outright, and gated biomes are used only when the prefab has no
                // open spawn at all. Example: open in Plains and gated in Meadows gives Plains.
                var first = Biomes.Earliest(free != Heightmap.Biome.None ? free : waits);
                if (first == Heightmap.Biome.None) continue;
                string why = "spawns in " + Biomes.Name(first);
                // A prefab that is both a creature and an item gets a way under each node.
                if (kv.Value.GetComponent<Character>() != null) Add("creature:" + kv.Key, new Way { Floor = first, Why = why });
                if (kv.Value.GetComponent<ItemDrop>() != null) Add(kv.Key, new Way { Floor = first, Why = why });
            }
        }

        // what traders sell, from where they live, after the key each item waits for
        static void ReadTraders(List<Trader> traders)
        {
            // Repeated offers of the same item by the same shown trader name at the same key are
            // kept once, so a trader counted twice adds one offer.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var trader in traders)
            {
                if (trader == null || trader.m_items == null) continue;
                string name = Pantry.Localize(trader.m_name, trader.name);
                foreach (Trader.TradeItem item in trader.m_items)
                {
                    if (item == null || item.m_prefab == null) continue;
                    string bought = item.m_prefab.name;
                    // A null key is treated as empty, meaning no wait.
                    string key = item.m_requiredGlobalKey ?? "";
                    if (!seen.Add(name + "|" + bought + "|" + key)) continue;
                    ListOf(Sellers, bought).Add(new Seller { Trader = name, Key = key });
                    var way = new Way { Floor = TraderHome(trader.name), Why = "sold by " + trader.name };
                    // A boss key raises the floor to that key's biome; a key set by a known
                    // creature makes the offer need that creature; any other key becomes a 'key:'
                    // need that nothing places, so the strict pass rejects the offer and
                    // relaxation leaves that need out.
                    if (key.Length > 0)
                    {
                        way.Why += " after " + key;
                        Heightmap.Biome boss = Heightmap.Biome.None;
                        foreach (var kv in BossKeys) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) boss = kv.Value;
                        // Example: an offer with a BlackForest floor that waits for
                        // defeated_bonemass gets the later of BlackForest and Mountain.
                        if (boss != Heightmap.Biome.None) way.Floor = Biomes.Later(way.Floor, boss);
                        else if (_keyOwners.TryGetValue(key, out var owner) && owner != null) way.Needs.Add("creature:" + owner.name);
                        else way.Needs.Add("key:" + key);
                    }
                    Add(bought, way);
                }
            }
        }

        /// <summary>
        /// Matched by substring of the prefab name, ignoring case; an unrecognised trader gets
        /// None, so an offer of its with no key has neither floor nor needs and is never placed.
        /// </summary>
        static Heightmap.Biome TraderHome(string prefab)
        {
            if (prefab == null) return Heightmap.Biome.None;
            if (prefab.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) >= 0) return Heightmap.Biome.BlackForest;
            if (prefab.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) >= 0) return Heightmap.Biome.Meadows;
            if (prefab.IndexOf("BogWitch", StringComparison.OrdinalIgnoreCase) >= 0) return Heightmap.Biome.Swamp;
            return Heightmap.Biome.None;
        }

        static Heightmap.Biome FromFaction(Character.Faction faction)
        {
            // Factions without a case here give None, which sends Build on to the boss check; the
            // value 13 is matched by number.
            switch (faction)
            {
                case Character.Faction.AnimalsVeg:
                    return Heightmap.Biome.Meadows;
                case Character.Faction.ForestMonsters:
                    return Heightmap.Biome.BlackForest;
                case Character.Faction.Undead:
                    return Heightmap.Biome.Swamp;
                case Character.Faction.SeaMonsters:
                    return Heightmap.Biome.Ocean;
                case Character.Faction.MountainMonsters:
                    return Heightmap.Biome.Mountain;
                case Character.Faction.PlainsMonsters:
                    return Heightmap.Biome.Plains;
                case Character.Faction.MistlandsMonsters:
                    return Heightmap.Biome.Mistlands;
                case Character.Faction.Dverger:
                    return Heightmap.Biome.Mistlands;
                case Character.Faction.Demon:
                    return Heightmap.Biome.AshLands;
                case (Character.Faction)13:
                    return Heightmap.Biome.DeepNorth;
                default:
                    return Heightmap.Biome.None;
            }
        }

        /// <summary>
        /// Unplaced nodes, including unknown names, read as None.
        /// </summary>
        static Heightmap.Biome Get(string node)
        {
            Heightmap.Biome b;
            return _known.TryGetValue(node, out b) ? b : Heightmap.Biome.None;
        }

        // the LATEST of a way's needs, which is when you have the last thing
        // and so when it becomes possible. Strict makes a missing need disqualify
        // the way. A station at level n needs its piece and only n - 1 of its
        // upgrades, so it is the later of its piece and the (n - 1)th-earliest
        // upgrade. A way that takes any one ingredient takes the earliest.
        static Heightmap.Biome Weigh(Way way, bool strict)
        {
            var f = way.Floor;
            if (way.Station)
            {
                // Needs[0] is the piece node; a missing piece rejects the way when strict, and
                // otherwise the floor stands alone.
                var piece = way.Needs.Count > 0 ? Get(way.Needs[0]) : Heightmap.Biome.None;
                if (piece == Heightmap.Biome.None) { if (strict) return Heightmap.Biome.None; }
                else f = Biomes.Later(f, piece);
                // Level 1 needs no upgrades, so the piece alone decides.
                int r = way.Level - 1; if (r <= 0) return f;
                // Unplaced upgrades are left out of rest; strict mode rejects the way if any
                // upgrade is unplaced or fewer than Level - 1 are known.
                var rest = new List<Heightmap.Biome>(); bool full = true;
                for (int i = 1; i < way.Needs.Count; i++)
                {
                    var n = Get(way.Needs[i]);
                    if (n == Heightmap.Biome.None) full = false; else rest.Add(n);
                }
                if (strict && (!full || rest.Count < r)) return Heightmap.Biome.None;
                if (rest.Count == 0) return f;
                // After sorting by Rank, index r - 1 is the r-th earliest upgrade; Min keeps the
                // index in range when relaxation finds fewer. Example: upgrades ranked 1, 3 and 2
                // sort to 1, 2, 3, and Level 3 takes rank 2.
                rest.Sort((a, b) => Biomes.Rank(a).CompareTo(Biomes.Rank(b)));
                return Biomes.Later(f, rest[Mathf.Min(r, rest.Count) - 1]);
            }
            if (way.AnyOne)
            {
                var early = Heightmap.Biome.None;
                foreach (var n in way.Needs)
                {
                    // Unplaced options are passed over even when strict, so an 'any:' node is
                    // placed as soon as one option is.
                    var b = Get(n); if (b == Heightmap.Biome.None) continue;
                    if (early == Heightmap.Biome.None || Biomes.Rank(b) < Biomes.Rank(early)) early = b;
                }
                if (early != Heightmap.Biome.None) return Biomes.Later(f, early);
                // With no option placed, the floor is returned; for the 'any:' ways Build makes,
                // that is None, meaning unplaced.
                return f;
            }
            foreach (var n in way.Needs)
            {
                var b = Get(n);
                // A plain way takes its latest need; in relaxed mode an unplaced need is simply
                // left out.
                if (b == Heightmap.Biome.None) { if (strict) return Heightmap.Biome.None; continue; }
                f = Biomes.Later(f, b);
            }
            return f;
        }

        // ========================================================================
        //  First a strict fixed point: a node is only placed once every one of
        //  its needs is. Then a relaxation over what is still unplaced, in which
        //  a missing need is skipped instead of disqualifying the way.
        // ========================================================================
        static void Solve()
        {
            // what the tome names outright is true by definition, and it is the
            // anchor every recipe built out of it is measured against.
            foreach (var kv in Named)
            {
                // Named nodes go into _fixed so the strict pass never replaces them, and since
                // they are in _known they also land in baseline, so relaxation skips them too.
                _known[kv.Key] = kv.Value; _fixed.Add(kv.Key);
                _via[kv.Key] = new Way { Floor = kv.Value, Why = "named in the tome" };
            }

            // STRICT first: a food is not placed until EVERY one of its
            // ingredients is.
            for (int pass = 0; pass < 60; pass++)
            {
                // A pass can place nodes whose needs were placed in an earlier pass or earlier in
                // the same pass; the loop stops once a pass changes nothing, or after its pass
                // limit.
                bool moved = false;
                foreach (var kv in _ways)
                {
                    if (_fixed.Contains(kv.Key)) continue;
                    var best = Heightmap.Biome.None; Way how = null;
                    foreach (var w in kv.Value)
                    {
                        var got = Weigh(w, strict: true);
                        if (got == Heightmap.Biome.None) continue;
                        // Among all ways the lowest Rank wins, and on a tie the way listed first
                        // keeps it.
                        if (best == Heightmap.Biome.None || Biomes.Rank(got) < Biomes.Rank(best))
                        { best = got; how = w; }
                    }
                    if (best == Heightmap.Biome.None) continue;
                    Heightmap.Biome cur;
                    // In the strict pass a node only ever moves to an earlier biome, never to a
                    // later one.
                    if (!_known.TryGetValue(kv.Key, out cur) || Biomes.Rank(cur) > Biomes.Rank(best))
                    {
                        _known[kv.Key] = best; _via[kv.Key] = how; moved = true;
                    }
                }
                if (!moved) break;
            }

            // RELAXATION, only over what the strict pass left unplaced.
            var baseline = new HashSet<string>(_known.Keys, StringComparer.Ordinal);
            for (int pass = 0; pass < 30; pass++)
            {
                bool moved = false;
                foreach (var kv in _ways)
                {
                    if (baseline.Contains(kv.Key)) continue;
                    var best = Heightmap.Biome.None; Way how = null;
                    foreach (var w in kv.Value)
                    {
                        var got = Weigh(w, strict: false);
                        if (got == Heightmap.Biome.None) continue;
                        if (best == Heightmap.Biome.None || Biomes.Rank(got) < Biomes.Rank(best))
                        { best = got; how = w; }
                    }
                    if (best == Heightmap.Biome.None) continue;
                    Heightmap.Biome cur;
                    // Unlike the strict pass, a relaxed value is replaced whenever it differs,
                    // since a need placed in a later pass can move the result either earlier or
                    // later.
                    if (!_known.TryGetValue(kv.Key, out cur) || cur != best)
                    { _known[kv.Key] = best; _via[kv.Key] = how; moved = true; }
                }
                if (!moved) break;
            }
        }

        // ================================================================
        //  Reporting
        // ================================================================
        internal static string Summary()
        {
            // Reads the tables as they stand and does not call Ensure; the last figure compares
            // placed nodes with nodes that have any way.
            return $"Read: {Recipes.Count} recipes, {Cooked.Count} cooked, {Pickables.Count} picked " +
                   $"({Wild.Count} wild), {Plants.Count} farmed, {Droppers.Count} dropped, {Sellers.Count} sold, " +
                   $"{Upgrades.Count} stations with upgrades. {_known.Count} of {_ways.Count} things placed.";
        }

        // a node's biome and the way that placed it, or, when it is unplaced,
        // up to three of the ways that were tried
        internal static string Explain(string node)
        {
            var sb = new StringBuilder(node).Append(" = ");
            Heightmap.Biome b;
            // Does not call Ensure; an unplaced node lists at most its first three ways, each with
            // its needs and their current biomes.
            if (!_known.TryGetValue(node, out b)) { sb.Append("unknown"); if (!_ways.TryGetValue(node, out var ways) || ways.Count == 0) sb.Append(" (no way of getting it was found)"); else { sb.Append(" ("); for (int i = 0; i < ways.Count && i < 3; i++) { if (i > 0) sb.Append("; "); AppendWay(sb, ways[i]); } sb.Append(')'); } return sb.ToString(); }
            sb.Append(Biomes.Name(b));
            Way w;
            // The winning way follows an arrow; Named nodes show their reason with no needs.
            if (_via.TryGetValue(node, out w) && w != null) { sb.Append("  <-  "); AppendWay(sb, w); }
            return sb.ToString();
        }

        static void AppendWay(StringBuilder sb, Way way)
        {
            sb.Append(way.Why);
            // Example output: 'made at P level 2: A=Meadows, station:P@2=?', where ? marks an
            // unplaced need.
            if (way.Needs.Count == 0) return;
            sb.Append(": ");
            for (int i = 0; i < way.Needs.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                var b = Get(way.Needs[i]);
                sb.Append(way.Needs[i]).Append('=').Append(b == Heightmap.Biome.None ? "?" : Biomes.Name(b));
            }
        }

        // the needs of the way that placed the node
        internal static List<string> NeedsOf(string node)
        {
            Way w;
            // Returns the winning way's own Needs list rather than a copy, so changing it changes
            // the solver's data; null when no way placed the node.
            return _via.TryGetValue(node, out w) && w != null ? w.Needs : null;
        }
    }
}

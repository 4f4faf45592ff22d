/*
 * The foods, from the start's world: the table (job 4), where foods come from (job 5), Have and
 * Make (job 6) and the report (job 16); then the rules they rest on: the biome solver, the fork
 * rule, Number and Minutes, Localize's fallbacks, Larder's yields and chest rules, and Flags.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TomeOfFoods.Tests
{
    /// <summary>
    /// Each test reads the start's world, whose 11 readable foods give the counts and cells
    /// asserted below. Cells are counted from 0 at the name: 1 is the type, 2 is Have, 3 is Make,
    /// 13 is the biome, 14 is the source and 15 is the ingredients.
    /// </summary>
    public class TableTests : HostTest
    {
        [Fact]
        public void The_table_lists_every_food_with_its_icon_and_figures_and_leaves_out_one_without_an_icon_or_name()
        {
            // This food's name key is left without a translation. It is expected to get no row at
            // all, not even under the bare key, so the count stays at 11.
            World.Food("Untold", "Untold", 10, 10, 0, 1, 600, 0.1f, 10).m_itemData.m_shared.m_name = "$item_untold_word";
            string screen = Run("key F3", "frame");
            Assert.Null(Row(screen, "item_untold_word"));
            Assert.Contains("count: Showing 11 of 11 foods", screen);
            Assert.Equal(11, Rows(screen).Length);
            // Ghost Soup is in the start's world but must be left out of the table.
            Assert.Null(Row(screen, "Ghost Soup"));
            // Have is empty and Make is 2. The three stats 20, 12 and 60 add up to the 92 cell,
            // and 30m is the 1800 seconds that the report shows for this food.
            Assert.Equal("[SapBread] Sap Bread | Eitr |  | 2 | 20 | 12 | 60 | 92 | 2 | <b>98</b> | 30m | 0.5 | 10 | Mistlands | Cauldron (1) | Sap, 2 Honey",
                Row(screen, "Sap Bread"));
            // Honey has no ingredients, so its row ends in an empty cell. TrimEnd drops the
            // trailing space left behind by that cell's separator.
            Assert.Equal("[Honey] Honey | Stamina | 4 |  | 8 | 35 |  | 43 | 1 | <b>46</b> | 15m | 0.2 | 50 | Meadows | Beehive |",
                Row(screen, "Honey").TrimEnd());
        }

        [Fact]
        public void The_table_refreshes_about_once_a_second_and_at_once_on_a_setting_change()
        {
            // Two carrots are added to the player's inventory after the first read. The first 30
            // frames still show 6 and the next 30 show 8, so the table is not refreshed every
            // frame.
            Run("key F3", "frame");
            World.Give(World.Player.GetInventory(), "Carrot", 2);
            Assert.Equal("6", Cell(Row(Run("frame 30"), "Carrot"), 2));
            Assert.Equal("8", Cell(Row(Run("frame 30"), "Carrot"), 2));
            // Changing a setting refreshes the table within one frame. With no chest range, only
            // the 2 carried carrots are counted.
            Assert.Equal("2", Cell(Row(Run("set General/Chest Range = 0", "frame"), "Carrot"), 2));
        }

        [Fact]
        public void An_empty_table_says_whether_nothing_matched_or_nothing_could_be_read()
        {
            // These filters leave no row, which the panel must report as nothing matching, not as
            // a failed read.
            Assert.Contains("empty: No foods match.", Run("set Panel/Biomes = 4", "set Panel/Types = Eitr", "key F3", "frame"));
            Run("key Escape");
            World.Leave();
            // Clearing the item database before the reload leaves nothing to read. That case must
            // give the other empty message, along with "0 of 0".
            ObjectDB.instance.m_items.Clear();
            World.Load();
            string screen = Run("key F3", "frame");
            Assert.Contains("empty: No foods could be read from this world.", screen);
            Assert.Contains("Showing 0 of 0 foods", screen);
        }

        [Fact]
        public void Each_kind_of_source_gets_its_biome_source_ingredients_and_notes()
        {
            // The notes for recipe yield, feasts, seeds and the trader appear only in the hover
            // tip. For that reason a row is hovered only when a note is expected.
            string screen = Run("key F3", "frame");
            (string food, string biome, string source, string ingredients, string note)[] expected =
            {
                ("Carrot Soup", "Black Forest", "Cauldron (1)", "3 Carrot, Yellow Mushroom", null),
                ("Fish Stew", "Swamp", "Cauldron (2)", "2 Raw Fish, Yellow Mushroom", null),
                ("Berry Jam", "Meadows", "Cauldron (1)", "2 Raspberries or 2 Cloudberries", "Recipe makes 2."),
                ("Meadows Feast", "Meadows", "Cauldron (1)", "Cooked Meat, 2 Honey", "A feast: set on a table and eaten from there."),
                ("Cooked Meat", "Meadows", "Campfire", "Raw Meat", null),
                ("Carrot", "Black Forest", "Farmed", "", "Grown from Carrot Seeds."),
                ("Raspberries", "Meadows", "Foraged", "", null),
                ("Honey", "Meadows", "Beehive", "", null),
                ("Sweetbread", "Swamp", "Bought", "", "Sold by Hildir after defeating The Forest Giant."),
                ("Goat Cheese", "Mountain", "Dropped by Goat", "", null),
            };
            foreach (var e in expected)
            {
                string row = Row(screen, e.food);
                Assert.Equal((e.biome, e.source, e.ingredients), (Cell(row, 13), Cell(row, 14), Cell(row, 15)));
                if (e.note == null) continue;
                Run("hover " + e.food);
                Assert.Contains(e.note, Host.TipText());
            }
        }

        [Fact]
        public void Have_counts_the_carried_and_the_open_chests_in_range_and_Make_the_best_recipe_at_a_station_in_reach()
        {
            string screen = Run("key F3", "frame");
            // The local functions read the Have and Make cells from whichever screen is current.
            // Because of that they also follow the reassignment of screen further down.
            string Have(string food) => Cell(Row(screen, food), 2);
            string Make(string food) => Cell(Row(screen, food), 3);
            Assert.Equal(("4", "6", "5"), (Have("Honey"), Have("Carrot"), Have("Raspberries")));
            Assert.Equal(("", "", ""), (Have("Cooked Meat"), Have("Sweetbread"), Have("Goat Cheese")));
            // Make is blank for Fish Stew even though the other recipes show how many can be made.
            Assert.Equal(("2", "4", "2", ""), (Make("Carrot Soup"), Make("Berry Jam"), Make("Sap Bread"), Make("Fish Stew")));

            // Cooked Meat's Raw Meat is in reach but no Campfire is, so Make stays blank and the
            // tip says why. Widening the range to 40 brings a campfire in, and Make becomes 5.
            Assert.Equal("", Make("Cooked Meat"));
            Run("hover Cooked Meat");
            Assert.Contains("The ingredients are in reach, but no Campfire.", Host.TipText());
            Assert.Equal("5", Cell(Row(Run("set General/Chest Range = 40", "frame"), "Cooked Meat"), 3));

            // With a chest range of 0 only carried items count. Honey keeps its 4, while Carrot
            // and Carrot Soup drop to blank.
            screen = Run("set General/Chest Range = 0", "frame");
            Assert.Equal(("4", "", ""), (Have("Honey"), Have("Carrot"), Make("Carrot Soup")));
        }

        [Fact]
        public void The_first_read_of_a_world_writes_the_report_by_biome_then_name_with_how_each_biome_was_worked_out()
        {
            Run("key F3", "frame");
            // The report sits in a TomeOfFoods folder under the test's own config directory, and
            // the first read of a world writes it.
            string[] report = File.ReadAllLines(Path.Combine(ConfigDir, "TomeOfFoods", "report.txt"));
            Assert.StartsWith("Tome of Foods 0.1.0 report, written ", report[0]);
            Assert.StartsWith("11 foods.", report[1]);
            // Each food's heading line is its name followed by two spaces and its bracketed
            // prefab. Keeping only the name gives the order Meadows, Black Forest, Swamp,
            // Mountain, Mistlands, and alphabetical within each biome.
            string[] heads = report.Where(l => l.Contains("  [")).Select(l => l.Substring(0, l.IndexOf("  ["))).ToArray();
            Assert.Equal(new[] { "Berry Jam", "Cooked Meat", "Honey", "Meadows Feast", "Raspberries", "Carrot", "Carrot Soup",
                "Fish Stew", "Sweetbread", "Goat Cheese", "Sap Bread" }, heads);
            // Under the heading come the stats, the source and the biome's derivation. Sap Bread
            // lands in Mistlands because Sap does, even though Honey and the level 1 cauldron are
            // Meadows. Sap's own line then says it was named directly.
            int at = System.Array.IndexOf(report, "Sap Bread  [SapBread]  Mistlands  Eitr");
            Assert.Equal(new[]
            {
                "    hp 20  stamina 12  eitr 60  heal 2  seconds 1800  weight 0.5  stack 10",
                "    source: Cauldron (1)  |  Sap, 2 Honey",
                "    SapBread = Mistlands  <-  made at piece_cauldron level 1: Sap=Mistlands, Honey=Meadows, station:piece_cauldron@1=Meadows",
                "        Sap = Mistlands  <-  named in the tome",
            }, report.Skip(at + 1).Take(4));
            Assert.Contains("    note: Sold by Hildir after defeating The Forest Giant.", report);
        }

        // ----- the rules -------------------------------------------------------------------

        [Fact]
        public void Named_anchors_win_and_an_any_one_recipe_is_placed_at_its_earliest_option()
        {
            // Yellow mushrooms and cloudberries take their named biomes. Berry Jam accepts either
            // Raspberries or Cloudberries, so it is placed at Meadows, the earliest of the two,
            // and not at Plains.
            Run("key F3", "frame");
            Assert.Equal(Heightmap.Biome.BlackForest, Provenance.BiomeOf("MushroomYellow"));
            Assert.Equal(Heightmap.Biome.Plains, Provenance.BiomeOf("Cloudberries"));
            Assert.Equal(Heightmap.Biome.Meadows, Provenance.BiomeOf("BerryJam"));
        }

        [Fact]
        public void The_strict_pass_places_what_it_can_before_the_relaxed_pass_leaves_out_what_nothing_places()
        {
            // The recipe name includes the count of needs, so Pie's two recipes get distinct
            // names.
            Recipe At(ItemDrop made, params Piece.Requirement[] needs) =>
                World.Recipe("Recipe_" + made.name + needs.Length, made, World.Prefab("piece_cauldron").GetComponent<CraftingStation>(), 1, false, needs);
            // Mystery has no source, so nothing can place it and its biome stays None.
            ItemDrop mystery = World.Material("Mystery", "Mystery");
            ItemDrop odd = World.Food("OddStew", "Odd Stew", 20, 20, 0, 1, 600, 1f, 10);
            // OddStew's only recipe needs Mystery. The strict pass therefore cannot place it, and
            // the relaxed pass leaves Mystery out, which puts the stew at Carrot's Black Forest.
            At(odd, Example.World.Needs(mystery, 1), Example.World.Needs(World.Item("Carrot"), 1));
            ItemDrop pie = World.Food("Pie", "Pie", 20, 20, 0, 1, 600, 1f, 10);
            At(pie, Example.World.Needs(mystery, 1), Example.World.Needs(World.Item("Berries"), 1));
            // Pie's carrot-only recipe is placed in the strict pass, at Black Forest. Its recipe
            // that needs Mystery and Berries is not what decides its biome.
            At(pie, Example.World.Needs(World.Item("Carrot"), 1));
            Run("key F3", "frame");
            Assert.Equal(Heightmap.Biome.None, Provenance.BiomeOf("Mystery"));
            Assert.Equal(Heightmap.Biome.BlackForest, Provenance.BiomeOf("OddStew"));
            Assert.Equal(Heightmap.Biome.BlackForest, Provenance.BiomeOf("Pie"));
        }

        [Fact]
        public void A_station_level_needs_its_piece_and_one_upgrade_fewer_than_the_level()
        {
            // The herb rack costs Sap and is added as a cauldron extension. A level 3 recipe then
            // needs two upgrades, and this one brings Mistlands in through the Sap.
            Piece herbs = World.Piece("piece_herbrack", "Herb Rack", Example.World.Needs(World.Item("Sap"), 2));
            CraftingStation cauldron = World.Prefab("piece_cauldron").GetComponent<CraftingStation>();
            herbs.gameObject.AddComponent<StationExtension>().m_craftingStation = cauldron;
            World.Recipe("Recipe_Royal", World.Food("RoyalStew", "Royal Stew", 50, 50, 0, 3, 1800, 1f, 10), cauldron, 3, false,
                Example.World.Needs(World.Item("Carrot"), 1));
            Run("key F3", "frame");
            // A level 1 cauldron needs no upgrade and stays at Meadows. Fish Stew, at level 2,
            // needs one upgrade and is expected at Swamp.
            Assert.Equal(Heightmap.Biome.Meadows, Provenance.BiomeOf("station:piece_cauldron@1"));
            Assert.Equal(Heightmap.Biome.Swamp, Provenance.BiomeOf("FishStew"));
            // Royal Stew needs only Carrot, which is Black Forest, but the level 3 station raises
            // it to Mistlands.
            Assert.Equal(Heightmap.Biome.Mistlands, Provenance.BiomeOf("RoyalStew"));
        }

        [Fact]
        public void A_boss_key_raises_an_offer_to_its_biome_a_creature_key_needs_the_creature_and_an_unknown_key_is_left_out()
        {
            Trader hildir = World.Prefab("TraderHildir").GetComponent<Trader>();
            // The Troll's key is killed_troll and its faction is PlainsMonsters. Hildir's Pepper,
            // which waits on that key, is therefore expected at Plains.
            World.Creature("Troll", "Troll", Character.Faction.PlainsMonsters, "killed_troll");
            hildir.m_items.Add(new Trader.TradeItem { m_prefab = World.Material("Pepper", "Pepper"), m_requiredGlobalKey = "killed_troll" });
            hildir.m_items.Add(new Trader.TradeItem { m_prefab = World.Material("Salt", "Salt"), m_requiredGlobalKey = "unknown_key" });
            Run("key F3", "frame");
            // Sweetbread waits on The Forest Giant and is expected at Swamp, while the giant
            // itself is placed in Black Forest.
            Assert.Equal(Heightmap.Biome.Swamp, Provenance.BiomeOf("Sweetbread"));
            Assert.Equal(Heightmap.Biome.BlackForest, Provenance.BiomeOf("creature:ForestGiant"));
            Assert.Equal(Heightmap.Biome.Plains, Provenance.BiomeOf("Pepper"));
            // Salt waits on a key that no creature or boss gives. The key adds nothing, and Salt
            // is expected at Meadows.
            Assert.Equal(Heightmap.Biome.Meadows, Provenance.BiomeOf("Salt"));
        }

        [Fact]
        public void A_spawn_that_waits_for_a_key_counts_only_where_nothing_spawns_openly()
        {
            GameObject wolf = World.Creature("Wolf", "Wolf", Character.Faction.MountainMonsters, "", World.Material("WolfMeat", "Wolf Meat"));
            // The wolf spawns openly in Plains but only after a key in Meadows. Its meat must take
            // Plains, since the keyed spawn is ignored when an open one exists.
            World.Spawn(wolf, Heightmap.Biome.Plains);
            World.Spawn(wolf, Heightmap.Biome.Meadows, "defeated_dragon");
            GameObject bat = World.Creature("Bat", "Bat", Character.Faction.MountainMonsters, "");
            // The bat has nothing but a keyed spawn, so that spawn is counted and gives Swamp.
            World.Spawn(bat, Heightmap.Biome.Swamp, "defeated_bonemass");
            Run("key F3", "frame");
            Assert.Equal(Heightmap.Biome.Plains, Provenance.BiomeOf("WolfMeat"));
            Assert.Equal(Heightmap.Biome.Swamp, Provenance.BiomeOf("creature:Bat"));
            Assert.Equal(Heightmap.Biome.Mountain, Provenance.BiomeOf("creature:Goat"));
        }

        [Fact]
        public void A_food_leans_to_a_stat_only_when_it_is_more_than_twice_the_others()
        {
            // A is 20 against 10, exactly twice, so it is Balanced, while B's 21 is over twice 10,
            // so it leans to Health. C's eitr of 20 is exactly twice 10, so it is Balanced, while
            // D's 20 is over twice 9, so it leans to Eitr.
            World.Food("EdgeA", "Edge A", 20, 10, 0, 1, 600, 1f, 10);
            World.Food("EdgeB", "Edge B", 21, 10, 0, 1, 600, 1f, 10);
            World.Food("EdgeC", "Edge C", 10, 10, 20, 1, 600, 1f, 10);
            World.Food("EdgeD", "Edge D", 9, 9, 20, 1, 600, 1f, 10);
            string screen = Run("key F3", "frame");
            Assert.Equal(new[] { "Balanced", "Health", "Balanced", "Eitr" },
                new[] { "Edge A", "Edge B", "Edge C", "Edge D" }.Select(f => Cell(Row(screen, f), 1)));
        }

        [Fact]
        public void Numbers_are_whole_or_to_one_place_and_durations_leave_out_a_zero_part()
        {
            // 12.97 rounds to a whole 13, while 12.46 keeps one place as 12.5. A value of 0
            // seconds prints as "0 min", not as an empty string.
            Assert.Equal(new[] { "13", "12.5", "-3", "0" }, new[] { 12.97f, 12.46f, -3.02f, 0f }.Select(Pantry.Number));
            Assert.Equal(new[] { "2 min 5 s", "2 min", "45 s", "0 min" }, new[] { 125.4f, 120f, 45f, 0f }.Select(Pantry.Minutes));
        }

        [Fact]
        public void Localize_falls_back_to_the_fallback_then_the_bare_key()
        {
            // A known key translates to its text. An unknown key gives the fallback, or else the
            // key without its $. Text without a $ is returned as it is, an empty key gives the
            // fallback, and null with no fallback gives an empty string.
            Assert.Equal("Honey", Pantry.Localize("$item_honey", "x"));
            Assert.Equal("fallback", Pantry.Localize("$item_unknown", "fallback"));
            Assert.Equal("item_unknown", Pantry.Localize("$item_unknown", null));
            Assert.Equal("plain", Pantry.Localize("plain", "fallback"));
            Assert.Equal("fallback", Pantry.Localize("", "fallback"));
            Assert.Equal("", Pantry.Localize(null, null));
            // With no localization instance at all, a key still falls back to itself without the
            // $, and no exception is thrown.
            Localization.instance = null;
            Assert.Equal("item_honey", Pantry.Localize("$item_honey", null));
        }

        [Fact]
        public void A_station_upgrade_in_reach_lets_the_higher_recipe_count()
        {
            // A spice rack placed 12 units away gives the cauldron its level 2 upgrade. Fish
            // Stew's Make then becomes 2, and the tip no longer names a missing Cauldron.
            World.Place("piece_spicerack", 12f, 0f);
            string screen = Run("key F3", "frame");
            Assert.Equal("2", Cell(Row(screen, "Fish Stew"), 3));
            Run("hover Fish Stew");
            Assert.DoesNotContain("no Cauldron", Host.TipText());
        }

        [Fact]
        public void Chests_count_only_where_the_character_may_open_them()
        {
            // A private chest made by this player counts and adds 1 Honey. The group chest's 10
            // Honey does not count, so Honey shows 4 carried plus 1, which is 5.
            GameObject mine = World.Place("piece_chest_wood", 4f, 4f);
            mine.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
            mine.GetComponent<Piece>().SetCreator(Example.World.PlayerId);
            World.Give(mine.GetComponent<Container>().GetInventory(), "Honey", 1);
            GameObject group = World.Place("piece_chest_wood", 4f, -4f);
            group.GetComponent<Container>().m_privacy = Container.PrivacySetting.Group;
            World.Give(group.GetComponent<Container>().GetInventory(), "Honey", 10);
            Assert.Equal("5", Cell(Row(Run("key F3", "frame"), "Honey"), 2));

            // This chest carries a ward of radius 3 made by another player. With the range at 21,
            // Raspberries, which showed 5 by default, are expected to show nothing.
            GameObject ward = World.Place("piece_chest_wood", 5f, 1f);
            ward.AddComponent<PrivateArea>().m_radius = 3f;
            ward.GetComponent<Piece>().SetCreator(Example.World.OtherPlayerId);
            Assert.Equal("", Cell(Row(Run("set General/Chest Range = 21", "frame"), "Raspberries"), 2));
        }

        [Fact]
        public void Flags_read_the_last_colon_and_any_letter_but_s_as_unavailable_and_write_back_sorted()
        {
            // Each entry is split at its last colon, so "Odd:Name:s" names "Odd:Name". The later
            // "Honey:u" wins over "Honey:s", and "x" counts as unavailable. The entries ":u" and
            // "bad" are dropped, which leaves 3 flags.
            Run("set Panel/Flagged Foods = Honey:s, Carrot:x,:u,bad,Odd:Name:s,Honey:u ");
            Assert.Equal(("unavailable", "unavailable", "suboptimal", ""), (Flags.Get("Honey"), Flags.Get("Carrot"), Flags.Get("Odd:Name"), Flags.Get("bad")));
            Assert.Equal(3, Flags.Count);
            // Setting an empty flag removes Carrot. After Berries is added, the saved value is
            // written back sorted by name.
            Flags.Set("Carrot", "");
            Flags.Set("Berries", Flags.Suboptimal);
            Assert.Equal("Berries:s,Honey:u,Odd:Name:s", Saved("Flagged Foods"));
        }
    }
}

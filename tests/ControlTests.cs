/*
 * The panel's controls, from the start: the key (job 2), the console command (job 3), the filters
 * (job 7), sorting (job 8), the columns menu (job 9), flags (job 10), the gear menu (job 11),
 * tooltips (job 13), moving and resizing (job 14) and the colour scale (job 15); then the rules
 * they rest on.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TomeOfFoods.Tests
{
    public class ControlTests : HostTest
    {
        /// <summary>
        /// Strips each row's first cell up to and including the first "] ", so a cell like "[2]
        /// Honey" gives "Honey". A cell without "] " has IndexOf -1, so Substring(1) drops just its
        /// first character.
        /// </summary>
        private string[] Names(string screen) => Rows(screen).Select(r => Cell(r, 0).Substring(Cell(r, 0).IndexOf("] ") + 2)).ToArray();

        [Fact]
        public void The_key_opens_and_closes_and_Escape_closes_an_open_menu_before_the_tome()
        {
            // The closing F3 passes without a frame. Escape then takes two presses: the first
            // closes only the columns menu and leaves the tome open, the second closes the tome.
            Assert.Contains("tome: open", Run("key F3", "frame"));
            Assert.Contains("tome: closed", Run("key F3"));
            Assert.Contains("menu: Columns", Run("key F3", "frame", "rclick Score ▼"));
            string screen = Run("key Escape");
            Assert.Contains("tome: open", screen);
            Assert.DoesNotContain("menu:", screen);
            Assert.Contains("menu closed", screen);
            Assert.Contains("tome: closed", Run("key Escape"));
        }

        [Fact]
        public void The_key_is_ignored_under_Ctrl_and_while_anything_else_has_the_keyboard()
        {
            Assert.Contains("tome: closed", Run("key LeftControl+F3", "frame"));
            // An input field under the canvas, so that selecting it in the EventSystem gives the
            // keyboard to a text field.
            GameObject field = new GameObject("Field", typeof(RectTransform), typeof(TMP_InputField));
            field.transform.SetParent(World.Canvas.transform, false);
            Action<bool>[] takers =
            {
                on => Chat.instance.m_focused = on,
                on => global::Console.instance.m_visible = on,
                on => TextInput.instance.m_panel.SetActive(on),
                on => { if (on) Menu.instance.Show(); else Menu.instance.Hide(); },
                on => Minimap.instance.m_inTextInput = on,
                on => Hud.instance.m_buildUi.SearchFieldFocused = on,
                on => EventSystem.current.SetSelectedGameObject(on ? field : null),
            };
            // Each taker holds the keyboard alone. It is switched on, F3 must leave the tome
            // closed, and it is switched off again before the next one, so the final assertion
            // shows F3 works once all have let go.
            foreach (Action<bool> take in takers)
            {
                take(true);
                Assert.Contains("tome: closed", Run("frame", "key F3", "frame"));
                take(false);
            }
            Assert.Contains("tome: open", Run("frame", "key F3"));
        }

        [Fact]
        public void A_shortcut_with_a_modifier_needs_it_and_then_passes_under_Ctrl()
        {
            // With Ctrl named in the shortcut, plain F3 no longer opens the tome and Ctrl+F3 does.
            // This is the reverse of the previous test, where Ctrl blocks the default key.
            Run("set General/Open Tome = F3 + LeftControl");
            Assert.Contains("tome: closed", Run("key F3"));
            Assert.Contains("tome: open", Run("key LeftControl+F3"));
        }

        [Fact]
        public void Without_a_prompt_to_copy_the_tome_says_it_could_not_be_opened()
        {
            // With no TextInput instance, the key leaves the tome closed and the failure appears
            // as a message in the printed output.
            TextInput.instance = null;
            Assert.Contains("tome: closed", Run("key F3"));
            Assert.Contains("message: The Tome of Foods could not be opened; see the log.", Printed.ToString());
        }

        [Fact]
        public void The_console_command_toggles_and_answers_when_it_cannot()
        {
            Assert.Contains("tome: open", Run("console tome_foods", "frame"));
            Assert.Contains("tome: closed", Run("console tome_foods", "frame"));
            // With no local player, the command only answers on the console.
            Player.m_localPlayer = null;
            Run("console tome_foods");
            Assert.Contains("console: No character loaded.", Printed.ToString());
        }

        [Fact]
        public void Biome_and_type_chips_narrow_the_list_together_and_are_saved()
        {
            // Biomes are saved as chip positions: in the chip line checked further down, counting
            // from All at 0, Meadows is 1 and Swamp/Ocean is 3, hence "1,3". Clicking All clears
            // the biomes but keeps the Health type, which still gives the same two foods.
            Assert.Equal(7, Rows(Run("key F3", "frame", "click Meadows", "click Swamp/Ocean")).Length);
            Assert.Equal("1,3", Saved("Biomes"));
            Assert.Equal(new[] { "Fish Stew", "Cooked Meat" }, Names(Run("click Health")));
            Assert.Equal("Health", Saved("Types"));
            Assert.Equal(new[] { "Fish Stew", "Cooked Meat" }, Names(Run("click All")));
            Assert.Equal("", Saved("Biomes"));
        }

        [Fact]
        public void The_feast_list_and_eitr_chips_cycle_and_Top_Available_keeps_the_best_by_score()
        {
            // Each chip names the current mode, and a click moves to the next. Clicking Include
            // gives 10 rows, Exclude keeps only the feast (saved as Only), and Only returns to all
            // 11.
            Assert.Equal(10, Rows(Run("key F3", "frame", "click Include Feasts")).Length);
            Assert.Equal(new[] { "Meadows Feast" }, Names(Run("click Exclude Feasts")));
            Assert.Equal("Only", Saved("Feasts"));
            Assert.Equal(11, Rows(Run("click Only Feasts")).Length);

            // Clicking Total w/ Eitr saves Count Eitr as false, and Sap Bread then shows 32 in
            // cell 7 and a bold 38 in cell 9. The second click sets it back before the list
            // checks.
            string row = Row(Run("click Total w/ Eitr"), "Sap Bread");
            Assert.Equal(("32", "<b>38</b>"), (Cell(row, 7), Cell(row, 9)));
            Assert.Equal("false", Saved("Count Eitr"));
            Run("click Total w/o Eitr");

            // The list chip cycles the same way: clicking All Foods gives four foods, Discovered
            // gives only Honey, and Carried gives six rows and saves Available. A count of 3 then
            // keeps the three foods with the best score.
            Assert.Equal(new[] { "Cooked Meat", "Honey", "Carrot", "Raspberries" }, Names(Run("click All Foods")));
            Assert.Equal(new[] { "Honey" }, Names(Run("click Discovered")));
            Assert.Equal(6, Rows(Run("click Carried")).Length);
            Assert.Equal("Available", Saved("Food List"));
            Assert.Equal(new[] { "Sap Bread", "Carrot Soup", "Honey" }, Names(Run("set General/Top Available Count = 3", "frame")));
        }

        [Fact]
        public void Outside_edits_refresh_the_list_and_bad_entries_are_ignored()
        {
            Run("key F3", "frame");
            // Of 3, x, 9 and 5, x is not a number and 9 lies past Mistlands, the last chip at 6.
            // The expected names therefore come from biomes 3 and 5, Swamp/Ocean and Plains, and
            // the chip line must still list every biome.
            string screen = Run("set Panel/Biomes = 3, x,9,5", "frame");
            Assert.Equal(new[] { "Fish Stew", "Sweetbread" }, Names(screen));
            Assert.Contains("chips: All | Meadows | Black Forest | Swamp/Ocean | Mountain | Plains | Mistlands\n", screen);
            // With those biomes kept, the lower-case health still narrows the list to one food,
            // while 7 and Bogus are expected to be dropped.
            Assert.Equal(new[] { "Fish Stew" }, Names(Run("set Panel/Types = health,7, Bogus", "frame")));
        }

        [Fact]
        public void A_header_click_sorts_by_it_and_again_flips_it_with_the_arrow_and_is_saved()
        {
            // A first click sorts descending, puts a ▼ in the header and saves the column as Hp.
            // Clicking the header by its new label, arrow included, flips it to ascending.
            string screen = Run("key F3", "frame", "click HP");
            Assert.Contains("| HP ▼ |", screen);
            Assert.Equal("Fish Stew", Names(screen)[0]);
            Assert.Equal(("Hp", "true"), (Saved("Sort Column"), Saved("Sort Descending")));
            screen = Run("click HP ▼");
            Assert.Contains("| HP ▲ |", screen);
            Assert.Equal("Raspberries", Names(screen)[0]);
            Assert.Equal("false", Saved("Sort Descending"));
            Assert.Equal("Berry Jam", Names(Run("click Food"))[0]);
        }

        [Fact]
        public void Text_sorts_put_blanks_last_either_way_and_ties_go_by_name()
        {
            // Six foods have ingredient text. In both directions the other five follow from
            // position 6 in name order, starting with Carrot, so blanks stay last and ties go by
            // name.
            Assert.Equal(new[] { "Carrot Soup", "Goat Cheese", "Meadows Feast" }, Names(Run("key F3", "frame")).Skip(2).Take(3));
            string[] up = Names(Run("click Ingredients"));
            Assert.Equal(new[] { "Berry Jam", "Fish Stew", "Carrot Soup", "Meadows Feast", "Cooked Meat", "Sap Bread", "Carrot" }, up.Take(7));
            string[] down = Names(Run("click Ingredients ▲"));
            Assert.Equal("Sap Bread", down[0]);
            Assert.Equal(new[] { "Carrot", "Goat Cheese", "Honey", "Raspberries", "Sweetbread" }, down.Skip(6));
        }

        [Fact]
        public void The_columns_menu_hides_a_column_saves_it_and_closes_on_an_outside_click()
        {
            string before = Run("key F3", "frame");
            // Hiding Stam drops it from the header line and leaves 15 cells in a row. The menu
            // then lists it as hidden, the panel gets narrower, and a click on the footer text
            // outside the menu closes it.
            string screen = Run("rclick Score ▼", "click Stam 2");
            Assert.DoesNotContain("| Stam |", screen.Split('\n').First(l => l.StartsWith("header:")));
            Assert.Contains("Stam | hidden", screen);
            Assert.Equal(15, Row(screen, "Honey").Split(" | ").Length);
            Assert.Equal("false", Saved("Show Stamina"));
            Assert.True(Width(screen) < Width(before));
            Assert.DoesNotContain("menu:", Run("click Showing 11 of 11 foods"));
        }

        /// <summary>
        /// Reads the width from the first screen line. For "tome: open, 1410x474 at ..." the third
        /// space-separated word is 1410x474, and the part before x is 1410.
        /// </summary>
        private static float Width(string screen) => float.Parse(screen.Split('\n')[0].Split(' ')[2].Split('x')[0]);

        [Fact]
        public void Sorting_by_a_hidden_column_falls_back_to_the_first()
        {
            // With Score hidden, the sort moves to the first column, Food, and keeps the
            // descending arrow, so Sweetbread comes first.
            string screen = Run("set Columns/Show Score = false", "key F3", "frame");
            Assert.Contains("header: Food ▼ |", screen);
            Assert.Equal("Sweetbread", Names(screen)[0]);
        }

        [Fact]
        public void A_flagged_food_leaves_the_list_comes_back_struck_through_and_dimmed_and_can_be_cleared()
        {
            // The menu's first entry names the food. Flagging Honey Not Available cuts the rows
            // from 11 to 10 and saves it as Honey:u, and the count then shows in the Show Flagged
            // label.
            Assert.Contains("menu: Honey | Not Available | Not Optimal\n", Run("key F3", "frame", "rclick Honey"));
            string screen = Run("click Not Available");
            Assert.Equal(10, Rows(screen).Length);
            Assert.Equal("Honey:u", Saved("Flagged Foods"));
            Run("click Show Flagged (1)");
            // In Host.Screen(true), rows keep their rich-text tags and a colour. The flagged row
            // is struck through and marked not available, and its cell 4 colour ends in 80; the
            // next click finds the row by its text without tags.
            string row = Row(Host.Screen(true), "<s>Honey</s>  <size=80%>not available</size> #c7bfb280");
            Assert.NotNull(row);
            Assert.EndsWith("80", Cell(row, 4));
            Assert.Contains("Clear Flag", Run("rclick Honey  not available"));
            Assert.Contains("No Flagged Foods", Run("click Clear Flag"));
            Assert.Equal("", Saved("Flagged Foods"));
        }

        [Fact]
        public void The_gear_menu_switches_the_colour_scale_and_auto_fit()
        {
            // Each gear entry is followed by its state. One click flips the state and saves it,
            // and a second click turns Auto height back on.
            Assert.Contains("menu: Color scale | on | Auto width | on | Auto height | on\n", Run("key F3", "frame", "click Gear"));
            Assert.Contains("menu: Color scale | off | Auto width | off | Auto height | off\n", Run("click Color scale", "click Auto width", "click Auto height"));
            Assert.Equal(("false", "false", "false"), (Saved("Color Scale"), Saved("Auto Width"), Saved("Auto Height")));
            Assert.Contains("Auto height | on\n", Run("click Auto height"));
        }

        [Fact]
        public void Rows_headers_chips_and_the_pause_button_show_their_tips_and_the_tip_follows_the_pointer_and_hides()
        {
            // The tip's lines come in order: name, values, duration and healing, recipe, eaten
            // state, why the food cannot be made now, and the flag hint. Other foods show chest or
            // carried counts in the eaten line's colour.
            Run("key F3", "frame", "hover Cooked Meat");
            Assert.Equal(string.Join("\n", "<b>Cooked Meat</b>", "<color=#ff8080>Health 30</color>   <color=#ffff80>Stamina 10</color>",
                "Lasts 20 min, heals 2 every 10 s", "Campfire: Raw Meat", "<color=#ffd973>Eaten, 10 min left</color>",
                "<color=#ff7366>The ingredients are in reach, but no Campfire.</color>", "<color=#c7bfb3>Right-click to flag.</color>"), Host.TipText());
            Run("hover Raspberries");
            Assert.Contains("<color=#ffd973>5 in chests</color>", Host.TipText());
            Run("hover Honey");
            Assert.Contains("<color=#ffd973>Carrying 4</color>", Host.TipText());
            Run("hover Heal");
            Assert.StartsWith("Health restored every 10 seconds", Host.TipText());
            Run("hover Mistlands");
            Assert.StartsWith("Foods first made in the Mistlands.", Host.TipText());

            // Moving the pointer 40 pixels right must move the tip's screen rect by the same
            // amount after one frame, to one decimal place. Hovering the footer text then hides
            // the tip.
            RectTransform tip = (RectTransform)Example.Host.Shown(World.Canvas, "TomeOfFoods_Tip").transform;
            Input.mousePosition = new Vector3(Input.mousePosition.x + 40f, Input.mousePosition.y, 0f);
            float before = tip.ScreenRect().x;
            Run("frame");
            Assert.Equal(before + 40f, tip.ScreenRect().x, 1);
            Assert.Contains("tip: ", Host.Screen());
            Assert.DoesNotContain("tip: ", Run("hover Showing 11 of 11 foods"));
        }

        [Fact]
        public void The_top_edge_moves_and_the_grip_resizes_and_both_are_saved_and_restored()
        {
            // The grip drag adds to the auto size of 1410x474 from the auto-fit test below:
            // 1410+200 by 474+100 gives 1610,574, so a drag of -100 makes the panel taller. The
            // drags turn both auto-fit settings off, and reopening restores the saved placement.
            Run("key F3", "frame", "drag Mover 100 -50", "drag Grip 200 -100");
            Assert.Equal(("1610,574", "155,-27", "false", "false"), (Saved("Panel Size"), Saved("Panel Position"), Saved("Auto Width"), Saved("Auto Height")));
            Assert.StartsWith("tome: open, 1610x574 at 155,-27\n", Run("key F3", "key F3", "frame"));
        }

        [Fact]
        public void A_placement_that_does_not_parse_falls_back_and_one_off_screen_is_clamped()
        {
            Run("set General/Auto Width = false", "set General/Auto Height = false");
            Run("set Panel/Panel Size = wide,tall", "set Panel/Panel Position = 5000,-5000");
            // With auto fit off, the saved size is used. wide,tall does not parse and gives
            // 1500x620, and 5000,-5000 is pulled back to 960,-540, half of the 1920x1080 screen.
            Assert.StartsWith("tome: open, 1500x620 at 960,-540\n", Run("key F3", "frame"));
            // A size of 100,9000 comes out as 640x1400, and a position with only one number gives
            // 0,0.
            Run("key Escape", "set Panel/Panel Size = 100,9000", "set Panel/Panel Position = 12");
            Assert.StartsWith("tome: open, 640x1400 at 0,0\n", Run("key F3", "frame"));
        }

        [Fact]
        public void Auto_height_fits_the_rows_and_auto_width_the_columns()
        {
            // All 11 rows give a panel 474 high and a single row gives 200, while the width
            // changes from 1410 to 1100 with the list.
            string all = Run("key F3", "frame");
            string one = Run("click All Foods", "click Discovered");
            Assert.StartsWith("tome: open, 1410x474", all);
            Assert.Single(Rows(one));
            Assert.StartsWith("tome: open, 1100x200", one);
        }

        [Fact]
        public void The_colour_scale_runs_red_to_green_over_the_rows_shown_with_weight_inverted_and_off_is_plain()
        {
            Run("key F3", "frame");
            string screen = Host.Screen(true);
            string Colour(string food, int cell) => Cell(Row(screen, food), cell).Split(' ').Last();
            Assert.Equal(("#73ff73ff", "#ff7373ff"), (Colour("Fish Stew", 4), Colour("Raspberries", 4)));
            Assert.Equal(("#73ff73ff", "#ff7373ff"), (Colour("Raspberries", 11), Colour("Meadows Feast", 11)));
            Run("set General/Color Scale = false", "frame");
            screen = Host.Screen(true);
            Assert.Equal(("#f0ebe0ff", "#f0ebe0ff"), (Colour("Fish Stew", 4), Colour("Raspberries", 11)));
        }
    }
}

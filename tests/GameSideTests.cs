/*
 * The game's side, from the start: loading and unloading the plug-in (job 1), the pause (job 12),
 * the cursor, controls, wheel and game menu while open and leaving the world (job 17), and the
 * master switch (job 18); then the rules they rest on.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TomeOfFoods.Example;
using Xunit;

namespace TomeOfFoods.Tests
{
    public class GameSideTests : HostTest
    {
        /// <summary>
        /// The seven game methods the plug-in is expected to hold Harmony patches on while loaded.
        /// The unloading test then checks that every one of them is released.
        /// </summary>
        private static readonly MethodBase[] Patched =
        {
            AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), AccessTools.Method(typeof(PlayerController), "InInventoryEtc"),
            AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"), AccessTools.Method(typeof(Menu), "Show"),
            AccessTools.Method(typeof(ZNet), "Shutdown"), AccessTools.Method(typeof(CookingStation), "Awake"),
            AccessTools.Method(typeof(Container), "Awake"),
        };

        /// <summary>
        /// The patch is counted as the plug-in's own only if its GUID is among the method's patch
        /// owners. GetPatchInfo returns null for a method nobody has patched, so the
        /// null-conditional makes such a method count as not ours rather than throw.
        /// </summary>
        private static bool Ours(MethodBase method) =>
            Harmony.GetPatchInfo(method)?.Owners.Contains(TomeOfFoodsMod.ModGuid) == true;

        [Fact]
        public void Loading_binds_the_settings_registers_the_command_and_patches_and_unloading_undoes_it()
        {
            string cfg = File.ReadAllText(CfgFile);
            foreach (string line in new[] { "[General]", "Mod Enabled = true", "Open Tome = F3", "Pause While Open = true", "Color Scale = true",
                         "Chest Range = 20", "Top Available Count = 10", "Auto Width = true", "Auto Height = true", "[Panel]", "Food List = All",
                         "Feasts = Include", "Count Eitr = true", "Biomes = ", "Types = ", "Flagged Foods = ", "Sort Column = Score",
                         "Sort Descending = true", "Panel Size = ", "Panel Position = ", "[Columns]", "Show Type = true", "Show Hp = true",
                         "Show Ingredients = true" })
                Assert.Contains(line, cfg);
            // The config must hold exactly 15 "Show " keys, one for each column switch, though
            // only three of them are spelled out in the list above.
            Assert.Equal(15, cfg.Split('\n').Count(l => l.StartsWith("Show ")));
            // Loading must print its own info line and no error line at all, so a silent failure
            // while binding or patching shows up here.
            Assert.Contains("[Info: Tome of Foods] Tome of Foods 0.1.0 loaded.", Printed.ToString());
            Assert.DoesNotContain("[Error", Printed.ToString());
            Assert.All(Patched, m => Assert.True(Ours(m), m.Name));

            // The open state is checked through the console command, not the key, so this line
            // also proves that the command was registered.
            Assert.Contains("tome: open", Run("console tome_foods", "frame"));
            Assert.Contains("paused", Host.Screen());
            // Destroying the plug-in's game object stands for unloading it. The open tome must
            // then close, the pause it made must be lifted, and every patch must be gone.
            UnityEngine.Object.Destroy(Host.Plugin.gameObject);
            Assert.Contains("tome: closed", Host.Screen());
            Assert.Contains("running", Host.Screen());
            Assert.All(Patched, m => Assert.False(Ours(m), m.Name));
        }

        [Fact]
        public void Opening_pauses_closing_unpauses_and_the_button_flips_the_setting()
        {
            string open = Run("key F3", "frame");
            Assert.Contains("paused", open);
            // The trailing newline makes this match only a plain button. A refused pause prints
            // "slashed" after the colour and would fail here.
            Assert.Contains("pause button: #ffa13dff\n", open);
            Assert.Contains("running", Run("key Escape"));

            // Clicking the toggle while the tome is open must both save false to the file and lift
            // the pause in the same step. The next click must pause again.
            string off = Run("key F3", "frame", "click PauseToggle");
            Assert.Equal("false", Saved("Pause While Open"));
            Assert.Contains("running", off);
            Assert.Contains("pause button: #999999d9\n", off);
            Assert.Contains("paused", Run("click PauseToggle"));
        }

        [Fact]
        public void A_pause_refused_while_others_play_shows_red_with_a_slash_and_says_so()
        {
            // With one other player present the pause is refused, so the game keeps running while
            // the tome is open.
            string screen = Run("players 1", "key F3");
            Assert.Contains("running", screen);
            Assert.Contains("pause button: #ff7366ff slashed", screen);
            Run("hover PauseToggle");
            Assert.Contains("asked for and refused", Host.TipText());
        }

        [Fact]
        public void The_pause_is_put_back_when_something_else_lifts_it_and_one_it_did_not_make_is_left_alone()
        {
            // The game is unpaused from outside while the tome is open, and within one frame the
            // tome is expected to pause it again.
            Run("key F3", "frame");
            Game.Unpause();
            Assert.Contains("paused", Run("frame"));
            Run("key Escape");

            // Here the game's own pause comes first and the tome is set not to pause. Neither
            // closing it nor switching the mod off may lift a pause the tome did not make.
            Run("set General/Pause While Open = false");
            Game.Pause();
            Run("key F3", "frame", "key Escape", "set General/Mod Enabled = false");
            Assert.True(Game.IsPaused());
        }

        [Fact]
        public void While_open_the_cursor_is_free_the_controls_blocked_and_the_wheel_still()
        {
            // This is the baseline with the tome closed, where the scroll of 2 reaches the game.
            // The next line repeats it with the tome open, where the cursor is free, the controls
            // are blocked and the wheel reads 0.
            Assert.Contains("cursor locked, running, menu closed, controls taken, wheel 2", Run("scroll 2"));
            Assert.Contains("cursor free, paused, menu closed, controls blocked, wheel 0", Run("key F3", "scroll 2"));
        }

        [Fact]
        public void Escape_opens_the_game_menu_neither_over_the_tome_nor_in_the_frame_after_it_closes()
        {
            // The Escape that closes the tome must not open the game menu. Neither may the next
            // Escape, which is still swallowed, so only the one after that opens the menu.
            Run("key F3", "frame");
            Assert.Contains("tome: closed", Run("key Escape"));
            Assert.Contains("menu closed", Host.Screen());
            Assert.Contains("menu closed", Run("key Escape"));
            Assert.Contains("menu open", Run("key Escape"));
        }

        [Fact]
        public void Leaving_the_world_closes_the_tome_releases_the_pause_and_the_next_world_is_read_afresh()
        {
            // The start's world shows 11 foods. Leaving the world must close the tome and lift its
            // pause.
            Assert.Contains("Showing 11 of 11 foods", Run("key F3", "frame"));
            World.Leave();
            Assert.Contains("tome: closed", Host.Screen());
            Assert.False(Game.IsPaused());

            // A twelfth food is added before the next world loads. Seeing 12 proves that the food
            // list is read again and not kept from the first world, while Carrot's Have stays at
            // 6.
            World.Food("Flatbread", "Flatbread", 20, 20, 0, 2, 1200, 0.5f, 10);
            World.Load();
            string screen = Run("key F3", "frame");
            Assert.Contains("Showing 12 of 12 foods", screen);
            Assert.Equal("6", Cell(Row(screen, "Carrot"), 2));
        }

        [Fact]
        public void With_the_character_gone_the_open_tome_closes_and_gives_the_game_its_answers_back()
        {
            Run("key F3", "frame");
            // The local player disappears while the tome is open. The scroll must then get the
            // same answers as with the tome closed: cursor locked, running, controls taken, and
            // the wheel passed on.
            Player.m_localPlayer = null;
            Assert.Contains("cursor locked, running, menu closed, controls taken, wheel 3", Run("scroll 3"));
        }

        [Fact]
        public void The_master_switch_closes_the_tome_and_the_key_works_again_once_it_is_back_on()
        {
            // Switching the mod off closes the tome and unpauses. After that neither the key nor
            // the console command opens it, and the console explains why, until the switch is
            // turned back on.
            Run("key F3", "frame", "set General/Mod Enabled = false");
            Assert.Contains("tome: closed", Host.Screen());
            Assert.False(Game.IsPaused());
            Assert.Contains("tome: closed", Run("key F3", "frame"));
            Run("console tome_foods");
            Assert.Contains("console: Tome of Foods is switched off.", Printed.ToString());
            Assert.Contains("tome: open", Run("set General/Mod Enabled = true", "key F3"));
        }
    }
}

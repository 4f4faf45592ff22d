/*
 * Plugin entry point. Awake binds every setting in the General, Panel and Columns sections and
 * hooks their change events so the open panel redraws. It also registers the tome_foods console
 * command and applies each Harmony patch class in the assembly separately. Update forwards each
 * frame to UiKit focus tracking and then to FoodPanel, but only while the mod is enabled.
 * OnDestroy closes the panel, gives back any pause and removes the patches. The settings are
 * static and read by the rest of the mod, so they stay null until Awake has run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TomeOfFoods
{
    // Lists every food in the game with what it restores, in a panel opened with a key.
    // Open with the key, read it, close it again.
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    public class TomeOfFoodsMod : BaseUnityPlugin
    {
        public const string ModGuid = "BranoRel.TomeOfFoods";
        public const string ModName = "Tome of Foods";
        public const string ModVersion = "0.1.0";

        /// <summary>
        /// These are assigned only in Awake. Code that can run earlier, such as TomePause.Refresh,
        /// checks them for null.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<bool> PauseWhileOpen;
        internal static ConfigEntry<bool> ColorScale;

        internal static ConfigEntry<bool> AutoWidth;
        internal static ConfigEntry<bool> AutoHeight;
        internal static ConfigEntry<float> ChestRange;
        internal static ConfigEntry<int> TopCount;
        internal static ConfigEntry<FoodList> ListChoice;
        internal static ConfigEntry<FeastChoice> Feasts;
        internal static ConfigEntry<bool> CountEitr;
        internal static ConfigEntry<string> BiomeFilter;
        internal static ConfigEntry<string> TypeFilter;
        internal static ConfigEntry<string> Flagged;
        internal static ConfigEntry<string> SortColumn;
        internal static ConfigEntry<bool> SortDescending;
        internal static ConfigEntry<string> PanelSize;
        internal static ConfigEntry<string> PanelPosition;

        /// <summary>
        /// Assigned first in Awake, so that the patch loop and every later caller have a logger to
        /// write to.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// One entry per column, in the order BindColumn was called. The panel can take this order
        /// as its column order.
        /// </summary>
        internal static readonly List<ColumnSwitch> ColumnSwitches = new List<ColumnSwitch>();

        internal sealed class ColumnSwitch
        {
            internal string Key;
            internal string Header;
            internal ConfigEntry<bool> Show;
        }

        /// <summary>
        /// Matches the config key exactly and is case-sensitive, so "Hp" finds the health column
        /// while its header "HP" returns null. An unknown key also returns null, and callers must
        /// allow for that.
        /// </summary>
        internal static ConfigEntry<bool> ShowColumn(string key)
        {
            foreach (ColumnSwitch c in ColumnSwitches) if (c.Key == key) return c.Show;
            return null;
        }

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // The General settings are edited by hand or from the tome's buttons and menu. Those
            // that change what is drawn ask the panel to refresh.
            ModEnabled = Config.Bind("General", "Mod Enabled", true,
                "Master switch. Off closes the tome and ignores its key. Takes effect immediately.");
            OpenKey = Config.Bind("General", "Open Tome", new KeyboardShortcut(KeyCode.F3),
                "Opens and closes the tome. Escape closes it too. While it is open the mouse is free, as with the inventory, and you can still walk around. Ignored while typing in chat, the console or a text box. The console command tome_foods does the same.");
            PauseWhileOpen = Config.Bind("General", "Pause While Open", true,
                "Pause the game while the tome is open, the way the ESC menu does. Toggle it from the button in the tome's top-right corner. This works by itself when playing solo or hosting alone; on a dedicated server it takes the Pause My Server mod, and the button shows whether the pause actually took effect.");
            ColorScale = Config.Bind("General", "Color Scale", true,
                "Color each figure from red through yellow to green by where it stands among the foods listed, the way a spreadsheet's color scale does. Lighter is better for weight. Also in the tome's gear menu.");
            ColorScale.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            // AcceptableValueRange keeps the value between 0 and 100 meters. At 0 only the carried
            // inventory counts.
            ChestRange = Config.Bind("General", "Chest Range", 20f,
                new ConfigDescription("How far away, in meters, a chest can be and still count toward the Have and Make columns. 0 counts only what you carry. Chests behind someone else's ward, and other players' personal chests, never count. A station has to be within the same distance, and upgraded far enough, for what it makes to count toward Make.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Bounded to 0–100; 0 means no cut-off for the Top Available list.
            TopCount = Config.Bind("General", "Top Available Count", 10,
                new ConfigDescription("How many foods the Top Available list shows: the best by Score of what you have or can make right now. 0 lists all of them.",
                    new AcceptableValueRange<int>(0, 100)));
            ChestRange.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            TopCount.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            AutoWidth = Config.Bind("General", "Auto Width", true,
                "The tome is made as wide as its columns need and no wider, and follows them as columns are shown and hidden. Dragging the corner to another width turns this off. Also in the gear menu.");
            AutoHeight = Config.Bind("General", "Auto Height", true,
                "The tome is made as tall as its rows, up to the height of the screen, and follows them as the list is narrowed. Dragging the corner to another height turns this off. Also in the gear menu.");
            AutoWidth.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            AutoHeight.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            // The Panel settings are written by the tome itself when it is clicked. Their change
            // handlers below also catch edits made from outside it, so the list follows either
            // way.
            ListChoice = Config.Bind("Panel", "Food List", FoodList.All,
                "Which foods the tome lists: All (every food in the game), Discovered (the ones this character has held), Carried (the ones in your inventory) or Available (the best of what you have or can make right now). Written when you click the button in the tome.");
            Feasts = Config.Bind("Panel", "Feasts", FeastChoice.Include,
                "Whether feasts, the dishes set on a table and eaten from there, are listed with the rest, left out, or listed alone. Written when you click the button in the tome.");
            CountEitr = Config.Bind("Panel", "Count Eitr", true,
                "Whether eitr counts toward Total and Score. Turn it off when you are not casting and eitr is dead weight on the plate. Written when you click the button in the tome.");
            BiomeFilter = Config.Bind("Panel", "Biomes", "",
                "The biomes the list is narrowed to, as numbers from 1 (Meadows) to 8 (Deep North) with commas between. Written when you click a biome in the tome; empty means all of them.");
            TypeFilter = Config.Bind("Panel", "Types", "",
                "The types of food the list is narrowed to: Balanced, Health, Stamina, Eitr, with commas between. Written when you click a type in the tome; empty means all of them.");
            Flagged = Config.Bind("Panel", "Flagged Foods", "",
                "The foods you have flagged as not available or not optimal. Written when you right-click a food in the tome; best changed there.");
            // Sort column, sort direction, size and position get no change handler here, so
            // editing them outside the tome does not trigger a refresh from this class.
            SortColumn = Config.Bind("Panel", "Sort Column", "Score",
                "The column the list is sorted by. Written when you click a column header.");
            SortDescending = Config.Bind("Panel", "Sort Descending", true,
                "Whether that column runs highest first. Written when you click a column header.");
            PanelSize = Config.Bind("Panel", "Panel Size", "",
                "Width and height of the tome, written when you drag its bottom-right corner. Empty means the default size.");
            PanelPosition = Config.Bind("Panel", "Panel Position", "",
                "Where the tome sits, as an offset from the screen center, written when you drag it by its top edge. Empty means the middle of the screen.");
            ListChoice.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            Feasts.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            CountEitr.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            BiomeFilter.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            TypeFilter.SettingChanged += delegate { FoodPanel.RefreshSoon(); };
            Flagged.SettingChanged += delegate { FoodPanel.RefreshSoon(); };

            // Cleared before binding, so running Awake again cannot leave duplicate switches in
            // the list.
            ColumnSwitches.Clear();
            // The first argument is both the config key ("Show Hp") and the lookup key for
            // ShowColumn. The second is only the header wording used in the description.
            BindColumn("Type",        "Type");
            BindColumn("Have",        "Have");
            BindColumn("Make",        "Make");
            BindColumn("Hp",          "HP");
            BindColumn("Stamina",     "Stam");
            BindColumn("Eitr",        "Eitr");
            BindColumn("Total",       "Total");
            BindColumn("Heal",        "Heal");
            BindColumn("Score",       "Score");
            BindColumn("Duration",    "Dur");
            BindColumn("Weight",      "Wt");
            BindColumn("Stack",       "Stack");
            BindColumn("Biome",       "Biome");
            BindColumn("Source",      "Source");
            BindColumn("Ingredients", "Ingredients");

            // Only switching off does anything here, closing the panel and releasing the pause.
            // Switching back on needs no action because Update starts handling the key again.
            ModEnabled.SettingChanged += delegate
            {
                if (!ModEnabled.Value) { FoodPanel.Close(); TomePause.Release(); }
            };
            PauseWhileOpen.SettingChanged += delegate { FoodPanel.RefreshSoon(); };

            // Checks the master switch and a loaded character before toggling, and otherwise
            // prints the reason to the console. Context is null-checked because the command can
            // run without one.
            new Terminal.ConsoleCommand("tome_foods", "Tome of Foods: open or close the food panel", args =>
            {
                if (!ModEnabled.Value) { args.Context?.AddString("Tome of Foods is switched off."); return; }
                if (Player.m_localPlayer == null) { args.Context?.AddString("No character loaded."); return; }
                FoodPanel.Toggle();
            });

            // Each patch class is applied on its own, so one that throws only logs an error and
            // the others stay in place.
            _harmony = new Harmony(ModGuid);
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(TomeOfFoodsMod).Assembly))
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception ex)
                { Log.LogError(string.Format("{0} could not apply {1}, so that part of it is off: {2}", ModName, t.Name, ex)); }
            }
            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        /// <summary>
        /// While the mod is disabled, neither focus tracking nor panel handling runs, so the open
        /// key is ignored.
        /// </summary>
        private void Update()
        {
            if (!ModEnabled.Value) return;
            // Focus is observed before the panel handles the frame, so the panel works from this
            // frame's focus state.
            UiKit.ObserveFocus();
            FoodPanel.Update();
        }

        /// <summary>
        /// Every column starts shown. A change calls ColumnsChanged rather than RefreshSoon, which
        /// keeps the column layout path separate from a content refresh.
        /// </summary>
        private void BindColumn(string key, string header)
        {
            ConfigEntry<bool> c = Config.Bind("Columns", "Show " + key, true,
                "Show the " + header + " column. Right-click any column header in the tome to change it there.");
            c.SettingChanged += delegate { FoodPanel.ColumnsChanged(); };
            ColumnSwitches.Add(new ColumnSwitch { Key = key, Header = header, Show = c });
        }

        /// <summary>
        /// Runs when the plugin object is destroyed. The pause is released after the panel closes
        /// so the game is not left frozen, and _harmony is null-checked in case Awake stopped
        /// before creating it.
        /// </summary>
        private void OnDestroy()
        {
            FoodPanel.Close();
            TomePause.Release();
            _harmony?.UnpatchSelf();
        }

        // A line in the message center.
        internal static void Message(string text)
        {
            // No message appears while no MessageHud exists, and the text is dropped without any
            // error.
            if (MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }
    }
}

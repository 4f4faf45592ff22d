/*
 * Builds a sortable, filterable table of foods on a copy of the game's text-prompt panel and keeps
 * it current while it is open. Update watches for the open key each frame; while the window is
 * open it handles Escape, ticks the dropdown menus and runs Refresh about once a second. Refresh
 * re-reads the text filters from config, filters the foods, may keep only the top scorers, sorts
 * them and hands them to Render. Render fills pooled rows, recolours headers and chips, then
 * FitColumns measures the text, sizes each column and may resize the window through FitWindow and
 * Layout. Sort choice, filters, size and position are stored in config entries, so every control
 * writes there and the next refresh reads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TomeOfFoods
{
    /// <summary>
    /// The window itself. One row per food: its name and icon, what it is for, how many you
    /// have and could make, the health, stamina and eitr it gives, its healing, duration,
    /// weight and stack size, the biome it is first made in, where it comes from and its
    /// ingredients. Draggable from its top edge and resizable from its corner.
    /// </summary>
    internal static class FoodPanel
    {
        /// <summary>
        /// W and H are the size used when no saved size can be parsed. MinW to MaxH bound both a
        /// loaded size and a size set by dragging the grip; automatic fitting also stays within
        /// them.
        /// </summary>
        private const float W = 1500;
        private const float H = 620;
        private const float MinW = 640;
        private const float MaxW = 2600;
        private const float MinH = 200;
        private const float MaxH = 1400;
        private const float LineY = 16;
        private const float ChipH = 24;
        private const float ChipGap = 4;
        private const float GroupGap = 16;
        private const float BarY = 54;
        private const float BarH = 28;
        /// <summary>
        /// HeaderY and ListTop stack the header row above the scroll list. ListTop also appears in
        /// the height arithmetic of FitColumns and FitWindow, so moving the list means those
        /// estimates move with it.
        /// </summary>
        private const float HeaderY = 90;
        private const float HeaderH = 26;
        private const float ListTop = 118;
        private const float SidePad = 30;
        private const float BottomPad = 16;
        /// <summary>
        /// The close, gear and pause buttons sit CornerPitch apart, counted leftward from
        /// CornerEdge at the top-right corner. CornerRoom is the width kept clear past the end of
        /// the first chip line, so an auto-sized window leaves the biome chips out from under those
        /// buttons.
        /// </summary>
        private const float CornerSize = 24;
        private const float CornerPitch = 26;
        private const float CornerEdge = -12;
        private const float CornerTop = -11;
        private const float CornerRoom = 96;
        /// <summary>
        /// Seconds between timed refreshes. They are counted in unscaled time, so refreshing
        /// continues while game time is paused.
        /// </summary>
        private const float RefreshSeconds = 1f;
        private const float CellFont = 16f;
        /// <summary>
        /// Left inset of the first column's text. It leaves room for the 24-wide row icon, which
        /// MakeRow places 6 in from the row's left edge.
        /// </summary>
        private const float IconInset = 36;

        /// <summary>
        /// Everything the window shows hangs under _root. While _root is null the window has not
        /// been built, and most methods return early.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _content;
        private static TextMeshProUGUI _count;
        private static TextMeshProUGUI _empty;
        private static RectTransform _headerRow;
        private static RectTransform _listContent;
        private static ScrollRect _scroll;
        private static GameObject _closeX;
        private static GameObject _pauseToggle;
        private static GameObject _gearButton;
        private static Image _pauseLeft;
        private static Image _pauseRight;
        private static Image _pauseSlash;
        private static RectTransform _grip;
        private static RectTransform _mover;

        /// <summary>
        /// PauseOff is also the resting colour of the gear and close buttons, and PauseRefused is
        /// the close button's hover colour. ButtonOff and ButtonHot are the chip backgrounds at
        /// rest and under the pointer.
        /// </summary>
        private static readonly Color PauseOff = new Color(0.60f, 0.60f, 0.60f, 0.85f);
        private static readonly Color PausePaused = new Color(1f, 0.63f, 0.24f, 1f);
        private static readonly Color PauseRefused = new Color(1f, 0.45f, 0.40f, 1f);
        private static readonly Color ButtonOff = new Color(0f, 0f, 0f, 0.30f);
        private static readonly Color ButtonHot = new Color(1f, 1f, 1f, 0.12f);

        /// <summary>
        /// The order of Columns fixes the index that _headerCells, _headerLabels, RowUi.Cells and
        /// _needs are read by. Those lists are filled in this same order and matched purely by
        /// position.
        /// </summary>
        private static readonly Column[] Columns = MakeColumns();
        private static readonly List<TextMeshProUGUI> _headerLabels = new List<TextMeshProUGUI>();
        private static readonly List<RectTransform> _headerCells = new List<RectTransform>();
        private static readonly List<RowUi> _rowUis = new List<RowUi>();
        private static readonly List<Chip> _chips = new List<Chip>();
        /// <summary>
        /// After each LayoutChips run this holds the x at which each of the two chip lines ends.
        /// Layout and FitColumns read it to place the count label and to work out the width the
        /// chips need.
        /// </summary>
        private static readonly float[] _lineEnd = new float[2];
        /// <summary>
        /// Cache of measured text widths, keyed by a style letter followed by the text. Measure
        /// fills it and clears it once it passes 6000 entries.
        /// </summary>
        private static readonly Dictionary<string, float> _widths = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly List<Food> _rows = new List<Food>();
        /// <summary>
        /// Selected biome ranks, 1 to 8, and selected fork types. An empty set means that filter is
        /// off. Both are rebuilt from config text by ReadFilters.
        /// </summary>
        private static readonly HashSet<int> _biomes = new HashSet<int>();
        private static readonly HashSet<Fork> _types = new HashSet<Fork>();
        /// <summary>
        /// Marks which ranks, 0 to 8, occur among all foods, not only the shown ones. A rank chip
        /// is shown when its rank occurs here or is selected.
        /// </summary>
        private static readonly bool[] _rankPresent = new bool[9];
        /// <summary>
        /// Sized from Columns. This works because static field initialisers run in textual order,
        /// so Columns is already set when this line runs.
        /// </summary>
        private static readonly float[] _needs = new float[Columns.Length];

        /// <summary>
        /// Current window size in canvas units. LoadPlacement, the grip drag and FitWindow change
        /// it, and Layout applies it to the root.
        /// </summary>
        private static float _w = W;
        private static float _h = H;
        /// <summary>
        /// Kept only in memory, unlike the other filters. ReadFilters resets it once nothing is
        /// flagged.
        /// </summary>
        private static bool _showFlagged;
        private static int _total;
        /// <summary>
        /// Starts at -10, so JustClosed is false until Close first runs: frameCount minus -10 is
        /// never 1 or less.
        /// </summary>
        private static int _closedFrame = -10;
        /// <summary>
        /// Set by Open so that Update skips key handling on that frame. Without it, the key press
        /// that opened the window would be seen again and close it.
        /// </summary>
        private static bool _openedThisFrame;
        private static bool _buildFailed;
        /// <summary>
        /// Unscaled time at which Update next calls Refresh. RefreshSoon sets it to zero to force a
        /// refresh on the next frame.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Count of consecutive Refresh exceptions. It is reset by a successful refresh and by
        /// Open.
        /// </summary>
        private static int _failures;

        // --- Columns -------------------------------------------------------------------------

        private static Column[] MakeColumns()
        {
            // Every column has Text, Value or both. Value gives the number that drives scaling,
            // numeric sorting and the default text. Text replaces the shown string, Order replaces
            // the sort key and Tint replaces the colour. The Weights here only set the first
            // proportions; FitColumns later overwrites them with measured widths. Biome sorts
            // unknown ranks (0 or less) as 99, so they come after every real rank when ascending.
            // Type sorts by the enum value rather than by the shown name.
            Column[] columns = new Column[]
            {
                new Column
                {
                    // Food has neither Value nor Order, so Sort compares it by raw name, not by
                    // the marked-up NameText.
                    Key = "Food", Header = "Food", Weight = 22, Left = true,
                    Tip = "Every food in the game, read from the game's own items. Gold is one you are carrying. " +
                          "Hover a row for the whole of it; right-click a row to flag a food you cannot get or would not bother with.",
                    Text = NameText,
                    Tint = NameTint,
                },
                new Column
                {
                    Key = "Type", Header = "Type", Weight = 8, Left = true,
                    Tip = "What the food is for, as the color of the fork on its icon says: Health, Stamina, Eitr, or Balanced between them.",
                    Text = food => Pantry.ForkName(food.Fork), Order = food => (int)food.Fork, Tint = food => Pantry.ForkColor(food.Fork),
                },
                new Column
                {
                    Key = "Have", Header = "Have", Weight = 5,
                    Tip = "How many you have: carried, plus chests in reach.",
                    Value = food => food.Have,
                    Text = food => food.Have > 0 ? food.Have.ToString(CultureInfo.InvariantCulture) : "",
                },
                new Column
                {
                    Key = "Make", Header = "Make", Weight = 5,
                    Tip = "How many more you could make now, from what you carry and chests in reach, at the stations in reach and the level they are.",
                    Value = food => food.Make,
                    Text = food => food.Make > 0 ? food.Make.ToString(CultureInfo.InvariantCulture) : "",
                },
                new Column
                {
                    Key = "Hp", Header = "HP", Weight = 5, Scale = true,
                    Tip = "Health the food adds while it lasts.",
                    Value = food => food.Hp,
                },
                new Column
                {
                    Key = "Stamina", Header = "Stam", Weight = 5, Scale = true,
                    Tip = "Stamina the food adds while it lasts.",
                    Value = food => food.Stamina,
                },
                new Column
                {
                    Key = "Eitr", Header = "Eitr", Weight = 5, Scale = true,
                    Tip = "Eitr the food adds while it lasts. Blank for a food with none.",
                    Value = food => food.Eitr,
                    Text = food => food.Eitr > 0 ? Pantry.Number(food.Eitr) : "",
                },
                new Column
                {
                    Key = "Total", Header = "Total", Weight = 5, Scale = true,
                    Tip = "Health, stamina and eitr added up. The Total button above the table leaves eitr out.",
                    Value = food => food.Total,
                },
                new Column
                {
                    Key = "Heal", Header = "Heal", Weight = 5, Scale = true,
                    Tip = "Health restored every 10 seconds while the food lasts.",
                    Value = food => food.Heal,
                    Text = food => food.Heal > 0 ? Pantry.Number(food.Heal) : "",
                },
                new Column
                {
                    Key = "Score", Header = "Score", Weight = 6, Scale = true, Bold = true,
                    Tip = "Total plus three times Heal: the healing over a fight of half a minute, " +
                          "which is enough to split foods that are close and too little to outrank a better one.",
                    Value = food => food.Score,
                },
                new Column
                {
                    Key = "Duration", Header = "Dur", Weight = 5, Scale = true,
                    Tip = "How long the food lasts, in minutes.",
                    Value = food => food.Duration,
                    Text = food => (food.Duration / 60).ToString("0.#", CultureInfo.InvariantCulture) + "m",
                },
                new Column
                {
                    Key = "Weight", Header = "Wt", Weight = 4, Scale = true, Invert = true,
                    Tip = "What one weighs. Lighter is greener.",
                    Value = food => food.Weight,
                    Text = food => food.Weight.ToString("0.0", CultureInfo.InvariantCulture),
                },
                new Column
                {
                    Key = "Stack", Header = "Stack", Weight = 5,
                    Tip = "How many fit in one inventory slot.",
                    Value = food => food.Stack,
                },
                new Column
                {
                    Key = "Biome", Header = "Biome", Weight = 10, Left = true,
                    Tip = "How far into the game the food can first be made: the latest biome any of its " +
                          "ingredients, or the cooking station it needs, comes from. Worked out from the game's " +
                          "data, so blank where that could not say.",
                    Text = food => Biomes.Name(food.Biome), Order = food => food.Rank > 0 ? food.Rank : 99,
                    Tint = food => UiKit.Dim,
                },
                new Column
                {
                    Key = "Source", Header = "Source", Weight = 16, Left = true,
                    Tip = "Where it is made, with the level of station the recipe needs, or how it is come by.",
                    Text = food => food.Source, Tint = food => UiKit.Dim,
                },
                new Column
                {
                    Key = "Ingredients", Header = "Ingredients", Weight = 30, Left = true,
                    Tip = "What goes into one batch. Hover the row to read a long list in full.",
                    Text = food => food.Ingredients, Tint = food => UiKit.Dim,
                },
            };

            // Start and End are set before the array is returned, so the header cells and rows
            // built later already get correct spans.
            LayoutColumns(columns);
            return columns;
        }

        /// <summary>
        /// A flagged food's name gets a TextMeshPro strikethrough tag, followed by its flag label
        /// in lower case at 80% size. FitColumns measures this marked-up string, so the Food column
        /// widens to fit it.
        /// </summary>
        private static string NameText(Food food)
        {
            if (!food.Flagged) return food.Name;
            return "<s>" + food.Name + "</s>  <size=80%>" + Flags.Label(food.Flag).ToLowerInvariant() + "</size>";
        }

        /// <summary>
        /// The flagged check comes first, so a flagged food is dim even when carried. An unflagged
        /// food shows gold only when Carried is above zero.
        /// </summary>
        private static Color NameTint(Food food)
        {
            if (food.Flagged) return UiKit.Dim;
            if (food.Carried <= 0) return UiKit.Body;
            return UiKit.Gold;
        }

        /// <summary>
        /// Text takes priority over Value. The bold tags wrap only non-empty text, so a blank Score
        /// cell stays blank rather than holding empty tags.
        /// </summary>
        private static string CellText(Column col, Food food)
        {
            string text = col.Text != null ? col.Text(food) : Pantry.Number(col.Value(food));
            return col.Bold && text.Length > 0 ? "<b>" + text + "</b>" : text;
        }

        // Hue from 0 to 0.33: red for the worst value in the shown rows, green for the best.
        private static Color ScaleColor(float t)
        {
            // t is clamped to 0..1 and mapped to hue 0..1/3. For example, t 0 gives hue 0 (red), t
            // 0.5 gives hue 1/6 (yellow) and t 1 gives hue 1/3 (green).
            return Color.HSVToRGB(Mathf.Clamp01(t) / 3f, 0.55f, 1f);
        }

        /// <summary>
        /// Tint wins first. Scaling applies only when the column scales, the option is on and Max
        /// exceeds Min. With one row, or all values equal, Max equals Min and the cell stays Body
        /// colour instead of dividing by zero. Example: HP ranges 10 to 60 across the shown rows,
        /// so a food with 35 gets t = 0.5, which is yellow. For Weight, Invert flips t, so the
        /// lightest food is green.
        /// </summary>
        private static Color CellColor(Column col, Food food)
        {
            Color color;
            if (col.Tint != null)
            {
                color = col.Tint(food);
            }
            else if (col.Scale && TomeOfFoodsMod.ColorScale.Value && col.Max > col.Min)
            {
                float t = (col.Value(food) - col.Min) / (col.Max - col.Min);
                color = ScaleColor(col.Invert ? 1 - t : t);
            }
            else color = UiKit.Body;

            // A flagged food is struck through in the name and dimmer throughout, so it stops
            // drawing the eye without leaving the table or losing the means to unflag it.
            if (food.Flagged) color.a *= 0.5f;
            // The alpha halving happens after every branch, so a flagged row is dim in every
            // column, tinted or scaled.
            return color;
        }

        /// <summary>
        /// A null food comes from a pooled row that holds no data. Balanced and any other fork fall
        /// through to the plain row colour.
        /// </summary>
        private static Color RowTint(Food food)
        {
            // The colour of the fork on the food's icon, very faint, so the table reads by type.
            if (food == null) return UiKit.RowColor;
            switch (food.Fork)
            {
                case Fork.Health: return new Color(1f, 0.42f, 0.38f, 0.11f);
                case Fork.Stamina: return new Color(1f, 0.93f, 0.40f, 0.09f);
                case Fork.Eitr: return new Color(0.55f, 0.55f, 1f, 0.13f);
                default: return UiKit.RowColor;
            }
        }

        // --- Layout of the table ------------------------------------------------------------

        private static void LayoutColumns(Column[] columns)
        {
            // Start and End are fractions of the row width, taken from the running sum of the
            // weights of shown columns. A hidden column adds nothing, so its Start equals its End
            // and its span has zero width. Example: shown weights 20, 10 and 10 give a total of 40
            // and spans 0–0.5, 0.5–0.75 and 0.75–1. When nothing is shown the total becomes 1 to
            // avoid dividing by zero, and every span is 0.
            float total = 0;
            foreach (Column col in columns) if (col.Shown) total += col.Weight;
            if (total <= 0) total = 1;

            float at = 0;
            foreach (Column col in columns)
            {
                col.Start = at / total;
                if (col.Shown) at += col.Weight;
                col.End = at / total;
            }
        }

        /// <summary>
        /// Called when column visibility changes. It re-spans and shows or hides the header cells
        /// by index, throws away every pooled row because each one built its cells for the old set,
        /// and refreshes if the window is open. A closed window rebuilds its rows on the next Open.
        /// </summary>
        internal static void ColumnsChanged()
        {
            LayoutColumns(Columns);
            if (_root == null) return;

            for (int i = 0; i < _headerCells.Count && i < Columns.Length; i++)
            {
                RectTransform cell = _headerCells[i];
                if (cell == null) continue;
                bool shown = Columns[i].Shown;
                if (cell.gameObject.activeSelf != shown) cell.gameObject.SetActive(shown);
                SpanHeader(cell, Columns[i]);
            }
            // Hidden because a tip may belong to a header cell that was just hidden.
            UiKit.Tip.Hide();

            // Rows are cached on create, so the set of labels is rebuilt; values refill on refresh.
            if (_listContent != null) UiKit.ClearChildren(_listContent);
            _rowUis.Clear();
            if (IsOpen) Refresh();
        }

        // --- Open and close -----------------------------------------------------------------

        internal static bool IsOpen { get { return _root != null && _root.activeSelf; } }

        /// <summary>
        /// True during the frame Close ran and the frame after it.
        /// </summary>
        internal static bool JustClosed { get { return Time.frameCount - _closedFrame <= 1; } }

        internal static void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        /// <summary>
        /// Nothing happens without a local player. The window is built lazily on first open, and a
        /// failed build shows a message instead. LoadPlacement sets the size and position before
        /// the window becomes visible, and Layout sizes the parts before Refresh fills them. The
        /// scroll then jumps to the top. TomePause.Refresh is called after SetActive, so IsOpen
        /// already reads true when it runs.
        /// </summary>
        internal static void Open()
        {
            if (Player.m_localPlayer == null) return;
            if (_root == null && !Build())
            {
                TomeOfFoodsMod.Message("The Tome of Foods could not be opened; see the log.");
                return;
            }

            LoadPlacement();
            _root.SetActive(true);
            // Moving the window to last sibling makes it draw above its siblings under the same
            // canvas parent.
            _root.transform.SetAsLastSibling();
            _openedThisFrame = true;
            _failures = 0;
            Layout();
            Refresh();
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
            TomePause.Refresh();
            PaintPauseToggle();
        }

        /// <summary>
        /// Placement is saved and the menus closed only if the window was actually showing.
        /// TomePause.Refresh runs either way.
        /// </summary>
        internal static void Close()
        {
            if (_root != null && _root.activeSelf)
            {
                SavePlacement();
                CloseMenus();
                _root.SetActive(false);
                // Recorded for JustClosed.
                _closedFrame = Time.frameCount;
            }
            TomePause.Refresh();
        }

        private static void CloseMenus()
        {
            GearMenu.Close();
            ColumnMenu.Close();
            FlagMenu.Close();
            UiKit.Tip.Hide();
        }

        internal static void RefreshSoon() { _nextRefresh = 0; }

        /// <summary>
        /// While the window is closed, Update only watches for the open key, and only when
        /// Keys.CanTakeInput allows it. While open, it keeps the tip on the pointer, lines the
        /// header up with the list and refreshes the pause state every frame, then handles keys,
        /// ticks the menus and runs the timed refresh.
        /// </summary>
        internal static void Update()
        {
            if (!IsOpen)
            {
                if (Keys.IsDown(TomeOfFoodsMod.OpenKey.Value) && Keys.CanTakeInput()) Open();
                return;
            }

            // If the local player is gone, the window closes instead of reading foods.
            if (Player.m_localPlayer == null) { Close(); return; }

            UiKit.Tip.Follow();
            SyncHeader();
            TomePause.Refresh();

            // On the frame the window opened, the rest is skipped, so the opening key press is not
            // read a second time.
            if (_openedThisFrame) { _openedThisFrame = false; return; }

            // Escape, or the open key again, closes the window. If a dropdown is open on the window,
            // Escape closes that first, then closes the window.
            bool consoleOpen = Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            if (!consoleOpen)
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    // Each Escape press closes only one thing: first the gear menu, then the
                    // column menu, then the flag menu. Only when none is open, and no input field
                    // has focus, does the window itself close.
                    if (GearMenu.IsOpen) GearMenu.Close();
                    else if (ColumnMenu.IsOpen) ColumnMenu.Close();
                    else if (FlagMenu.IsOpen) FlagMenu.Close();
                    else if (!UiKit.AnyFieldFocused()) { Close(); return; }
                }
                else if (!UiKit.AnyFieldFocused() && Keys.IsDown(TomeOfFoodsMod.OpenKey.Value))
                {
                    Close(); return;
                }
            }

            // The menus tick after key handling, so a menu closed by Escape this frame is already
            // closed when its Tick runs. The gear menu gets its button.
            GearMenu.Tick(_gearButton);
            ColumnMenu.Tick();
            FlagMenu.Tick();

            if (Time.unscaledTime >= _nextRefresh) Refresh();
        }

        // --- Refresh ------------------------------------------------------------------------

        private static void Refresh()
        {
            // The next refresh is scheduled before anything can throw. A failing refresh therefore
            // retries after a second rather than on every frame.
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            Player player = Player.m_localPlayer;
            if (player == null || _root == null) return;

            try
            {
                ReadFilters();
                // Pantry.Observe is called with the player before Pantry.All is read, so the list
                // is taken after observing.
                Pantry.Observe(player);

                List<Food> all = Pantry.All();
                _total = all.Count;

                // Rank presence is cleared and then rebuilt from every food before filtering, so
                // the biome chips reflect all foods, not just the ones currently shown. Ranks
                // outside 0..8 are skipped.
                for (int i = 0; i < _rankPresent.Length; i++) _rankPresent[i] = false;
                _rows.Clear();
                foreach (Food food in all)
                {
                    if (food.Rank >= 0 && food.Rank < _rankPresent.Length) _rankPresent[food.Rank] = true;
                    if (Passes(food)) _rows.Add(food);
                }

                // Order matters here. KeepTop trims by Score first, then Sort reorders the
                // survivors by the chosen column, and Render draws them.
                KeepTop();
                Sort();
                Render();
                _failures = 0;
            }
            catch (Exception ex)
            {
                // After three failures in a row the window closes. Open resets the count, so
                // reopening gets three more tries.
                _failures++;
                TomeOfFoodsMod.Log.LogError("Tome of Foods failed to list the foods (" + _failures + "): " + ex);
                if (_failures >= 3)
                {
                    TomeOfFoodsMod.Log.LogError("Tome of Foods: giving up until the tome is opened again.");
                    Close();
                }
            }
        }

        // Top Available keeps only the best-scoring foods, up to the configured count.
        private static void KeepTop()
        {
            // Trimming applies only in the Top Available list, with a positive count and more rows
            // than that count. Rows are ranked by Score, highest first, with ties broken by name
            // ignoring case, so the same foods survive from refresh to refresh. Example: a count
            // of 5 with 12 rows keeps the five best scorers.
            int count = TomeOfFoodsMod.TopCount.Value;
            if (TomeOfFoodsMod.ListChoice.Value != FoodList.Available || count <= 0 || _rows.Count <= count) return;

            _rows.Sort(delegate (Food a, Food b)
            {
                int c = b.Score.CompareTo(a.Score);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            _rows.RemoveRange(count, _rows.Count - count);
        }

        /// <summary>
        /// Each filter can only reject. An empty biome or type set lets everything through. The
        /// checks run in order: biome, type, feasts, list choice, and finally flags.
        /// </summary>
        private static bool Passes(Food food)
        {
            if (_biomes.Count > 0 && !_biomes.Contains(food.Rank)) return false;
            if (_types.Count > 0 && !_types.Contains(food.Fork)) return false;

            switch (TomeOfFoodsMod.Feasts.Value)
            {
                case FeastChoice.Exclude: if (food.Feast) return false; break;
                case FeastChoice.Only: if (!food.Feast) return false; break;
            }

            switch (TomeOfFoodsMod.ListChoice.Value)
            {
                // Discovered also admits a food the character is carrying, even when it is not
                // marked Known.
                case FoodList.Discovered: if (!food.Known && food.Carried <= 0) return false; break;
                case FoodList.Carried: if (food.Carried <= 0) return false; break;
                case FoodList.Available: if (food.Have <= 0 && food.Make <= 0) return false; break;
            }

            // Flagged foods pass only while the flagged chip is on.
            return _showFlagged || !food.Flagged;
        }

        // The chips and the config both read and write the filters as text, so they are
        // re-read each refresh rather than kept only in memory. Bad entries are ignored.
        private static void ReadFilters()
        {
            // A null config value reads as empty. Parts are trimmed and parsed with the invariant
            // culture, and only ranks 1 to 8 are kept. Example: "3, x,9,5" gives {3, 5}.
            _biomes.Clear();
            string[] parts = (TomeOfFoodsMod.BiomeFilter.Value ?? "").Split(',');
            foreach (string part in parts)
            {
                int rank;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank) && rank >= 1 && rank <= Biomes.Ranks)
                    _biomes.Add(rank);
            }

            _types.Clear();
            parts = (TomeOfFoodsMod.TypeFilter.Value ?? "").Split(',');
            foreach (string part in parts)
            {
                Fork fork;
                // Names are matched ignoring case. Enum.TryParse also accepts numeric strings, so
                // IsDefined drops any number that is not a member. Example: "health,7" keeps
                // Health and drops 7 unless 7 is a defined value.
                if (Enum.TryParse(part.Trim(), true, out fork) && Enum.IsDefined(typeof(Fork), fork))
                    _types.Add(fork);
            }

            // The chip cannot be used while nothing is flagged, so a value left over with
            // nothing flagged would hide foods with no way back to them.
            if (Flags.Count == 0) _showFlagged = false;
        }

        /// <summary>
        /// The filters are read first, so the toggle starts from the config text rather than a
        /// stale set. Rank 0 is the All chip and clears the set. Otherwise Remove returning false
        /// means the rank was absent, so it is added instead. The set is written back sorted:
        /// choosing 5 and then 2 stores "2,5".
        /// </summary>
        private static void ToggleBiome(int rank)
        {
            ReadFilters();
            if (rank <= 0) _biomes.Clear();
            else if (!_biomes.Remove(rank)) _biomes.Add(rank);

            List<int> ranks = new List<int>(_biomes);
            ranks.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (int r in ranks)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(r.ToString(CultureInfo.InvariantCulture));
            }
            TomeOfFoodsMod.BiomeFilter.Value = sb.ToString();
            Narrowed();
        }

        /// <summary>
        /// When all is true the set is cleared and the fork argument is not used. Otherwise the
        /// fork is toggled the same way as a biome. Names are written in the order Enum.GetValues
        /// gives, not in the order they were clicked.
        /// </summary>
        private static void ToggleType(Fork fork, bool all)
        {
            ReadFilters();
            if (all) _types.Clear();
            else if (!_types.Remove(fork)) _types.Add(fork);

            StringBuilder sb = new StringBuilder();
            foreach (Fork f in Enum.GetValues(typeof(Fork)))
            {
                if (_types.Contains(f))
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(f.ToString());
                }
            }
            TomeOfFoodsMod.TypeFilter.Value = sb.ToString();
            Narrowed();
        }

        /// <summary>
        /// Called after any filter change. It closes open menus and the tip, jumps to the top of
        /// the shortened list and refreshes at once instead of waiting for the timer.
        /// </summary>
        private static void Narrowed()
        {
            CloseMenus();
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
            Refresh();
        }

        /// <summary>
        /// Steps to the following enum member, wrapping from the last back to the first. A value
        /// that is not a member has index -1, so (−1 + 1) % n makes it move to the first member.
        /// </summary>
        private static T Next<T>(T value) where T : struct
        {
            T[] all = (T[])Enum.GetValues(typeof(T));
            int at = Array.IndexOf(all, value);
            return all[(at + 1) % all.Length];
        }

        /// <summary>
        /// Any value other than Only or Exclude reads as Include.
        /// </summary>
        private static string FeastText(FeastChoice choice)
        {
            switch (choice)
            {
                case FeastChoice.Only: return "Only Feasts";
                case FeastChoice.Exclude: return "Exclude Feasts";
                default: return "Include Feasts";
            }
        }

        private static string ListText(FoodList list)
        {
            switch (list)
            {
                case FoodList.Available: return "Top Available";
                case FoodList.Carried: return "Carried";
                case FoodList.Discovered: return "Discovered";
                default: return "All Foods";
            }
        }

        /// <summary>
        /// Example: with 3 flagged foods hidden the chip reads "Show Flagged (3)", and once shown
        /// it reads "Showing Flagged (3)".
        /// </summary>
        private static string FlaggedText()
        {
            int count = Flags.Count;
            return count == 0 ? "No Flagged Foods" : (_showFlagged ? "Showing" : "Show") + " Flagged (" + count + ")";
        }

        // --- The chips: what to show, and how to order it -----------------------------------

        private static void BuildChips(Transform parent)
        {
            _chips.Clear();

            // Biome: All clears it; each rank adds or removes one, several at a time. A rank
            // with no food in it is hidden unless it is selected.
            MakeChip(parent, 0, 0, () => "All", null,
                () => _biomes.Count == 0, () => ToggleBiome(0),
                "Every biome.");
            // rank is copied into a local inside the loop because a for-loop variable is shared
            // across iterations. Without the copy, every lambda would see the final value, 9.
            for (int r = 1; r <= Biomes.Ranks; r++)
            {
                int rank = r;
                string name = Biomes.RankName(rank);
                MakeChip(parent, 0, 0, () => name, null,
                    () => _biomes.Contains(rank), () => ToggleBiome(rank),
                    "Foods first made in the " + name + ". Click several to list them together.",
                    () => _rankPresent[rank] || _biomes.Contains(rank));
            }

            // Type, the same way.
            MakeChip(parent, 1, 0, () => "All", null,
                () => _types.Count == 0, () => ToggleType(Fork.Balanced, true),
                "Every type of food.");
            // The All type chip passes Balanced only as a placeholder; with all set to true,
            // ToggleType ignores the fork.
            foreach (Fork f in Enum.GetValues(typeof(Fork)))
            {
                MakeChip(parent, 1, 0, () => Pantry.ForkName(f), null,
                    () => _types.Contains(f), () => ToggleType(f, false),
                    f == Fork.Balanced ? "Foods that give health and stamina in near-equal measure." : "Foods that give mostly " + Pantry.ForkName(f).ToLowerInvariant() + ".");
            }

            // The Widest arrays list every text the chip can cycle through. LayoutChips sizes the
            // chip once to the longest, so it does not change width between clicks.
            MakeChip(parent, 1, GroupGap,
                () => FeastText(TomeOfFoodsMod.Feasts.Value),
                new[] { FeastText(FeastChoice.Include), FeastText(FeastChoice.Exclude), FeastText(FeastChoice.Only) },
                () => true,
                () => { TomeOfFoodsMod.Feasts.Value = Next(TomeOfFoodsMod.Feasts.Value); Narrowed(); },
                "Feasts are set on a table and eaten from there. Click to list them with the rest, " +
                "leave them out, or list them alone.");

            MakeChip(parent, 1, 0,
                () => ListText(TomeOfFoodsMod.ListChoice.Value),
                new[] { ListText(FoodList.All), ListText(FoodList.Discovered), ListText(FoodList.Carried), ListText(FoodList.Available) },
                () => true,
                () => { TomeOfFoodsMod.ListChoice.Value = Next(TomeOfFoodsMod.ListChoice.Value); Narrowed(); },
                "Click to list every food, the ones this character has held, the ones you are carrying, " +
                "or the best of what you have or can make right now.");

            // The eitr chip calls Refresh instead of Narrowed because it changes Total and Score,
            // not which foods pass. The menus and scroll position stay as they are.
            MakeChip(parent, 1, 0,
                () => TomeOfFoodsMod.CountEitr.Value ? "Total w/ Eitr" : "Total w/o Eitr",
                new[] { "Total w/ Eitr", "Total w/o Eitr" },
                () => true,
                () => { TomeOfFoodsMod.CountEitr.Value = !TomeOfFoodsMod.CountEitr.Value; Refresh(); },
                "Whether eitr counts toward Total and Score. Leave it out when you are not casting.");

            // The widest sample uses a three-digit count so the width covers large counts. Usable
            // greys the chip out while nothing is flagged, and the click re-checks Flags.Count on
            // its own.
            MakeChip(parent, 1, 0,
                FlaggedText, new[] { "No Flagged Foods", "Showing Flagged (888)" },
                () => _showFlagged,
                () => { if (Flags.Count > 0) { _showFlagged = !_showFlagged; Narrowed(); } },
                "Foods you have flagged are left out of the list. Click to see them again, dimmed. " +
                "Right-click a food to flag it.",
                null,
                () => Flags.Count > 0);
        }

        /// <summary>
        /// The handlers capture the Chip object, not copies of its fields, so Usable, Click and Tip
        /// are read when the event fires. A click is dropped while Usable returns false. Hovering
        /// repaints the chip and shows its tip under the window's parent.
        /// </summary>
        private static void MakeChip(Transform parent, int line, float gap,
            Func<string> text, string[] widest, Func<bool> lit, Action click, string tip,
            Func<bool> shown = null, Func<bool> usable = null)
        {
            GameObject go = new GameObject("Chip",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.Hover));
            go.transform.SetParent(parent, false);
            Image bg = go.GetComponent<Image>();
            bg.color = ButtonOff;
            bg.raycastTarget = true;

            TextMeshProUGUI label = UiKit.Text(go.transform, "Label", text(), 14, TextAlignmentOptions.Center, UiKit.Dim);
            UiKit.Stretch(label.rectTransform, 0);

            Chip chip = new Chip { Go = go, Bg = bg, Label = label, Line = line, Gap = gap, Text = text,
                Widest = widest, Lit = lit, Shown = shown, Usable = usable, Click = click, Tip = tip };

            UiKit.Hover hover = go.GetComponent<UiKit.Hover>();
            hover.OnLeftClick = delegate
            {
                if (chip.Usable != null && !chip.Usable()) return;
                if (chip.Click != null) chip.Click();
            };
            hover.OnHoverChanged = delegate (bool on)
            {
                chip.Over = on;
                PaintChip(chip);
                if (on && !string.IsNullOrEmpty(chip.Tip)) UiKit.Tip.Show(TipParent(), chip.Tip);
                else UiKit.Tip.Hide();
            };

            _chips.Add(chip);
        }

        /// <summary>
        /// A chip that cannot be used is never lit and gets no hover highlight, and its label drops
        /// to alpha 0.45. A lit chip has the selected background and a gold label; otherwise its
        /// label is dim.
        /// </summary>
        private static void PaintChip(Chip chip)
        {
            if (chip.Bg == null || chip.Label == null) return;
            bool usable = chip.Usable == null || chip.Usable();
            bool lit = usable && chip.Lit != null && chip.Lit();

            string text = chip.Text();
            if (chip.Label.text != text) chip.Label.text = text;
            chip.Bg.color = chip.Over && usable ? ButtonHot : lit ? UiKit.RowSelected : ButtonOff;
            Color color = lit ? UiKit.Gold : UiKit.Dim;
            if (!usable) color.a = 0.45f;
            chip.Label.color = color;
        }

        /// <summary>
        /// Two running x cursors, one per line, both start at SidePad. Hidden chips are skipped and
        /// take no space. A chip's width is measured once, while its label is active in the
        /// hierarchy; until then it is estimated at 9 per character plus 18. Example: before
        /// measurement "All" gets 3 × 9 + 18 = 45; a measured widest text of 60.3 gives ceil 61 +
        /// 18 = 79.
        /// </summary>
        private static void LayoutChips()
        {
            float[] x = { SidePad, SidePad };
            foreach (Chip chip in _chips)
            {
                if (chip.Go == null) continue;
                bool shown = chip.Shown == null || chip.Shown();
                if (chip.Go.activeSelf != shown) chip.Go.SetActive(shown);
                if (!shown) continue;

                PaintChip(chip);

                // Measured once, against the widest text the chip can show, so it keeps its size as it cycles.
                if (chip.Width <= 0 && chip.Label.gameObject.activeInHierarchy)
                {
                    float widest = 0;
                    if (chip.Widest != null)
                    {
                        foreach (string s in chip.Widest)
                            widest = Mathf.Max(widest, chip.Label.GetPreferredValues(s, 0, 0).x);
                    }
                    else widest = chip.Label.GetPreferredValues(chip.Label.text, 0, 0).x;
                    chip.Width = Mathf.Ceil(widest) + 18;
                }

                float width = chip.Width > 0 ? chip.Width : chip.Label.text.Length * 9f + 18;
                // The gap is added before the chip is placed, so it opens space to the chip's
                // left.
                x[chip.Line] += chip.Gap;
                UiKit.Place((RectTransform)chip.Go.transform, x[chip.Line], (chip.Line == 0 ? LineY : BarY) + 2, width, ChipH);
                x[chip.Line] += width + ChipGap;
            }
            _lineEnd[0] = x[0];
            _lineEnd[1] = x[1];
        }

        // --- Sorting and filling the rows ---------------------------------------------------

        private static Column SortColumn()
        {
            // The stored key is matched ignoring case, and only against shown columns. An unknown
            // key, or one for a hidden column, falls back to the first column.
            string key = TomeOfFoodsMod.SortColumn.Value;
            foreach (Column col in Columns)
            {
                if (col.Shown && string.Equals(col.Key, key, StringComparison.OrdinalIgnoreCase)) return col;
            }
            return Columns[0];
        }

        private static void Sort()
        {
            // Order is used when present, then Value. A column with neither is compared by its
            // text, except Food, which compares raw names so the strike and flag markup play no
            // part. A tie is broken by name ascending whatever the direction, which keeps equal
            // rows in a fixed order.
            Column col = SortColumn();
            bool desc = TomeOfFoodsMod.SortDescending.Value;
            Func<Food, float> by = col.Order ?? col.Value;

            _rows.Sort(delegate (Food a, Food b)
            {
                int c;
                if (by != null)
                {
                    c = by(a).CompareTo(by(b));
                }
                else
                {
                    string textA = col.Key == "Food" ? a.Name : col.Text(a);
                    string textB = col.Key == "Food" ? b.Name : col.Text(b);
                    bool blankA = string.IsNullOrEmpty(textA);
                    bool blankB = string.IsNullOrEmpty(textB);
                    // Blanks go last whichever way the column is sorted.
                    if (blankA != blankB) return blankA ? 1 : -1;
                    c = string.Compare(textA, textB, StringComparison.OrdinalIgnoreCase);
                }
                if (desc) c = -c;
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Clicking the sorted column only flips its direction. A newly chosen column with a Value
        /// starts descending. Type, which has only Order, and the text columns start ascending. The
        /// list then jumps to the top and refreshes.
        /// </summary>
        private static void OnHeaderClicked(Column col)
        {
            if (string.Equals(TomeOfFoodsMod.SortColumn.Value, col.Key, StringComparison.OrdinalIgnoreCase))
            {
                TomeOfFoodsMod.SortDescending.Value = !TomeOfFoodsMod.SortDescending.Value;
            }
            else
            {
                TomeOfFoodsMod.SortColumn.Value = col.Key;
                // Numbers start highest first, text starts from A.
                TomeOfFoodsMod.SortDescending.Value = col.Value != null;
            }
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
            Refresh();
        }

        private static void Render()
        {
            // Min and Max are taken over the shown rows only, so colours compare foods against
            // each other on screen. With no rows, Min stays at MaxValue and Max at MinValue, Max >
            // Min is false, and CellColor uses plain colour.
            foreach (Column col in Columns)
            {
                if (!col.Scale) continue;
                col.Min = float.MaxValue;
                col.Max = float.MinValue;
                foreach (Food food in _rows)
                {
                    float v = col.Value(food);
                    if (v < col.Min) col.Min = v;
                    if (v > col.Max) col.Max = v;
                }
            }

            while (_rowUis.Count < _rows.Count) _rowUis.Add(MakeRow());

            // The row pool only grows. Rows beyond the food count are hidden and have Data
            // cleared, so their hover handler shows no tip and they cannot be flagged.
            for (int i = 0; i < _rowUis.Count; i++)
            {
                RowUi ui = _rowUis[i];
                bool used = i < _rows.Count;
                if (ui.Go.activeSelf != used) ui.Go.SetActive(used);
                if (used) Fill(ui, _rows[i]);
                else ui.Data = null;
            }

            if (_empty != null)
            {
                _empty.gameObject.SetActive(_rows.Count == 0);
                // The message tells apart "nothing could be read at all" (_total is zero) from
                // "the filters removed everything".
                _empty.text = _total == 0 ? "No foods could be read from this world." : "No foods match.";
            }

            if (_count != null) _count.text = "Showing " + _rows.Count + " of " + _total + " foods";

            Column sorted = SortColumn();
            bool desc = TomeOfFoodsMod.SortDescending.Value;
            for (int i = 0; i < _headerLabels.Count && i < Columns.Length; i++)
            {
                bool isSorted = Columns[i] == sorted;
                // Only the sorted header carries an arrow and gold colour. FitColumns always
                // measures the header with " ▼" appended, so a header does not change width when
                // it becomes the sort column.
                _headerLabels[i].text = Columns[i].Header + (isSorted ? (desc ? " ▼" : " ▲") : "");
                _headerLabels[i].color = isSorted ? UiKit.Gold : UiKit.Header;
            }

            // FitColumns runs last because it reads _lineEnd, which LayoutChips has just set.
            PaintPauseToggle();
            LayoutChips();
            FitColumns();
        }

        private static void Fill(RowUi ui, Food food)
        {
            // Cells of hidden columns are left as they are. The sprite is reassigned only when it
            // differs. Because a pooled row may now hold a different food while still under the
            // pointer, the hover colour and the tip are applied again for the new food.
            ui.Data = food;
            for (int i = 0; i < Columns.Length; i++)
            {
                Column col = Columns[i];
                if (!col.Shown) continue;
                TextMeshProUGUI cell = ui.Cells[i];
                cell.text = CellText(col, food);
                cell.color = CellColor(col, food);
            }

            if (ui.Icon.sprite != food.Icon) ui.Icon.sprite = food.Icon;
            ui.Icon.enabled = food.Icon != null;
            ui.Icon.color = food.Flagged ? new Color(1f, 1f, 1f, 0.45f) : Color.white;

            if (ui.Bg != null) ui.Bg.color = ui.Hover.Over ? UiKit.RowHover : RowTint(food);
            if (ui.Hover.Over && !FlagMenu.IsOpen && !ColumnMenu.IsOpen) UiKit.Tip.Show(TipParent(), Pantry.Tip(food));
        }

        /// <summary>
        /// Tips are parented to the window's parent rather than the window itself. This is null
        /// before Build.
        /// </summary>
        private static Transform TipParent()
        {
            return _root != null ? _root.transform.parent : null;
        }

        /// <summary>
        /// Each row gets a cell for every column, hidden ones included but inactive, so that
        /// Cells[i] always matches Columns[i]. Rows are BarH tall. The icon is not a raycast
        /// target, so hover and clicks fall through to the row's own Image, where the Hover
        /// component lives.
        /// </summary>
        private static RowUi MakeRow()
        {
            GameObject go = new GameObject("Row",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement), typeof(UiKit.Hover));
            go.transform.SetParent(_listContent, false);
            Image bg = go.GetComponent<Image>();
            bg.color = UiKit.RowColor;
            bg.raycastTarget = true;
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = BarH;
            le.minHeight = BarH;

            RowUi ui = new RowUi { Go = go, Bg = bg, Hover = go.GetComponent<UiKit.Hover>(), Cells = new TextMeshProUGUI[Columns.Length] };

            for (int i = 0; i < Columns.Length; i++)
            {
                Column col = Columns[i];
                TextMeshProUGUI cell = UiKit.Text(go.transform, col.Key, "", CellFont,
                    col.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, null);
                // The first column is inset by IconInset to clear the icon; the others by 6.
                SpanCell(cell.rectTransform, col, i == 0 ? IconInset : 6f);
                if (!col.Shown) cell.gameObject.SetActive(false);
                ui.Cells[i] = cell;
            }

            GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            icon.transform.SetParent(go.transform, false);
            RectTransform irt = (RectTransform)icon.transform;
            irt.anchorMin = irt.anchorMax = new Vector2(0f, 0.5f);
            irt.pivot = new Vector2(0f, 0.5f);
            irt.anchoredPosition = new Vector2(6f, 0f);
            irt.sizeDelta = new Vector2(24f, 24f);
            ui.Icon = icon.GetComponent<Image>();
            ui.Icon.raycastTarget = false;
            ui.Icon.preserveAspect = true;
            ui.Icon.enabled = false;

            // The handler reads ui.Data when the event fires, so it follows whichever food the
            // pooled row holds at that moment.
            ui.Hover.OnHoverChanged = delegate (bool on)
            {
                if (ui.Bg != null) ui.Bg.color = on ? UiKit.RowHover : RowTint(ui.Data);
                if (on && ui.Data != null && !FlagMenu.IsOpen && !ColumnMenu.IsOpen) UiKit.Tip.Show(TipParent(), Pantry.Tip(ui.Data));
                else UiKit.Tip.Hide();
            };
            // Right-click closes other menus and opens the flag menu for this row's food, passing
            // Refresh to be called back.
            ui.Hover.OnRightClick = delegate
            {
                if (ui.Data == null) return;
                CloseMenus();
                FlagMenu.Open(_content, ui.Data, Refresh);
            };
            return ui;
        }

        /// <summary>
        /// The anchors stretch the cell across its column's fraction of the row. The offsets trim
        /// leftInset on the left and 6 on the right.
        /// </summary>
        private static void SpanCell(RectTransform rt, Column col, float leftInset = 6f)
        {
            rt.anchorMin = new Vector2(col.Start, 0f);
            rt.anchorMax = new Vector2(col.End, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(leftInset, 0f);
            rt.offsetMax = new Vector2(-6f, 0f);
        }

        private static void SpanHeader(RectTransform rt, Column col)
        {
            rt.anchorMin = new Vector2(col.Start, 0f);
            rt.anchorMax = new Vector2(col.End, 1f);
            rt.offsetMin = new Vector2(1f, 0f);
            rt.offsetMax = new Vector2(-1f, 0f);
        }

        /// <summary>
        /// Runs every frame. It gives the header row the width the list content really has, less 6,
        /// shifted right by 6 so the header cells line up over the row cells. It is skipped while
        /// that width is not positive, for example before a layout pass.
        /// </summary>
        private static void SyncHeader()
        {
            if (_headerRow == null || _listContent == null) return;
            float inset = 6f;
            float width = _listContent.rect.width - inset;
            if (width <= 0) return;
            UiKit.Place(_headerRow, SidePad + inset, HeaderY, width, HeaderH);
        }

        // --- Fitting the columns and the window to the content ------------------------------

        private static float Measure(TextMeshProUGUI probe, char style, string text)
        {
            // Empty text or a missing probe measures as 0. The key starts with a style letter ('h'
            // for headers, 'c' for cells) so the same text measured with different labels is
            // cached separately. When the cache passes 6000 entries it is cleared whole rather
            // than trimmed.
            if (string.IsNullOrEmpty(text) || probe == null) return 0;
            string key = style.ToString() + text;
            float width;
            if (_widths.TryGetValue(key, out width)) return width;
            if (_widths.Count > 6000) _widths.Clear();
            width = probe.GetPreferredValues(text, 0, 0).x;
            _widths[key] = width;
            return width;
        }

        /// <summary>
        /// Returns until the headers exist. Cell text is measured with the first row's Food cell,
        /// and only while that row is active. Otherwise only headers count. Each column needs its
        /// header plus arrow plus 12, or its widest cell plus 12 (42 in the first column for the
        /// icon), whichever is larger, and never less than 30. Example: header 40 gives 52, longest
        /// cell 120 gives 132, so the column needs 132.
        /// </summary>
        private static void FitColumns()
        {
            if (_root == null || _headerLabels.Count < Columns.Length) return;

            TextMeshProUGUI probe = _rowUis.Count > 0 && _rowUis[0].Go.activeInHierarchy ? _rowUis[0].Cells[0] : null;
            float total = 0;
            for (int i = 0; i < Columns.Length; i++)
            {
                Column col = Columns[i];
                _needs[i] = 0;
                if (!col.Shown) continue;

                float need = Measure(_headerLabels[i], 'h', col.Header + " ▼") + 12;
                if (probe != null)
                {
                    foreach (Food food in _rows)
                    {
                        float cell = Measure(probe, 'c', CellText(col, food)) + (i == 0 ? 42f : 12f);
                        if (cell > need) need = cell;
                    }
                }
                _needs[i] = Mathf.Ceil(Mathf.Max(30f, need));
                total += _needs[i];
            }

            // The count label is measured with a sample three-digit text, so its room does not
            // change as the numbers change. 190 is used while the label is inactive.
            float countWidth = _count != null && _count.gameObject.activeInHierarchy
                ? _count.GetPreferredValues("Showing 888 of 888 foods", 0, 0).x
                : 190f;
            float bar = Mathf.Max(_lineEnd[0] + CornerRoom, _lineEnd[1] + GroupGap + countWidth + SidePad);
            FitWindow(total, bar, _rows.Count);

            // What still does not fit comes out of the long text columns first.
            int rows = Mathf.Max(1, _rows.Count);
            // Estimates whether the list scrolls: rows × BarH plus 2 between rows plus 12 of
            // padding, compared with the visible list height. Example: 10 rows take 10 × 28 + 9 ×
            // 2 + 12 = 310. A scrolling list loses 14 of width to the scrollbar.
            bool scrolls = rows * BarH + (rows - 1) * 2f + 12f > _h - ListTop - BottomPad + 0.5f;
            // over is how far the column widths exceed the list width after the window has been
            // fitted. The excess is taken from Ingredients first, and whatever is left from
            // Source.
            float over = total - (_w - SidePad * 2 - 12f - (scrolls ? 14f : 0f));
            over = Squeeze("Ingredients", over);
            Squeeze("Source", over);

            bool changed = false;
            for (int i = 0; i < Columns.Length; i++)
            {
                // Weights become the measured pixel widths. Because LayoutColumns normalises them,
                // the spans stay proportional. The 0.5 tolerance stops re-spanning every cell on
                // refreshes where nothing moved. Hidden columns keep their old weight but add
                // nothing to the layout.
                if (Columns[i].Shown && Mathf.Abs(_needs[i] - Columns[i].Weight) > 0.5f)
                {
                    Columns[i].Weight = _needs[i];
                    changed = true;
                }
            }
            if (!changed) return;

            // New spans go to the header cells and to every cell of every pooled row, hidden ones
            // included, so the spans are right when a row or column is shown later.
            LayoutColumns(Columns);
            for (int i = 0; i < _headerCells.Count && i < Columns.Length; i++)
            {
                if (_headerCells[i] != null) SpanHeader(_headerCells[i], Columns[i]);
            }
            foreach (RowUi ui in _rowUis)
            {
                for (int i = 0; i < Columns.Length; i++)
                    SpanCell(ui.Cells[i].rectTransform, Columns[i], i == 0 ? IconInset : 6f);
            }
        }

        /// <summary>
        /// Takes the excess from the named shown column but never brings it below 90, and returns
        /// what is still left over. Example: 200 over with Ingredients needing 250 takes min(200,
        /// 160) = 160, leaving that column at 90 and returning 40 for Source. A hidden or unknown
        /// key passes the excess through unchanged.
        /// </summary>
        private static float Squeeze(string key, float over)
        {
            if (over <= 0) return 0;
            for (int i = 0; i < Columns.Length; i++)
            {
                if (Columns[i].Key != key || !Columns[i].Shown) continue;
                float take = Mathf.Min(over, _needs[i] - 90f);
                if (take <= 0) return over;
                _needs[i] -= take;
                return over - take;
            }
            return over;
        }

        private static void FitWindow(float total, float bar, int rowCount)
        {
            if (_root == null) return;
            bool autoWidth = TomeOfFoodsMod.AutoWidth.Value;
            bool autoHeight = TomeOfFoodsMod.AutoHeight.Value;
            // With both auto options off the window keeps its size.
            if (!autoWidth && !autoHeight) return;

            RectTransform rt = _root.GetComponent<RectTransform>();
            RectTransform parent = rt.parent as RectTransform;
            float roomW = parent != null ? parent.rect.width - 20f : MaxW;
            float roomH = parent != null ? parent.rect.height - 20f : MaxH;
            // The room is the parent's size less a 20 margin. With a parent, it is further limited
            // by the distance from the window's left edge to the parent's right edge less 10, and
            // from its top edge to the parent's bottom edge less 10. Positions are measured from
            // the parent's centre because both pivots are centred.
            if (parent != null)
            {
                // The window grows right and down, so the room is what lies past its top-left corner.
                Vector2 p = rt.anchoredPosition;
                float left = p.x - _w / 2f;
                float top = p.y + _h / 2f;
                roomW = Mathf.Min(roomW, parent.rect.width / 2f - 10f - left);
                roomH = Mathf.Min(roomH, top + parent.rect.height / 2f - 10f);
            }

            // Example: 5 rows give a list of 5 × 28 + 4 × 2 + 12 = 160, so the auto height is 118
            // + 160 + 16 = 294, clamped between MinH and the room. The Max(MinH, …) keeps the
            // upper bound from dropping below MinH on a small screen.
            int rows = Mathf.Max(1, rowCount);
            float listHeight = rows * BarH + (rows - 1) * 2f + 12f;
            float h = _h;
            if (autoHeight)
                h = Mathf.Clamp(ListTop + listHeight + BottomPad, MinH, Mathf.Max(MinH, Mathf.Min(MaxH, roomH)));

            // Scrolling is judged against the height just chosen, so a shorter window asks for the
            // extra scrollbar width.
            bool scrolls = listHeight > h - ListTop - BottomPad + 0.5f;
            float w = _w;
            if (autoWidth)
                w = Mathf.Clamp(Mathf.Max(total + SidePad * 2 + 12f + (scrolls ? 14f : 0f), bar), MinW, Mathf.Max(MinW, Mathf.Min(MaxW, roomW)));

            // Changes under half a unit are ignored, so the window does not re-lay itself on every
            // refresh.
            if (Mathf.Abs(w - _w) < 0.5f && Mathf.Abs(h - _h) < 0.5f) return;

            // The pivot is centred, so the centre moves by half the size change to keep the
            // top-left corner in place. Example: 100 wider and 40 taller moves the centre 50 right
            // and 20 down.
            rt.anchoredPosition += new Vector2((w - _w) / 2f, -(h - _h) / 2f);
            _w = w;
            _h = h;
            Layout();
            ClampToScreen(rt);
        }

        // --- Build --------------------------------------------------------------------------

        private static bool Build()
        {
            // Once a build has thrown, Build always returns false. When BuildInner simply returns
            // false (the prompt is not available yet), nothing is marked, so a later Open tries
            // again. Either way a half-built root is destroyed and _root is cleared, so IsOpen
            // stays false.
            if (_buildFailed) return false;
            try
            {
                if (BuildInner()) return true;
            }
            catch (Exception ex)
            {
                TomeOfFoodsMod.Log.LogError("Building the Tome of Foods failed: " + ex);
                _buildFailed = true;
            }

            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            return false;
        }

        private static bool BuildInner()
        {
            // The window is a copy of the game's text prompt, so it wears the game's own frame.
            TextInput prompt = TextInput.instance;
            if (prompt == null || prompt.m_panel == null)
            {
                TomeOfFoodsMod.Log.LogWarning("The game's text prompt is not available; cannot build the Tome of Foods.");
                return false;
            }

            // Everything tied to a previous window is cleared first: pooled rows, header lists,
            // chips, cached widths, open menus and the tip. A rebuild then starts without
            // references to destroyed objects.
            UiKit.EnsureFont();
            _rowUis.Clear();
            _headerLabels.Clear();
            _headerCells.Clear();
            _chips.Clear();
            _widths.Clear();
            GearMenu.Close();
            ColumnMenu.Close();
            FlagMenu.Close();
            LayoutColumns(Columns);
            UiKit.Tip.Forget();

            // The copy is made under the prompt's parent so it shares that canvas. It is
            // deactivated at once, and its layout group and size fitter are destroyed so the sizes
            // set by Layout are not overridden.
            _root = UnityEngine.Object.Instantiate(prompt.m_panel, prompt.m_panel.transform.parent);
            _root.name = "TomeOfFoods_Panel";
            _root.SetActive(false);
            foreach (LayoutGroup group in _root.GetComponents<LayoutGroup>()) UnityEngine.Object.Destroy(group);
            foreach (ContentSizeFitter fitter in _root.GetComponents<ContentSizeFitter>()) UnityEngine.Object.Destroy(fitter);

            GameObject content = new GameObject("TomeOfFoods_Content", typeof(RectTransform));
            content.transform.SetParent(_root.transform, false);
            _content = content.GetComponent<RectTransform>();
            UiKit.Stretch(_content, 0);

            // Keep the frame's backgrounds, behind everything else; drop the prompt's text, field and buttons.
            for (int i = _root.transform.childCount - 1; i >= 0; i--)
            {
                // The loop runs from the last child down because reparenting a child removes it
                // from this list at once. Decorations move under the content object as its first
                // siblings, so they draw behind everything added later; all other children are
                // destroyed.
                Transform child = _root.transform.GetChild(i);
                if (child == content.transform) continue;
                if (IsDecoration(child))
                {
                    child.SetParent(content.transform, false);
                    child.SetAsFirstSibling();
                    UiKit.Stretch(child.GetComponent<RectTransform>(), 0);
                }
                else UnityEngine.Object.Destroy(child.gameObject);
            }

            // A centred pivot and anchors make anchoredPosition the window centre relative to the
            // parent centre. FitWindow, the drags and ClampToScreen all do their arithmetic on
            // that basis.
            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(W, H);

            _count = UiKit.Text(content.transform, "Count", "", 15, TextAlignmentOptions.Right, UiKit.Dim);
            BuildHeaders(content.transform);
            _listContent = UiKit.ScrollList(content.transform, "List", out _scroll);
            _empty = UiKit.Text(_scroll.transform, "Empty", "No foods match.", 17, TextAlignmentOptions.Center, UiKit.Dim);
            UiKit.Stretch(_empty.rectTransform, 8);
            _empty.gameObject.SetActive(false);

            // Every Localize component left in the copy is destroyed, including any inside the new
            // children.
            foreach (Localize localize in _root.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(localize);

            // The grip resizes the window from its bottom-right corner, and the end of a drag
            // saves the placement. Layout anchors it there.
            GameObject grip = new GameObject("Grip",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.DragHandle));
            grip.transform.SetParent(content.transform, false);
            _grip = grip.GetComponent<RectTransform>();
            Image gripImage = grip.GetComponent<Image>();
            gripImage.sprite = UiKit.Grip();
            gripImage.color = new Color(1f, 0.85f, 0.45f, 0.75f);
            gripImage.raycastTarget = true;
            UiKit.DragHandle gripDrag = grip.GetComponent<UiKit.DragHandle>();
            gripDrag.OnDrag = OnGripDrag;
            gripDrag.OnEnd = SavePlacement;

            // The mover is an invisible strip across the top 50 units that drags the whole window.
            // The chips and corner buttons are created after it and so sit above it as later
            // siblings, which means their clicks are hit before the mover's.
            GameObject mover = new GameObject("Mover",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.DragHandle));
            mover.transform.SetParent(content.transform, false);
            _mover = mover.GetComponent<RectTransform>();
            Image moverImage = mover.GetComponent<Image>();
            moverImage.color = new Color(0f, 0f, 0f, 0f);
            moverImage.raycastTarget = true;
            UiKit.DragHandle moverDrag = mover.GetComponent<UiKit.DragHandle>();
            moverDrag.OnDrag = OnMoveDrag;
            moverDrag.OnEnd = SavePlacement;

            // LoadPlacement runs after every part exists, so Layout can place them all at the
            // saved size.
            BuildChips(content.transform);
            BuildPauseToggle(content.transform);
            BuildGearButton(content.transform);
            BuildCloseX(content.transform);
            LoadPlacement();
            Layout();
            return true;
        }

        /// <summary>
        /// A child counts as decoration when neither it nor its descendants hold text or any
        /// Selectable, yet some Graphic is present and the child has a RectTransform.
        /// </summary>
        private static bool IsDecoration(Transform child)
        {
            if (child.GetComponentInChildren<TMP_Text>(true) != null) return false;
            if (child.GetComponentInChildren<Selectable>(true) != null) return false;
            return child.GetComponentInChildren<Graphic>(true) != null && child.GetComponent<RectTransform>() != null;
        }

        /// <summary>
        /// Each column gets a button cell, hidden columns included but inactive, so the header
        /// lists match Columns by index. Each handler keeps its own column. Left-click sorts by the
        /// column, right-click opens the column menu, and hovering shows the column's tip unless
        /// that menu is open.
        /// </summary>
        private static void BuildHeaders(Transform parent)
        {
            GameObject row = new GameObject("Headers", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            _headerRow = row.GetComponent<RectTransform>();

            foreach (Column col in Columns)
            {
                GameObject cell = new GameObject("H_" + col.Key,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(UiKit.Hover));
                cell.transform.SetParent(row.transform, false);

                Image cimg = cell.GetComponent<Image>();
                Color normal = new Color(1f, 1f, 1f, 0.04f);
                Color hot = new Color(1f, 1f, 1f, 0.14f);
                cimg.color = normal;
                cimg.raycastTarget = true;

                Button btn = cell.GetComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.targetGraphic = cimg;
                btn.onClick.AddListener(delegate { OnHeaderClicked(col); });

                RectTransform rt = cell.GetComponent<RectTransform>();
                SpanHeader(rt, col);
                if (!col.Shown) cell.SetActive(false);
                _headerCells.Add(rt);

                UiKit.Hover hover = cell.GetComponent<UiKit.Hover>();
                hover.OnHoverChanged = delegate (bool on)
                {
                    if (cimg != null) cimg.color = on ? hot : normal;
                    if (on && !ColumnMenu.IsOpen) UiKit.Tip.Show(TipParent(), col.Tip);
                    else UiKit.Tip.Hide();
                };
                hover.OnRightClick = delegate
                {
                    CloseMenus();
                    ColumnMenu.Open(_content);
                };

                TextMeshProUGUI label = UiKit.Text(cell.transform, "Label", col.Header, 15,
                    col.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, UiKit.Header);
                RectTransform lrt = label.rectTransform;
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.offsetMin = new Vector2(5f, 0f);
                lrt.offsetMax = new Vector2(-5f, 0f);
                _headerLabels.Add(label);
            }
        }

        /// <summary>
        /// The gear sits one pitch left of the close button. Clicking it closes the column and flag
        /// menus and the tip, then toggles the gear menu just below the corner buttons. Hover turns
        /// it gold.
        /// </summary>
        private static void BuildGearButton(Transform parent)
        {
            _gearButton = new GameObject("Gear",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UiKit.Hover));
            _gearButton.transform.SetParent(parent, false);

            RectTransform rt = (RectTransform)_gearButton.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(CornerEdge - CornerPitch, CornerTop);
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);

            Image img = _gearButton.GetComponent<Image>();
            img.sprite = UiKit.Gear();
            img.color = PauseOff;
            img.raycastTarget = true;

            UiKit.Hover hover = _gearButton.GetComponent<UiKit.Hover>();
            hover.OnHoverChanged = delegate (bool on)
            {
                if (img != null) img.color = on ? UiKit.Gold : PauseOff;
            };
            hover.OnLeftClick = delegate
            {
                ColumnMenu.Close();
                FlagMenu.Close();
                UiKit.Tip.Hide();
                GearMenu.Toggle(_content, CornerEdge, -41f);
            };
        }

        /// <summary>
        /// The close button is an invisible hit area holding two bars crossed at ±45°. It sits at
        /// the corner itself, turns red under the pointer and calls Close when clicked.
        /// </summary>
        private static void BuildCloseX(Transform parent)
        {
            _closeX = new GameObject("Close",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(UiKit.Hover));
            _closeX.transform.SetParent(parent, false);

            RectTransform rt = (RectTransform)_closeX.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(CornerEdge, CornerTop);
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);

            Image cimg = _closeX.GetComponent<Image>();
            cimg.color = new Color(1, 1, 1, 0f);
            cimg.raycastTarget = true;

            Image barA = UiKit.Bar(_closeX.transform, new Vector2(19f, 3f), Vector2.zero, 45f);
            Image barB = UiKit.Bar(_closeX.transform, new Vector2(19f, 3f), Vector2.zero, -45f);
            barA.color = barB.color = PauseOff;

            Button btn = _closeX.GetComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = cimg;
            btn.onClick.AddListener(Close);

            _closeX.GetComponent<UiKit.Hover>().OnHoverChanged = delegate (bool on)
            {
                barA.color = barB.color = on ? PauseRefused : PauseOff;
            };
        }

        /// <summary>
        /// The pause toggle sits two pitches left of the close button. It shows two upright bars,
        /// with a slash that PaintPauseToggle shows only in the refused state. A click flips the
        /// config option, lets TomePause act on it and repaints at once rather than waiting for the
        /// next refresh.
        /// </summary>
        private static void BuildPauseToggle(Transform parent)
        {
            _pauseToggle = new GameObject("PauseToggle",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(UiKit.Hover));
            _pauseToggle.transform.SetParent(parent, false);

            RectTransform rt = (RectTransform)_pauseToggle.transform;
            rt.anchorMin = new Vector2(1, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = new Vector2(CornerEdge - CornerPitch * 2, CornerTop);
            rt.sizeDelta = new Vector2(CornerSize, CornerSize);

            Image cimg = _pauseToggle.GetComponent<Image>();
            cimg.color = new Color(1, 1, 1, 0f);
            cimg.raycastTarget = true;

            _pauseLeft = UiKit.Bar(_pauseToggle.transform, new Vector2(5f, 15f), new Vector2(-4f, 0f), 0);
            _pauseRight = UiKit.Bar(_pauseToggle.transform, new Vector2(5f, 15f), new Vector2(4f, 0f), 0);
            _pauseSlash = UiKit.Bar(_pauseToggle.transform, new Vector2(25f, 3f), Vector2.zero, 45f);
            _pauseSlash.gameObject.SetActive(false);

            Button btn = _pauseToggle.GetComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = cimg;
            btn.onClick.AddListener(delegate
            {
                TomeOfFoodsMod.PauseWhileOpen.Value = !TomeOfFoodsMod.PauseWhileOpen.Value;
                TomePause.Refresh();
                PaintPauseToggle();
            });

            _pauseToggle.GetComponent<UiKit.Hover>().OnHoverChanged = delegate (bool on)
            {
                if (on) UiKit.Tip.Show(TipParent(), PauseTip());
                else UiKit.Tip.Hide();
            };
        }

        /// <summary>
        /// The tip has three states: the option off, the option on and TomePause reporting a pause,
        /// or the option on without a pause.
        /// </summary>
        private static string PauseTip()
        {
            if (!TomeOfFoodsMod.PauseWhileOpen.Value) return "Pause the game while the tome is open: off.";
            if (TomePause.Paused) return "The game is paused while the tome is open.";
            return "A pause was asked for and refused. With other players on, that takes Pause My Server.";
        }

        /// <summary>
        /// Off is grey. On and paused is orange. On but not paused is red, with the slash drawn
        /// across the pause bars.
        /// </summary>
        private static void PaintPauseToggle()
        {
            if (_pauseToggle == null || _pauseLeft == null) return;
            bool on = TomeOfFoodsMod.PauseWhileOpen.Value;
            bool refused = false;
            Color color;
            if (!on) color = PauseOff;
            else if (TomePause.Paused) color = PausePaused;
            else { color = PauseRefused; refused = true; }

            _pauseLeft.color = color;
            _pauseRight.color = color;
            _pauseSlash.color = color;
            if (_pauseSlash.gameObject.activeSelf != refused) _pauseSlash.gameObject.SetActive(refused);
        }

        // --- Placement ----------------------------------------------------------------------

        private static void Layout()
        {
            if (_root == null) return;
            _root.GetComponent<RectTransform>().sizeDelta = new Vector2(_w, _h);

            float listWidth = _w - SidePad * 2;

            LayoutChips();

            float countLeft = Mathf.Max(SidePad, _lineEnd[1] + GroupGap - 4);
            UiKit.Place(_count.rectTransform, countLeft, BarY, Mathf.Max(40f, _w - SidePad - countLeft), BarH);
            UiKit.Place(_scroll.GetComponent<RectTransform>(), SidePad, ListTop, listWidth, Mathf.Max(60, _h - ListTop - BottomPad));
            SyncHeader();
            UiKit.Place(_mover, 0, 0, _w, 50);
            _grip.anchorMin = _grip.anchorMax = _grip.pivot = new Vector2(1, 0);
            _grip.anchoredPosition = new Vector2(-5, 5);
            _grip.sizeDelta = new Vector2(18, 18);
        }

        /// <summary>
        /// Screen pixels are divided by the canvas scale to get canvas units. A downward drag has a
        /// negative y, so it is subtracted to grow the height. Example: at scale 2, dragging 40
        /// right widens the window by 20. The centre moves by half the change to keep the top-left
        /// fixed. A real change switches off auto width or height, so fitting does not undo the
        /// user's size. The size is saved only at drag end.
        /// </summary>
        private static void OnGripDrag(Vector2 screenDelta)
        {
            if (_root == null) return;
            float scale = CanvasScale();
            float newW = Mathf.Clamp(_w + screenDelta.x / scale, MinW, MaxW);
            float newH = Mathf.Clamp(_h - screenDelta.y / scale, MinH, MaxH);
            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.anchoredPosition += new Vector2((newW - _w) / 2f, -(newH - _h) / 2f);
            if (Mathf.Abs(newW - _w) > 0.01f && TomeOfFoodsMod.AutoWidth.Value) TomeOfFoodsMod.AutoWidth.Value = false;
            if (Mathf.Abs(newH - _h) > 0.01f && TomeOfFoodsMod.AutoHeight.Value) TomeOfFoodsMod.AutoHeight.Value = false;
            _w = newW;
            _h = newH;
            Layout();
        }

        /// <summary>
        /// The window moves by the scaled drag, then its centre is clamped to the parent.
        /// </summary>
        private static void OnMoveDrag(Vector2 screenDelta)
        {
            if (_root == null) return;
            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.anchoredPosition += screenDelta / CanvasScale();
            ClampToScreen(rt);
        }

        /// <summary>
        /// Uses the root canvas's scale factor, falling back to 1 when there is no canvas or the
        /// factor is not positive.
        /// </summary>
        private static float CanvasScale()
        {
            Canvas canvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            return scale > 0 ? scale : 1f;
        }

        /// <summary>
        /// Only the centre is kept inside the parent's rect, so up to half the window can still lie
        /// past an edge.
        /// </summary>
        private static void ClampToScreen(RectTransform rt)
        {
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) return;
            float halfW = parent.rect.width / 2f;
            float halfH = parent.rect.height / 2f;
            Vector2 p = rt.anchoredPosition;
            p.x = Mathf.Clamp(p.x, -halfW, halfW);
            p.y = Mathf.Clamp(p.y, -halfH, halfH);
            rt.anchoredPosition = p;
        }

        /// <summary>
        /// The size and position are parsed from config text. A value that does not parse falls
        /// back to the default size, or to the parent's centre. The size is applied even before the
        /// root exists; the position only once it does.
        /// </summary>
        private static void LoadPlacement()
        {
            _w = W; _h = H;
            float w, h;
            if (UiKit.TryPair(TomeOfFoodsMod.PanelSize.Value, out w, out h))
            {
                _w = Mathf.Clamp(w, MinW, MaxW);
                _h = Mathf.Clamp(h, MinH, MaxH);
            }

            if (_root == null) return;
            RectTransform rt = _root.GetComponent<RectTransform>();
            float x, y;
            rt.anchoredPosition = UiKit.TryPair(TomeOfFoodsMod.PanelPosition.Value, out x, out y) ? new Vector2(x, y) : Vector2.zero;
            ClampToScreen(rt);
        }

        /// <summary>
        /// Called at the end of a drag and on Close. It writes the current size and centre back to
        /// config as pairs.
        /// </summary>
        private static void SavePlacement()
        {
            if (_root == null) return;
            TomeOfFoodsMod.PanelSize.Value = UiKit.Pair(_w, _h);
            Vector2 p = _root.GetComponent<RectTransform>().anchoredPosition;
            TomeOfFoodsMod.PanelPosition.Value = UiKit.Pair(p.x, p.y);
        }

        // --- Types --------------------------------------------------------------------------

        private sealed class Column
        {
            internal string Key;
            internal string Header;
            internal string Tip;
            /// <summary>
            /// Starts as a proportion. After the first FitColumns it holds the column's measured
            /// width, and LayoutColumns normalises it either way.
            /// </summary>
            internal float Weight;
            internal bool Left;
            /// <summary>
            /// Fractions of the row width set by LayoutColumns. They are equal for a hidden column.
            /// </summary>
            internal float Start;
            internal float End;
            internal Func<Food, string> Text;
            internal Func<Food, float> Value;
            internal Func<Food, float> Order;
            internal bool Scale;
            internal bool Invert;
            internal bool Bold;
            internal Func<Food, Color> Tint;
            /// <summary>
            /// Range of Value over the rows shown, recomputed by Render for scaled columns only.
            /// </summary>
            internal float Min;
            internal float Max;

            /// <summary>
            /// Looked up in config by Key on every read. A column with no config entry is always
            /// shown.
            /// </summary>
            internal bool Shown
            {
                get
                {
                    ConfigEntry<bool> entry = TomeOfFoodsMod.ShowColumn(Key);
                    return entry == null || entry.Value;
                }
            }
        }

        private sealed class RowUi
        {
            internal GameObject Go;
            internal Image Bg;
            internal Image Icon;
            internal TextMeshProUGUI[] Cells;
            internal UiKit.Hover Hover;
            /// <summary>
            /// The food this pooled row currently shows, or null while the row is unused.
            /// </summary>
            internal Food Data;
        }

        private sealed class Chip
        {
            internal GameObject Go;
            internal Image Bg;
            internal TextMeshProUGUI Label;
            internal int Line;
            internal float Gap;
            internal Func<string> Text;
            internal string[] Widest;
            internal Func<bool> Lit;
            internal Func<bool> Shown;
            internal Func<bool> Usable;
            internal Action Click;
            internal string Tip;
            /// <summary>
            /// Zero until LayoutChips first measures the label, after which it stays fixed.
            /// </summary>
            internal float Width;
            /// <summary>
            /// Pointer-over state, set by the hover handler and read by PaintChip.
            /// </summary>
            internal bool Over;
        }
    }
}

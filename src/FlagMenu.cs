/*
 * Shows a popup at the pointer titled with the food's name, offering two flags and, when the food
 * is already flagged, a row to clear it. Choosing a row writes through Flags.Set under the food's
 * prefab name, closes the menu and then calls onChanged so the caller can refresh. The row of the
 * current flag is drawn in gold. Tick, run each frame, closes it on an outside click after the
 * opening frames.
 */
using System;
using TMPro;
using UnityEngine;

namespace TomeOfFoods
{
    /// <summary>Lets the player flag a food as unavailable or suboptimal, or clear its flag.</summary>
    internal static class FlagMenu
    {
        private const float Width = 210f;
        private static GameObject _menu;
        /// <summary>
        /// Starts far in the past so the frame check never holds back a first Tick.
        /// </summary>
        private static int _openedFrame = -10;

        internal static bool IsOpen => _menu != null && _menu.activeSelf;

        internal static void Close()
        {
            if (_menu != null) UnityEngine.Object.Destroy(_menu);
            _menu = null;
        }

        /// <summary>Ignores the first frame so the opening click cannot close it, then closes on any
        /// pointer-down outside, both buttons.</summary>
        internal static void Tick()
        {
            if (!IsOpen || Time.frameCount - _openedFrame <= 1) return;
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            if (!UiKit.Inside(_menu, Input.mousePosition)) Close();
        }

        internal static void Open(RectTransform parent, Food food, Action onChanged)
        {
            Close();
            // A previous menu is closed even when nothing new is built.
            if (parent == null || food == null) return;
            _menu = MenuKit.Frame(parent, "TomeOfFoods_Flag");
            float y = 6f;

            TextMeshProUGUI head = UiKit.Text(_menu.transform, "Title", food.Name, 14f, TextAlignmentOptions.Left, UiKit.Header);
            head.fontStyle = FontStyles.Bold;
            UiKit.Place(head.rectTransform, 12f, y, Width - 24f, 20f);
            y += 22f;

            y = Choice(y, food, "unavailable", onChanged);
            y = Choice(y, food, "suboptimal", onChanged);

            // The clear row appears only when a flag is set, below a divider.
            if (food.Flagged)
            {
                y = MenuKit.Rule(_menu.transform, y, Width);
                string prefab = food.Prefab;
                // Close runs before onChanged, so the menu is gone before the caller refreshes.
                GameObject row = MenuKit.Row(_menu.transform, y, Width, () => { Flags.Set(prefab, ""); Close(); onChanged?.Invoke(); });
                UiKit.Place(UiKit.Text(row.transform, "Label", "Clear Flag", 15f, TextAlignmentOptions.Left).rectTransform, 6f, 0f, Width - 24f, MenuKit.RowH);
                y += MenuKit.RowH + 2f;
            }

            MenuKit.PlaceAtPointer(_menu, parent, Width, y + 4f);
            _openedFrame = Time.frameCount;
        }

        static float Choice(float y, Food food, string flag, Action onChanged)
        {
            // Read at open time; since the menu is rebuilt on every open, the highlight matches
            // the current flag.
            bool current = food.Flag == flag;
            string prefab = food.Prefab;
            // Picking the flag already set still writes it and reports a change.
            GameObject row = MenuKit.Row(_menu.transform, y, Width, () => { Flags.Set(prefab, flag); Close(); onChanged?.Invoke(); });
            UiKit.Place(UiKit.Text(row.transform, "Label", Flags.Label(flag), 15f, TextAlignmentOptions.Left,
                current ? UiKit.Gold : UiKit.Body).rectTransform, 6f, 0f, Width - 24f, MenuKit.RowH);
            return y + MenuKit.RowH + 2f;
        }
    }
}

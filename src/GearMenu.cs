/*
 * Shows a small settings menu of on/off switches for three config entries, anchored by its
 * top-right corner beside the gear. Toggle builds it from scratch, stacking rows with a running y
 * offset that also sizes the frame; each row's click flips its entry and then runs every paint
 * action in _repaint, so all labels reflect current values. Tick must run each frame to close it
 * on clicks outside both the menu and the gear, and Close destroys it and drops the paint actions.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TomeOfFoods
{
    /// <summary>The layout menu.</summary>
    /// <remarks>Named for the gear, which is where it lives.</remarks>
    internal static class GearMenu
    {
        private const float Width = 240f;
        private static GameObject _menu;
        /// <summary>
        /// Paint actions of the open menu's rows; they hold its text objects, so they are cleared
        /// whenever the menu is destroyed.
        /// </summary>
        private static readonly List<Action> _repaint = new List<Action>();

        internal static bool IsOpen => _menu != null && _menu.activeSelf;

        /// <summary>Close on any pointer-down outside it and outside the gear.</summary>
        internal static void Tick(GameObject gear)
        {
            if (!IsOpen) return;
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            Vector2 p = Input.mousePosition;
            // Clicks on the gear are left alone here, so the gear's own toggle decides open or
            // closed.
            if (UiKit.Inside(_menu, p) || UiKit.Inside(gear, p)) return;
            Close();
        }

        internal static void Close()
        {
            if (_menu != null) UnityEngine.Object.Destroy(_menu);
            _menu = null;
            _repaint.Clear();
        }

        /// <summary>Opens with its top-right corner at the given position, or closes if open.</summary>
        internal static void Toggle(Transform parent, float x, float y)
        {
            if (IsOpen) { Close(); return; }
            // Also clears a menu that exists but is inactive, and empties the paint list, before
            // rebuilding.
            Close();

            _menu = MenuKit.Frame(parent, "TomeOfFoods_Gear");
            RectTransform t = (RectTransform)_menu.transform;
            // Top-right anchor and pivot make x and y offsets from the parent's top-right corner.
            t.anchorMax = t.anchorMin = new Vector2(1f, 1f);
            t.pivot = new Vector2(1f, 1f);
            t.anchoredPosition = new Vector2(x, y);

            float cy = 8f;
            cy = Switch(cy, "Color scale", TomeOfFoodsMod.ColorScale);
            cy = MenuKit.Rule(_menu.transform, cy, Width);
            cy = Switch(cy, "Auto width", TomeOfFoodsMod.AutoWidth);
            cy = Switch(cy, "Auto height", TomeOfFoodsMod.AutoHeight);
            // Height comes from the final cursor plus a 6 margin.
            t.sizeDelta = new Vector2(Width, cy + 6f);
            _menu.transform.SetAsLastSibling();
        }

        /// <summary>A row that toggles the entry when clicked anywhere on it.</summary>
        static float Switch(float y, string label, BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            GameObject row = MenuKit.Row(_menu.transform, y, Width, () =>
            {
                if (entry != null) entry.Value = !entry.Value;
                // Repaints every row, not just this one.
                foreach (Action re in _repaint) re();
            });

            // The label takes the left 162 of the 228-wide row; the value sits at 166 and is 56
            // wide.
            UiKit.Place(UiKit.Text(row.transform, "Label", label, 15f, TextAlignmentOptions.Left).rectTransform, 6f, 0f, 162f, MenuKit.RowH);
            TextMeshProUGUI value = UiKit.Text(row.transform, "Value", "", 15f, TextAlignmentOptions.Right, UiKit.Gold);
            UiKit.Place(value.rectTransform, 166f, 0f, 56f, MenuKit.RowH);

            Action paint = () =>
            {
                bool on = entry != null && entry.Value;
                value.text = on ? "on" : "off";
                value.color = on ? UiKit.Gold : UiKit.Dim;
            };
            paint();
            _repaint.Add(paint);
            // The next row starts one row height plus a 2 gap lower.
            return y + MenuKit.RowH + 2f;
        }
    }
}

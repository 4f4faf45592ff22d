/*
 * Shows a popup at the pointer with a title and one row per entry in
 * TomeOfFoodsMod.ColumnSwitches, each flipping that column's shown setting. Every click reruns all
 * paint actions, so each row reads shown or hidden in gold or dim. Open rebuilds from scratch, and
 * the height is known only once the rows are stacked, so placement comes last. Tick, run each
 * frame, closes it on an outside click once the opening frames have passed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TomeOfFoods
{
    /// <summary>The columns menu: shows and hides the table's columns.</summary>
    internal static class ColumnMenu
    {
        private const float Width = 200f;
        private static GameObject _menu;
        private static readonly List<Action> _repaint = new List<Action>();
        /// <summary>
        /// Starts far in the past so the frame check never holds back a first Tick.
        /// </summary>
        private static int _openedFrame = -10;

        internal static bool IsOpen => _menu != null && _menu.activeSelf;

        internal static void Close()
        {
            if (_menu != null) UnityEngine.Object.Destroy(_menu);
            _menu = null;
            _repaint.Clear();
        }

        /// <summary>Close on any pointer-down outside the menu; skip the first frame after opening so the
        /// opening click doesn't close it.</summary>
        internal static void Tick()
        {
            // The click that opened the menu is still a button-down in its frame, so that frame
            // and the next are ignored.
            if (!IsOpen || Time.frameCount - _openedFrame <= 1) return;
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            if (!UiKit.Inside(_menu, Input.mousePosition)) Close();
        }

        /// <summary>Opens at the pointer with one switch per column.</summary>
        internal static void Open(RectTransform parent)
        {
            Close();
            if (parent == null) return;

            _menu = MenuKit.Frame(parent, "TomeOfFoods_Columns");
            float cy = 6f;

            TextMeshProUGUI head = UiKit.Text(_menu.transform, "Title", "Columns", 14f, TextAlignmentOptions.Left, UiKit.Header);
            head.fontStyle = FontStyles.Bold;
            UiKit.Place(head.rectTransform, 12f, cy, 176f, 20f);
            cy += 22f;

            foreach (TomeOfFoodsMod.ColumnSwitch column in TomeOfFoodsMod.ColumnSwitches)
            {
                // Each row's closure captures its own entry.
                BepInEx.Configuration.ConfigEntry<bool> entry = column.Show;
                GameObject row = MenuKit.Row(_menu.transform, cy, Width, () =>
                {
                    if (entry != null) entry.Value = !entry.Value;
                    // All rows repaint, so every label stays in step with its setting.
                    foreach (Action re in _repaint) re();
                });

                // The label fills the left 122 of the 188-wide row; the value sits at 126 and is
                // 56 wide.
                UiKit.Place(UiKit.Text(row.transform, "Label", column.Header, 15f, TextAlignmentOptions.Left).rectTransform, 6f, 0f, 122f, MenuKit.RowH);
                TextMeshProUGUI value = UiKit.Text(row.transform, "Value", "", 15f, TextAlignmentOptions.Right, UiKit.Gold);
                UiKit.Place(value.rectTransform, 126f, 0f, 56f, MenuKit.RowH);

                Action paint = () =>
                {
                    bool on = entry != null && entry.Value;
                    value.text = on ? "shown" : "hidden";
                    value.color = on ? UiKit.Gold : UiKit.Dim;
                };
                paint();
                _repaint.Add(paint);
                cy += MenuKit.RowH + 2f;
            }

            // Height is the stacked rows plus 4; placement needs it to keep the whole menu inside
            // the parent.
            MenuKit.PlaceAtPointer(_menu, parent, Width, cy + 4f);
            _openedFrame = Time.frameCount;
        }
    }
}

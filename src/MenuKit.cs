/*
 * Builds the shared pieces of the popup menus: a dark outlined frame that blocks the pointer,
 * clickable rows with a hover highlight, faint dividers, and placement at the pointer. Callers
 * stack items with a running y offset, advancing by RowH for rows and taking the offset Rule
 * returns.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TomeOfFoods
{
    /// <summary>Shared parts for the popup menus: one frame, its rows and rules, and placement.</summary>
    internal static class MenuKit
    {
        /// <summary>
        /// Row height; menus step their cursor by this plus a 2 gap.
        /// </summary>
        internal const float RowH = 24f;

        internal static GameObject Frame(Transform parent, string name)
        {
            GameObject frame = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            frame.transform.SetParent(parent, false);
            Image backdrop = frame.GetComponent<Image>();
            backdrop.color = new Color(0.06f, 0.05f, 0.04f, 0.98f);
            backdrop.raycastTarget = true;   // nothing behind a menu answers the pointer

            Outline thin = frame.AddComponent<Outline>();
            thin.effectColor = new Color(0.75f, 0.62f, 0.4f, 0.9f);
            thin.effectDistance = new Vector2(1f, -1f);
            return frame;
        }

        /// <summary>A row that lights up on the pointer and answers a left click.</summary>
        internal static GameObject Row(Transform menu, float y, float width, Action onClick)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(UiKit.Hover));
            row.transform.SetParent(menu, false);
            // Inset 6 on each side, so a row spans the menu width minus 12.
            UiKit.Place((RectTransform)row.transform, 6f, y, width - 12f, RowH);

            // The whole row is the hit area, so the highlight matches where the pointer is.
            Image hit = row.GetComponent<Image>();
            // Fully transparent yet a raycast target, so a click anywhere in the row lands on it.
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;

            UiKit.Hover hover = row.GetComponent<UiKit.Hover>();
            hover.OnHoverChanged = on =>
            {
                // The null test skips recolouring once the image has been destroyed.
                if (hit != null) hit.color = on ? new Color(1f, 1f, 1f, 0.1f) : new Color(1f, 1f, 1f, 0f);
            };
            hover.OnLeftClick = onClick;
            return row;
        }

        /// <summary>Faint rule between groups.</summary>
        internal static float Rule(Transform menu, float y, float width)
        {
            Image line = UiKit.Panel(menu, "Rule", new Color(0.75f, 0.62f, 0.4f, 0.35f));
            line.raycastTarget = false;
            // The line sits 3 below the cursor and is 1 high; the returned cursor moves 8, leaving
            // space on both sides.
            UiKit.Place(line.rectTransform, 12f, y + 3f, width - 24f, 1f);
            return y + 8f;
        }

        /// <summary>Top-left corner at the pointer, clamped inside the parent's rect, found in that rect so
        /// this holds at any canvas scale.</summary>
        internal static void PlaceAtPointer(GameObject menu, RectTransform parent, float width, float height)
        {
            Vector2 local;
            // Passing no camera treats the canvas as a screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out local);
            Rect rect = parent.rect;
            // Offsets from the parent's top-left, with y flipped to grow downward, plus 4 to sit
            // just off the pointer; Max(0, ...) keeps the clamp range valid when the menu is
            // larger than the parent. Example: parent 800 wide, menu 240, offset 700 clamps to
            // 560.
            float x = Mathf.Clamp(local.x - rect.xMin + 4f, 0f, Mathf.Max(0f, rect.width - width));
            float y = Mathf.Clamp(rect.yMax - local.y + 4f, 0f, Mathf.Max(0f, rect.height - height));
            UiKit.Place((RectTransform)menu.transform, x, y, width, height);
            // Drawn after its siblings, so it sits on top.
            menu.transform.SetAsLastSibling();
        }
    }
}

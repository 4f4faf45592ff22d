/*
 * The small UI kit every panel and menu builds with: the colours, the game's own font, texts,
 * plain panels and bars, placement from the parent's top-left corner, a scrolling list that stacks
 * its rows, hit tests on screen, the "a,b" text of the saved size and position, two sprites drawn
 * in code, and the components that turn pointer events into callbacks. Tip is the one tooltip,
 * kept beside the pointer. ObserveFocus reads once a frame whether an input field has the
 * keyboard, so AnyFieldFocused is cheap to ask.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TomeOfFoods
{
    internal static class UiKit
    {
        internal static readonly Color Header = new Color(1f, 0.87f, 0.62f, 1f);
        internal static readonly Color Gold = new Color(1f, 0.8f, 0.3f, 1f);
        internal static readonly Color Dim = new Color(0.78f, 0.75f, 0.7f, 1f);
        internal static readonly Color Body = new Color(0.94f, 0.92f, 0.88f, 1f);
        internal static readonly Color RowColor = new Color(1f, 1f, 1f, 0.03f);
        internal static readonly Color RowHover = new Color(1f, 1f, 1f, 0.1f);
        internal static readonly Color RowSelected = new Color(1f, 0.8f, 0.3f, 0.25f);

        /// <summary>
        /// Rows in a ScrollList sit this far apart, inside this much padding.
        /// </summary>
        private const float RowGap = 2f;
        private const int ListPadding = 6;

        private static TMP_FontAsset _font;
        private static Sprite _grip;
        private static Sprite _gear;
        private static bool _fieldFocused;

        /// <summary>
        /// Takes the font of the first of the game's texts that has one, so the texts made here
        /// wear it. Once found it is kept.
        /// </summary>
        internal static void EnsureFont()
        {
            if (_font != null) return;
            foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (text.font == null) continue;
                _font = text.font;
                return;
            }
        }

        /// <summary>
        /// A text that lets the pointer through to what it sits on. A null colour is Body.
        /// </summary>
        internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size,
            TextAlignmentOptions alignment, Color? color = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            if (_font != null) label.font = _font;
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color ?? Body;
            label.raycastTarget = false;
            return label;
        }

        internal static Image Panel(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// A bar of the given size centred at position from the parent's centre, turned by angle
        /// degrees. It takes no pointer events.
        /// </summary>
        internal static Image Bar(Transform parent, Vector2 size, Vector2 position, float angle)
        {
            Image bar = Panel(parent, "Bar", Color.white);
            bar.raycastTarget = false;
            RectTransform rt = bar.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            rt.localEulerAngles = new Vector3(0f, 0f, angle);
            return bar;
        }

        /// <summary>
        /// Places a rect x across and y down from its parent's top-left corner, w wide and h high.
        /// </summary>
        internal static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Fills the parent, less inset on every side.</summary>
        internal static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        internal static void ClearChildren(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>
        /// A vertical scroll view. The content it returns is as wide as the view and as tall as its
        /// rows, which it stacks from the top, RowGap apart inside ListPadding.
        /// </summary>
        internal static RectTransform ScrollList(Transform parent, string name, out ScrollRect scroll)
        {
            Image frame = Panel(parent, name, new Color(0f, 0f, 0f, 0.2f));
            scroll = frame.gameObject.AddComponent<ScrollRect>();

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(frame.transform, false);
            RectTransform view = viewport.GetComponent<RectTransform>();
            Stretch(view, 0);

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            RectTransform rt = content.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;

            VerticalLayoutGroup stack = content.GetComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(ListPadding, ListPadding, ListPadding, ListPadding);
            stack.spacing = RowGap;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.content = rt;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            return rt;
        }

        /// <summary>Whether a screen point lies on the object's rect. False for a missing or hidden object.</summary>
        internal static bool Inside(GameObject go, Vector2 screenPoint)
        {
            if (go == null || !go.activeInHierarchy) return false;
            RectTransform rt = go.GetComponent<RectTransform>();
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, null);
        }

        /// <summary>Reads "a,b" in the invariant culture; false on empty or bad text.</summary>
        internal static bool TryPair(string text, out float a, out float b)
        {
            a = b = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            return parts.Length == 2
                   && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                   && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        }

        internal static string Pair(float a, float b)
        {
            return a.ToString("0.#", CultureInfo.InvariantCulture) + "," + b.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The resize grip: three rising rows of dots in the lower right of a 16 square.</summary>
        internal static Sprite Grip()
        {
            if (_grip != null) return _grip;
            _grip = Draw(16, (x, y) => x + y >= 15 && (x + y) % 4 < 2 && x % 4 < 2 && y % 4 < 2);
            return _grip;
        }

        /// <summary>The settings gear: a ring with eight teeth and a hole, in a 24 square.</summary>
        internal static Sprite Gear()
        {
            if (_gear != null) return _gear;
            _gear = Draw(24, delegate (int x, int y)
            {
                float dx = x - 11.5f, dy = y - 11.5f;
                float r = (float)Math.Sqrt(dx * dx + dy * dy);
                double angle = Math.Atan2(dy, dx) * 4 / Math.PI;
                bool tooth = Math.Abs(angle - Math.Round(angle)) < 0.22;
                return r >= 4f && (r <= 8f || (tooth && r <= 11f));
            });
            return _gear;
        }

        private static Sprite Draw(int size, Func<int, int, bool> solid)
        {
            Texture2D texture = new Texture2D(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    texture.SetPixel(x, y, solid(x, y) ? Color.white : new Color(1f, 1f, 1f, 0f));
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Called once a frame, before anything asks AnyFieldFocused.</summary>
        internal static void ObserveFocus()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            _fieldFocused = field != null && field.isFocused;
        }

        /// <summary>Whether an input field had the keyboard at the last ObserveFocus.</summary>
        internal static bool AnyFieldFocused()
        {
            return _fieldFocused;
        }

        /// <summary>Turns the pointer entering, leaving and clicking into callbacks.</summary>
        internal sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            internal Action<bool> OnHoverChanged;
            internal Action OnLeftClick;
            internal Action OnRightClick;

            internal bool Over { get; private set; }

            public void OnPointerEnter(PointerEventData eventData)
            {
                Over = true;
                OnHoverChanged?.Invoke(true);
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                Over = false;
                OnHoverChanged?.Invoke(false);
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Left) OnLeftClick?.Invoke();
                else if (eventData.button == PointerEventData.InputButton.Right) OnRightClick?.Invoke();
            }
        }

        /// <summary>Hands on each drag step as a screen delta, and the end of the drag.</summary>
        internal sealed class DragHandle : MonoBehaviour, IDragHandler, IEndDragHandler
        {
            internal Action<Vector2> OnDrag;
            internal Action OnEnd;

            void IDragHandler.OnDrag(PointerEventData eventData)
            {
                OnDrag?.Invoke(eventData.delta);
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                OnEnd?.Invoke();
            }
        }

        /// <summary>The one tooltip: a dark box with a text, beside the pointer and kept on screen.</summary>
        internal static class Tip
        {
            private const float MaxWidth = 420f;
            private const float Pad = 8f;
            private const float Offset = 18f;

            private static Image _box;
            private static TextMeshProUGUI _text;

            internal static void Show(Transform parent, string richText)
            {
                if (parent == null || string.IsNullOrEmpty(richText)) { Hide(); return; }
                if (_box == null || _box.transform.parent != parent)
                {
                    Forget();
                    _box = Panel(parent, "TomeOfFoods_Tip", new Color(0.05f, 0.04f, 0.03f, 0.95f));
                    _box.raycastTarget = false;
                    _text = Text(_box.transform, "Text", "", 15f, TextAlignmentOptions.TopLeft);
                    Stretch(_text.rectTransform, Pad);
                }
                _text.text = richText;
                Vector2 size = _text.GetPreferredValues(richText, MaxWidth, 0f);
                _box.rectTransform.sizeDelta = new Vector2(size.x + Pad * 2f, size.y + Pad * 2f);
                _box.gameObject.SetActive(true);
                _box.transform.SetAsLastSibling();
                Follow();
            }

            internal static void Hide()
            {
                if (_box != null) _box.gameObject.SetActive(false);
            }

            /// <summary>Keeps the shown tip down and to the right of the pointer, inside its parent.</summary>
            internal static void Follow()
            {
                if (_box == null || !_box.gameObject.activeSelf) return;
                RectTransform parent = _box.transform.parent as RectTransform;
                if (parent == null) return;
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out local);
                Rect room = parent.rect;
                Vector2 size = _box.rectTransform.sizeDelta;
                float x = Mathf.Clamp(local.x - room.xMin + Offset, 0f, Mathf.Max(0f, room.width - size.x));
                float y = Mathf.Clamp(room.yMax - local.y + Offset, 0f, Mathf.Max(0f, room.height - size.y));
                Place(_box.rectTransform, x, y, size.x, size.y);
            }

            /// <summary>Drops the tip, for a window that is being rebuilt.</summary>
            internal static void Forget()
            {
                if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);
                _box = null;
                _text = null;
            }
        }
    }
}

/*
 * Stand-in for Unity's UI: RectTransform with its rect arithmetic (anchors, pivot, sizeDelta,
 * anchoredPosition, offsets, the rect, the rect on screen), RectTransformUtility, RectOffset,
 * Screen (1920x1080), Canvas with its scale factor and layout pass, CanvasRenderer, and from
 * UnityEngine.UI the Graphic, Image, Outline, Selectable, Button, ScrollRect, LayoutElement,
 * LayoutGroup, VerticalLayoutGroup and ContentSizeFitter that the plugin and its UI kit use.
 * Nothing is drawn; the host prints the screen as text.
 */
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 pixels here, whereas Unity reports the real window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The rectangle in its own space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size()
        {
            RectTransform parentRect = _parent as RectTransform;
            if (parentRect == null)
            {
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor : sizeDelta;
            }
            return Vector2.Scale(parentRect.rect.size, anchorMax - anchorMin) + sizeDelta;
        }

        /// <summary>Where the pivot lies in canvas units, from the screen's bottom-left corner.</summary>
        internal Vector2 PivotInCanvas()
        {
            RectTransform parentRect = _parent as RectTransform;
            if (parentRect == null) return GetComponent<Canvas>() != null ? Vector2.Scale(rect.size, pivot) : anchoredPosition;
            Rect outer = parentRect.rect;
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return parentRect.PivotInCanvas() + outer.min + Vector2.Scale(outer.size, anchor) + anchoredPosition;
        }

        internal float ScaleFactor()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            return canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
        }

        /// <summary>The rectangle in screen pixels.</summary>
        public Rect ScreenRect()
        {
            float scale = ScaleFactor();
            Rect r = rect;
            return new Rect((PivotInCanvas() + r.min) * scale, r.size * scale);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored here and the answer is always true. Unity's version uses the
            // camera for a canvas that is not screen-space overlay, and returns false when the
            // point misses the rectangle's plane.
            localPoint = screenPoint / rect.ScaleFactor() - rect.PivotInCanvas();
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            return rect.ScreenRect().Contains(screenPoint);
        }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas outer = t.gameObject.GetComponent<Canvas>();
                    if (outer != null) root = outer;
                }
                return root;
            }
        }

        /// <summary>The layout pass: every active layout group arranges its children.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                UI.LayoutGroup group = go.GetComponent<UI.LayoutGroup>();
                if (group != null && group.enabled) group.Arrange();
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }

        public Vector2 effectDistance { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
        }

        public Transition transition { get; set; } = Transition.ColorTint;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the left button and isActiveAndEnabled are checked here. Unity's Button also
            // requires the Selectable to be interactable before onClick runs.
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        /// <summary>1 shows the top of the content, 0 its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = Hidden();
                return hidden <= 0f ? 1f : 1f - content.anchoredPosition.y / hidden;
            }
            set
            {
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Hidden());
            }
        }

        private float Hidden()
        {
            RectTransform view = viewport != null ? viewport : (RectTransform)transform;
            return Mathf.Max(0f, content.rect.height - view.rect.height);
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        internal abstract void Arrange();
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;

        /// <summary>Stacks the active children from the top, padding around and spacing between.</summary>
        internal override void Arrange()
        {
            // Heights come only from a LayoutElement's preferred or minimum height, or else the
            // child's sizeDelta. The force-expand flags are never read, so spare height is not
            // shared out as Unity's group does when they are set.
            RectTransform self = (RectTransform)transform;
            float width = self.rect.width - padding.horizontal;
            float total = padding.vertical;
            int shown = 0;
            foreach (Transform child in transform._children)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform rt)) continue;
                total += Height(rt) + (shown++ > 0 ? spacing : 0f);
            }

            ContentSizeFitter fitter = GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                self.sizeDelta = new Vector2(self.sizeDelta.x, total);

            float y = padding.top;
            foreach (Transform child in transform._children)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform rt)) continue;
                float h = Height(rt);
                float w = childControlWidth ? width : rt.sizeDelta.x;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(w, h);
                rt.anchoredPosition = new Vector2(padding.left + w * rt.pivot.x, -(y + h * (1f - rt.pivot.y)));
                y += h + spacing;
            }
        }

        private float Height(RectTransform child)
        {
            LayoutElement element = child.GetComponent<LayoutElement>();
            if (childControlHeight && element != null)
            {
                if (element.preferredHeight >= 0f) return element.preferredHeight;
                if (element.minHeight >= 0f) return element.minHeight;
            }
            return child.sizeDelta.y;
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        public FitMode verticalFit { get; set; }
    }
}

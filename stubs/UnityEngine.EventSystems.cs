/*
 * Stand-in for UnityEngine.EventSystems: the pointer handler interfaces, PointerEventData, and an
 * EventSystem that does the dispatching the engine's event system does. Each frame it finds the
 * topmost raycast target under the pointer (the last one drawn), sends exit and enter to the
 * objects the pointer left and reached, and on a button going down selects the Selectable there
 * and sends the click to the nearest object, the target or a parent, that handles clicks. A drag
 * goes the same way to the nearest object that handles drags.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
        }

        public InputButton button { get; set; }

        public Vector2 delta { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private List<GameObject> _hovered = new List<GameObject>();

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake() => current = this;

        private void OnDestroy()
        {
            if (current == this) current = null;
        }

        /// <summary>The pointer's part of a frame: enter and exit, then a click if a button went down.</summary>
        internal void Process()
        {
            Vector2 point = Input.mousePosition;
            PointerEventData data = new PointerEventData();
            GameObject hit = Raycast(point);
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);

            foreach (GameObject left in _hovered)
                if (left != null && !chain.Contains(left)) Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
            List<GameObject> before = _hovered;
            _hovered = chain;
            foreach (GameObject reached in chain)
                if (reached != null && !before.Contains(reached)) Execute<IPointerEnterHandler>(reached, h => h.OnPointerEnter(data));

            int button = Input.GetMouseButtonDown(0) ? 0 : Input.GetMouseButtonDown(1) ? 1 : -1;
            if (button < 0 || hit == null) return;
            Selectable selectable = hit.GetComponentInParent<Selectable>();
            SetSelectedGameObject(selectable != null ? selectable.gameObject : null);
            data.button = (PointerEventData.InputButton)button;
            GameObject target = Handler<IPointerClickHandler>(hit);
            if (target != null) Execute<IPointerClickHandler>(target, h => h.OnPointerClick(data));
        }

        /// <summary>A whole drag of the object, or the nearest parent that handles drags, by a screen delta.</summary>
        public void Drag(GameObject dragged, Vector2 delta)
        {
            GameObject target = Handler<IDragHandler>(dragged);
            if (target == null) return;
            PointerEventData data = new PointerEventData { delta = delta };
            Execute<IBeginDragHandler>(target, h => h.OnBeginDrag(data));
            Execute<IDragHandler>(target, h => h.OnDrag(data));
            Execute<IEndDragHandler>(target, h => h.OnEndDrag(data));
        }

        /// <summary>The topmost raycast target under the point: the last one drawn.</summary>
        public static GameObject Raycast(Vector2 point)
        {
            GameObject top = null;
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null && go.activeInHierarchy && go.GetComponent<Canvas>() != null) Walk(go.transform, point, ref top);
            return top;
        }

        private static void Walk(Transform t, Vector2 point, ref GameObject top)
        {
            if (!t.gameObject.activeSelf) return;
            Graphic g = t.gameObject.GetComponent<Graphic>();
            if (g != null && g.enabled && g.raycastTarget && t is RectTransform rt && rt.ScreenRect().Contains(point)) top = t.gameObject;
            foreach (Transform child in t._children.ToArray()) Walk(child, point, ref top);
        }

        private static GameObject Handler<T>(GameObject from)
        {
            for (Transform t = from != null ? from.transform : null; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() != null) return t.gameObject;
            return null;
        }

        private static void Execute<T>(GameObject go, Action<T> call)
        {
            foreach (T handler in go.GetComponents<T>())
                if (!(handler is Behaviour b) || b.enabled) call(handler);
        }
    }
}

/*
 * Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
 * MonoBehaviour, Transform, ScriptableObject and Resources. Written from how the plugin, its UI kit
 * and the game's stand-ins call it. A GameObject holds its components and a transform hierarchy;
 * AddComponent runs Awake on an active object and SetActive wakes what was asleep; Destroy runs
 * OnDestroy at once, and a destroyed object then compares equal to null. Instantiate makes a deep
 * copy named "(Clone)", its references into the copied tree pointed at the copies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool _destroyed;

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        private static bool IsNull(Object o) => (object)o == null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Equality here is by reference only, so a destroyed object's Equals(null) is false.
        /// Unity's Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destruction happens at once here: OnDestroy runs, and GetComponent stops finding the
        /// object within this call. Unity destroys the object at the end of the current frame
        /// instead.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj._destroyed = true;
        }

        /// <summary>A deep copy of the object's GameObject tree, under parent when one is given.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.WakeIfActive();
            return (T)map[original];
        }

        // Fields that point into the copied tree are pointed at the copies; events start empty.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
                    else if (value is UnityEventBase) f.SetValue(c, Activator.CreateInstance(f.FieldType));
                }
            }
        }

        /// <summary>The first object of the type on an active GameObject.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only GameObjects and their components are searched here. Unity's version also
            // returns loaded assets such as ScriptableObjects.
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go is T self) found.Add(self);
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in the order they were made.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, bool withTransform)
        {
            this.name = name;
            All.Add(this);
            if (withTransform) Attach(new Transform());
        }

        public Transform transform { get; private set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) WakeIfActive();
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            if (c is Transform t) transform = t;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return ToRectTransform();
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        // A RectTransform takes the place of the plain transform, keeping its place in the tree.
        private RectTransform ToRectTransform()
        {
            if (transform is RectTransform rt) return rt;
            Transform old = transform;
            rt = new RectTransform { localPosition = old.localPosition, localEulerAngles = old.localEulerAngles };
            _components[_components.IndexOf(old)] = rt;
            rt._gameObject = this;
            transform = rt;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (Transform child in old._children) { child._parent = rt; rt._children.Add(child); }
            old._destroyed = true;
            return rt;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform || !_components.Remove(c)) return;
            c.Unload();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in _components) if (c is T t && !c._destroyed) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform._children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void WakeIfActive()
        {
            if (activeInHierarchy) WakeTree();
        }

        private void WakeTree()
        {
            foreach (Component c in _components.ToArray()) if (!_destroyed) c.Wake();
            foreach (Transform child in transform._children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.WakeTree();
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (Transform child in transform._children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in _components.ToArray()) c.Unload();
            Transform parent = transform._parent;
            if (parent != null) parent._children.Remove(transform);
            transform._parent = null;
            All.Remove(this);
            _destroyed = true;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name, false) { _activeSelf = _activeSelf };
            map[this] = copy;
            foreach (Component c in _components)
            {
                Component twin = c.CloneBare();
                copy.Attach(twin);
                map[c] = twin;
            }
            foreach (Transform child in transform._children)
            {
                GameObject kid = child.gameObject.CloneTree(map);
                kid.transform._parent = copy.transform;
                copy.transform._children.Add(kid.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awake;

        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        /// <summary>
        /// Awake is the only start-up message this stub sends. It never sends OnEnable or Start,
        /// nor OnDisable when an object is turned off; Unity sends all of them.
        /// </summary>
        internal void Wake()
        {
            if (_awake || _destroyed) return;
            _awake = true;
            Send("Awake");
        }

        internal void Unload()
        {
            if (_destroyed) return;
            if (_awake) Send("OnDestroy");
            _destroyed = true;
        }

        /// <summary>
        /// Calls the named message method (Awake, Update, LateUpdate, OnDestroy) where the class
        /// declares one, as the engine does. An exception is logged and the frame goes on.
        /// </summary>
        internal void Send(string message)
        {
            Type type = GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException ex) { System.Console.WriteLine("[Exception in " + type.Name + "." + message + "] " + ex.InnerException); }
        }

        internal virtual Component CloneBare()
        {
            // MemberwiseClone copies every field, private ones included. Unity's Instantiate
            // copies only serialized fields, so a private non-serialized field of a copy starts
            // from its initial value there.
            Component copy = (Component)MemberwiseClone();
            copy._awake = false;
            copy._gameObject = null;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag. Unity sends OnEnable or OnDisable when it
        /// changes.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            // Only the parents' positions are added up here: their rotation and scale are ignored,
            // unlike Unity, which applies them.
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            if (_parent != null) _parent._children.Remove(this);
            _parent = parent;
            if (parent != null) parent._children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.WakeIfActive();
        }

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal override Component CloneBare()
        {
            Transform copy = (Transform)base.CloneBare();
            copy._parent = null;
            copy._children = new List<Transform>();
            return copy;
        }
    }
}

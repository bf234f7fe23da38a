// Stand-in for the Unity engine: GameObject, a named node that holds components. Adding a Transform
// subclass (RectTransform) replaces the Transform in place; [RequireComponent] is honoured.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        bool m_Dying;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)Activator.CreateInstance(typeof(Transform), true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoop.s_Objects.Add(this);
        }

        public GameObject() : this("New Game Object") { }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is accepted here, whereas Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in its tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) PlayerLoop.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : ReplaceTransform(componentType);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            PlayerLoop.Added(c);
            return c;
        }

        /// <summary>Puts a Transform of another type in the old one's place: same parent, sibling slot and children.</summary>
        Transform ReplaceTransform(Type type)
        {
            Transform old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            Transform.s_Changes++;
            t.m_Children = old.m_Children;
            foreach (Transform child in t.m_Children) child.m_Parent = t;
            if (t.m_Parent != null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_Transform.m_Children)
            {
                found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            // Matches are appended after whatever the list already holds here, whereas Unity's
            // overload with a result list clears it first.
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (c is T t) result.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                child.m_GameObject.GetComponentsInChildren(includeInactive, result);
        }

        internal override void DestroyNow()
        {
            if (m_Dying) return;
            var all = new List<GameObject>();
            Collect(all);
            foreach (GameObject go in all) go.m_Dying = true;
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray()) PlayerLoop.Sleep(c);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray()) PlayerLoop.SendDestroy(c);
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            foreach (GameObject go in all)
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
                PlayerLoop.s_Objects.Remove(go);
            }
        }

        void Collect(List<GameObject> all)
        {
            all.Add(this);
            foreach (Transform child in m_Transform.m_Children) child.m_GameObject.Collect(all);
        }

        /// <summary>
        /// Copies <paramref name="src"/> and its children, inactive at the root so no message is sent yet.
        /// <paramref name="map"/> receives original -> copy for every GameObject and component.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject root = CloneNode(src, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            return root;
        }

        static GameObject CloneNode(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, m_ActiveSelf = parent != null && src.m_ActiveSelf };
            map[src] = go;
            if (parent != null) go.transform.SetParent(parent, false);
            Transform from = src.m_Transform;
            if (from.GetType() != typeof(Transform)) go.AddComponent(from.GetType());
            Transform to = go.m_Transform;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            Transform.s_Changes++;
            map[from] = to;
            CopyFields(from, to, map);
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                Component copy = go.m_Components.Find(x => x.GetType() == c.GetType() && !map.ContainsValue(x)) ?? go.AddComponent(c.GetType());
                map[c] = copy;
            }
            foreach (Transform child in src.m_Transform.m_Children) CloneNode(child.m_GameObject, to, map);
            return go;
        }

        /// <summary>Shallow copy of the fields declared below Component (and below Transform for its subclasses).</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private and [NonSerialized] ones included, and
            // arrays, lists and serializable class values are shared with the original. Unity's
            // Instantiate copies only serialized fields and gives the copy its own arrays, lists
            // and nested values.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
        }
    }
}

// Stand-in for Unity: GameObject (components, tag, layer, activation, finding).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>(3);
        internal readonly Transform m_Transform;
        internal bool m_ActiveSelf, m_ActiveInHierarchy, m_Ddol;
        internal int m_Index = -1;
        string m_Tag = "Untagged";
        static readonly Dictionary<Type, Type[]> required = new Dictionary<Type, Type[]>();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool active)
        {
            m_Name = name ?? "";
            m_ActiveSelf = m_ActiveInHierarchy = active;
            m_Transform = (Transform)CreateComponent(typeof(Transform));
            Engine.AddGameObject(this);
        }

        public Transform transform => m_Transform;
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveInHierarchy;

        public string tag
        {
            get => m_Tag;
            set
            {
                value ??= "Untagged";
                if (value == m_Tag) return;
                Engine.Retag(this, m_Tag, value);
                m_Tag = value;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Engine.RefreshActive(this);
        }

        internal void SetScene(bool ddol)
        {
            m_Ddol = ddol;
            for (int i = 0; i < m_Transform.childCount; i++) m_Transform.GetChild(i).gameObject.SetScene(ddol);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            Type[] req;
            lock (required)
                if (!required.TryGetValue(componentType, out req))
                {
                    var list = new List<Type>();
                    foreach (var rc in componentType.GetCustomAttributes<RequireComponent>(true))
                        foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                            if (t != null) list.Add(t);
                    required[componentType] = req = list.ToArray();
                }
            foreach (var t in req)
                if (GetComponent(t) == null) AddComponent(t);
            return CreateComponent(componentType);
        }

        internal Component CreateComponent(Type type)
        {
            var outer = Component.s_Constructing;
            Component c;
            Component.s_Constructing = this;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.s_Constructing = outer; }
            c.m_GameObject = this;
            m_Components.Add(c);
            Engine.Register(c);
            c.StandInAdded();
            if (c is MonoBehaviour mb)
            {
                mb.m_Info = BehaviourInfo.Get(type);
                if (m_ActiveInHierarchy) Engine.Wake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => FirstInChildren<T>(this, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Children(this, includeInactive, results); }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.m_ActiveInHierarchy)
                    foreach (var c in t.gameObject.m_Components) if (c is T r) return r;
            return default;
        }

        static T FirstInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.m_ActiveInHierarchy) return default;
            foreach (var c in go.m_Components) if (c is T t) return t;
            var tr = go.m_Transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                var r = FirstInChildren<T>(tr.GetChild(i).gameObject, includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        static void Children<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.m_ActiveInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T t) into.Add(t);
            var tr = go.m_Transform;
            for (int i = 0; i < tr.childCount; i++) Children(tr.GetChild(i).gameObject, includeInactive, into);
        }
    }

}

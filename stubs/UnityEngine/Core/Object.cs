// Stand-in for Unity: UnityEngine.Object (identity, Unity's null, Destroy, Find, Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int nextId;
        int instanceId = Interlocked.Increment(ref nextId);
        internal string m_Name = "";
        internal bool m_Destroyed, m_DestroyPending;

        public string name
        {
            get => this is Component c ? c.gameObject.m_Name : m_Name;
            set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
        }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, (Object)other);
        }
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        static bool Same(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la && !lb) return true;
            return la && lb && ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => Alive(exists);

        /// <summary>Called once when the object is destroyed (areas override it to drop their state).</summary>
        internal virtual void StandInDestroyed() { }

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj) || obj.m_DestroyPending) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            obj.m_DestroyPending = true;
            Engine.pendingDestroy.Add((obj, t > 0f ? Time.timeD + t : -1.0));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.SetScene(true);
        }

        // ---- finding ----
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T), FindObjectsInactive.Exclude);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            Object best = null;
            foreach (var o in Engine.Find(type, findObjectsInactive == FindObjectsInactive.Include))
                if (best is null || o.instanceId < best.instanceId) best = o;
            return best;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Engine.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return list.ToArray();
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.instanceId = Interlocked.Increment(ref nextId);
                copy.m_Name = original.m_Name + "(Clone)";
                copy.m_DestroyPending = false;
                Cloner.DetachCollections(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var built = new List<(Component src, Component dst)>();
            GameObject root = Cloner.CloneTree(srcGo, map, built);
            root.m_Name = srcGo.m_Name + "(Clone)";
            Transform rt = root.transform, st = srcGo.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (pose.HasValue) rt.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
            else if (parent == null || worldStays) rt.SetPositionAndRotation(st.position, st.rotation);
            foreach (var (src, dst) in built) Cloner.CopyFields(src, dst, map);
            root.SetActive(srcGo.m_ActiveSelf);   // Awake/OnEnable once the whole copy is in place
            return map[original];
        }
    }

    /// <summary>Deep copy of GameObject trees for Instantiate, with references inside the tree remapped.</summary>
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> built)
        {
            var go = new GameObject(src.m_Name, false);   // built inactive: no Awake before the fields are copied
            go.tag = src.tag; go.layer = src.layer; go.isStatic = src.isStatic;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t.SetLocalRaw(st.localPosition, st.localRotation, st.localScale);
            for (int i = 0; i < st.childCount; i++)
            {
                var srcChild = st.GetChild(i).gameObject;
                var child = CloneTree(srcChild, map, built);
                child.transform.SetParentRaw(t);
                child.m_ActiveSelf = srcChild.m_ActiveSelf;
            }
            foreach (var c in src.m_Components)
            {
                if (c is Transform) continue;
                var copy = go.CreateComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
                built.Add((c, copy));
            }
            return go;
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                bool gameType = t.Assembly != engine;
                for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                    foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!gameType || JsonUtility.IsSerialized(fi)) list.Add(fi);
                return fieldCache[t] = list.ToArray();
            }
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a when a.Rank == 1:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
            }
            var t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var list = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) list.Add(CopyValue(e, map));
                return list;
            }
            if (!t.IsPrimitive && !t.IsEnum && t.IsSerializable && t.Assembly != typeof(object).Assembly && t.Assembly != engine)
            {
                var copy = t.IsValueType ? RuntimeHelpers.GetObjectValue(v) : JsonUtility.New(t);
                foreach (var f in Fields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }

        /// <summary>A cloned asset gets its own arrays and collections.</summary>
        internal static void DetachCollections(object o)
        {
            for (var k = o.GetType(); k != null && k != typeof(Object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(o);
                    var t = v?.GetType();
                    if (v is Array a && a.Rank == 1) f.SetValue(o, a.Clone());
                    else if (t != null && t.IsGenericType && t.Namespace == "System.Collections.Generic")
                    {
                        var ga = t.GetGenericArguments();
                        var ctor = t.GetConstructor(new[] { ga.Length == 2 ? typeof(IDictionary<,>).MakeGenericType(ga) : typeof(IEnumerable<>).MakeGenericType(ga[0]) });
                        if (ctor != null) f.SetValue(o, ctor.Invoke(new[] { v }));
                    }
                }
        }
    }
}

// Stand-in for Unity: the player loop (UnityEngine.StandIn.Host) and the engine's object registries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>Runs the game as Unity's player would: boot, frames, scene reloads, quit.</summary>
    public static partial class Host
    {
        /// <summary>Unscaled length of one frame.</summary>
        public const float FrameSeconds = 1f / 60f;
        static Action scene;
        static bool initsRun;
        static string dataPath;

        public static bool QuitRequested { get; private set; }
        public static string PersistentDataPath
        {
            get => dataPath ?? System.IO.Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is string x && x.Length > 0
                ? x : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "unity3d", CompanyName, ProductName);
            set { dataPath = value; PlayerPrefs.Unload(); }
        }
        public static string CompanyName { get; set; } = "MiviRa";
        public static string ProductName { get; set; } = "ZalveZo";
        public static string Version { get; set; } = "1.0";
        public static bool BatchMode { get; set; }
        /// <summary>Names a user layer (8 to 31), as the project's tag manager does.</summary>
        public static void SetLayerName(int layer, string name) => LayerMask.builtIn[layer] = name;

        /// <summary>Starts the player: load-time initialisers, the scene, sceneLoaded.</summary>
        public static void Boot(Action buildScene)
        {
            Reset();
            scene = buildScene;
            bool first = !initsRun;
            initsRun = true;
            if (first)
                foreach (var t in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                          RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                    RunInits(t, buildScene);
            buildScene?.Invoke();
            if (first) RunInits(RuntimeInitializeLoadType.AfterSceneLoad, buildScene);
            SceneManager.RaiseLoaded();
        }

        /// <summary>Destroys every object and clears the engine's state.</summary>
        public static void Reset()
        {
            Engine.mainThread = Thread.CurrentThread;
            Engine.DestroyAll(false);
            Engine.Clear();
            Coroutines.Clear();
            Time.Reset();
            SceneManager.Reset();
            Application.Reset();
            PlayerPrefs.Unload();
            QuitRequested = false;
        }

        /// <summary>Runs one frame of <see cref="FrameSeconds"/> unscaled time.</summary>
        public static void Frame()
        {
            if (QuitRequested) return;
            Time.BeginFrame(FrameSeconds);
            InputSystem.InputSystem.StandInBeginFrame();
            AudioListener.StandInMix();
            Debug.DispatchQueued();
            Engine.RunStarts();
            while (Time.NextFixedStep())
            {
                Engine.Run(Engine.fixedUpdates);
                Physics.StandInStep(Time.fixedDeltaTime);
                Time.EndFixedStep();
                Coroutines.RunFixed();
            }
            Engine.Run(Engine.updates);
            Coroutines.RunFrame();
            Engine.Run(Engine.lateUpdates);
            GUI.StandInRunFrame(Engine.CallAllOnGUI);
            Coroutines.RunEndOfFrame();
            Engine.RunDestroys();
            if (SceneManager.TakePending()) LoadScene();
            if (Application.TakeQuit()) Quit();
        }

        static void LoadScene()
        {
            Engine.DestroyAll(true);
            Time.LevelLoaded();
            scene?.Invoke();
            SceneManager.RaiseLoaded();
        }

        static void Quit()
        {
            foreach (var mb in Engine.Behaviours().ToArray())
                if (mb.m_Info.onQuit != null && mb.m_Awoken && !mb.m_Destroyed && mb.m_GameObject.m_ActiveInHierarchy) Engine.Call(mb.m_Info.onQuit, mb);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            Engine.DestroyAll(false);
            QuitRequested = true;
        }

        static void RunInits(RuntimeInitializeLoadType type, Action buildScene)
        {
            foreach (var m in Inits(buildScene))
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == type)
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static List<MethodInfo> inits;
        static List<MethodInfo> Inits(Action buildScene)
        {
            if (inits != null) return inits;
            static bool System(Assembly a)
            {
                var n = a.GetName().Name;
                return a.IsDynamic || n == "UnityEngine" || n == "mscorlib" || n == "netstandard" || n.StartsWith("System") || n.StartsWith("Microsoft")
                    || n.StartsWith("xunit") || n.StartsWith("testhost");
            }
            var seen = new Dictionary<string, Assembly>();
            var todo = new Stack<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            if (buildScene != null) todo.Push(buildScene.Method.DeclaringType.Assembly);
            if (Assembly.GetEntryAssembly() is Assembly entry) todo.Push(entry);
            while (todo.Count > 0)
            {
                var a = todo.Pop();
                if (System(a) || seen.ContainsKey(a.FullName)) continue;
                seen[a.FullName] = a;
                foreach (var r in a.GetReferencedAssemblies())
                    try { todo.Push(Assembly.Load(r)); } catch (Exception) { }
            }
            inits = new List<MethodInfo>();
            foreach (var a in seen.Values.OrderBy(a => a.FullName))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetParameters().Length == 0 && m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) inits.Add(m);
                }
            }
            return inits;
        }
    }
}

namespace UnityEngine
{
    /// <summary>The engine's registries: live objects, components by type, tags, and the behaviours each loop calls.</summary>
    static class Engine
    {
        internal static Thread mainThread = Thread.CurrentThread;
        internal static readonly List<GameObject> allObjects = new List<GameObject>();
        static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        static readonly Dictionary<string, List<GameObject>> byTag = new Dictionary<string, List<GameObject>>();
        internal static List<(Object obj, double due)> pendingDestroy = new List<(Object, double)>();
        static List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();

        internal sealed class CallList
        {
            internal readonly Func<BehaviourInfo, Action<MonoBehaviour>> pick;
            internal readonly List<(MonoBehaviour b, int serial, int order)> items = new List<(MonoBehaviour, int, int)>();
            internal CallList(Func<BehaviourInfo, Action<MonoBehaviour>> pick) { this.pick = pick; }
        }
        internal static readonly CallList fixedUpdates = new CallList(i => i.fixedUpdate), updates = new CallList(i => i.update),
            lateUpdates = new CallList(i => i.lateUpdate), guis = new CallList(i => i.onGUI);
        static readonly CallList[] lists = { fixedUpdates, updates, lateUpdates, guis };
        static readonly List<MonoBehaviour> incoming = new List<MonoBehaviour>();
        static int stale;

        internal static void Clear()
        {
            allObjects.Clear(); byType.Clear(); byTag.Clear(); pendingDestroy.Clear(); pendingStart.Clear(); incoming.Clear();
            foreach (var l in lists) l.items.Clear();
            stale = 0;
        }

        // ---- registries ----
        internal static void AddGameObject(GameObject go) { go.m_Index = allObjects.Count; allObjects.Add(go); }
        static void RemoveGameObject(GameObject go)
        {
            int i = go.m_Index;
            if (i < 0) return;
            var last = allObjects[allObjects.Count - 1];
            allObjects[i] = last; last.m_Index = i;
            allObjects.RemoveAt(allObjects.Count - 1);
            go.m_Index = -1;
            if (go.tag != "Untagged") Retag(go, go.tag, "Untagged");
        }
        internal static void Register(Component c)
        {
            var t = c.GetType();
            if (!byType.TryGetValue(t, out var l)) byType[t] = l = new List<Component>();
            c.m_TypeIndex = l.Count; l.Add(c);
        }
        static void Unregister(Component c)
        {
            if (c.m_TypeIndex < 0 || !byType.TryGetValue(c.GetType(), out var l)) return;
            var last = l[l.Count - 1];
            l[c.m_TypeIndex] = last; last.m_TypeIndex = c.m_TypeIndex;
            l.RemoveAt(l.Count - 1);
            c.m_TypeIndex = -1;
        }
        internal static void Retag(GameObject go, string from, string to)
        {
            if (byTag.TryGetValue(from, out var l)) l.Remove(go);
            if (to == "Untagged" || go.m_Index < 0) return;
            if (!byTag.TryGetValue(to, out l)) byTag[to] = l = new List<GameObject>();
            l.Add(go);
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (var go in allObjects) if (includeInactive || go.m_ActiveInHierarchy) found.Add(go);
            foreach (var kv in byType)
                if (type.IsAssignableFrom(kv.Key))
                    foreach (var c in kv.Value) if (!c.m_Destroyed && (includeInactive || c.m_GameObject.m_ActiveInHierarchy)) found.Add(c);
            return found;
        }
        internal static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (var kv in byType)
                if (typeof(MonoBehaviour).IsAssignableFrom(kv.Key))
                    foreach (var c in kv.Value) yield return (MonoBehaviour)c;
        }

        // ---- calls ----
        internal static void Call(Action<MonoBehaviour> a, MonoBehaviour b)
        {
            try { a(b); }
            catch (Exception e) { Debug.LogException(e, b); }
        }

        /// <summary>Awake (once) and OnEnable for a behaviour on an active object.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (b.m_Destroyed) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                if (b.m_Info.awake != null) Call(b.m_Info.awake, b);
            }
            if (b.m_Enabled && !b.m_Live && !b.m_Destroyed && b.m_GameObject.m_ActiveInHierarchy) GoLive(b);
        }
        static void GoLive(MonoBehaviour b)
        {
            b.m_Live = true;
            if (b.m_Info.onEnable != null) Call(b.m_Info.onEnable, b);
            if (!b.m_Live) return;
            if (b.m_Started) Enter(b);
            else if (!b.m_StartQueued) { b.m_StartQueued = true; pendingStart.Add(b); }
        }
        static void GoDead(MonoBehaviour b)
        {
            if (!b.m_Live) return;
            b.m_Live = false;
            Leave(b);
            if (b.m_Info.onDisable != null) Call(b.m_Info.onDisable, b);
        }
        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.m_Enabled) { if (b.m_GameObject.m_ActiveInHierarchy && b.m_Awoken && !b.m_Live) GoLive(b); }
            else GoDead(b);
        }

        static void Enter(MonoBehaviour b)
        {
            if (b.m_InLoop) return;
            b.m_InLoop = true;
            b.m_LoopSerial++;
            if (!b.m_Incoming) { b.m_Incoming = true; incoming.Add(b); }
        }
        static void Leave(MonoBehaviour b)
        {
            if (!b.m_InLoop) return;
            b.m_InLoop = false;
            b.m_LoopSerial++;
            stale++;
        }

        /// <summary>Merges behaviours that went live into the call lists, in execution order, and drops stale entries.</summary>
        static void Flush()
        {
            if (stale > 64 && stale > updates.items.Count / 4)
            {
                foreach (var l in lists) l.items.RemoveAll(e => !e.b.m_InLoop || e.b.m_LoopSerial != e.serial);
                stale = 0;
            }
            if (incoming.Count == 0) return;
            foreach (var b in incoming)
            {
                b.m_Incoming = false;
                if (!b.m_InLoop) continue;
                int order = b.m_Info.order;
                foreach (var l in lists)
                {
                    if (l.pick(b.m_Info) == null) continue;
                    var items = l.items;
                    int lo = 0, hi = items.Count;
                    if (hi > 0 && items[hi - 1].order <= order) lo = hi;
                    while (lo < hi) { int mid = (lo + hi) / 2; if (items[mid].order <= order) lo = mid + 1; else hi = mid; }
                    items.Insert(lo, (b, b.m_LoopSerial, order));
                }
            }
            incoming.Clear();
        }

        internal static void Run(CallList list)
        {
            Flush();
            var items = list.items;
            for (int i = 0, n = items.Count; i < n && i < items.Count; i++)
            {
                var (b, serial, _) = items[i];
                if (b.m_InLoop && b.m_LoopSerial == serial) Call(list.pick(b.m_Info), b);
            }
        }
        internal static void CallAllOnGUI() => Run(guis);

        internal static void RunStarts()
        {
            for (int guard = 0; pendingStart.Count > 0 && guard < 100; guard++)
            {
                var batch = pendingStart;
                pendingStart = new List<MonoBehaviour>();
                SortByOrder(batch);
                foreach (var b in batch)
                {
                    b.m_StartQueued = false;
                    if (!b.m_Live || b.m_Started || b.m_Destroyed) continue;
                    b.m_Started = true;
                    if (b.m_Info.start != null) Call(b.m_Info.start, b);
                    else if (b.m_Info.startRoutine != null)
                        try { var r = b.m_Info.startRoutine(b); if (r != null && b.m_GameObject.m_ActiveInHierarchy) b.StartCoroutine(r); }
                        catch (Exception e) { Debug.LogException(e, b); }
                    if (b.m_Live) Enter(b);
                }
            }
        }

        static void SortByOrder(List<MonoBehaviour> l)
        {
            for (int i = 1; i < l.Count; i++)
                if (l[i].m_Info.order != l[0].m_Info.order)
                {
                    var sorted = l.Select((b, k) => (b, k)).OrderBy(p => p.b.m_Info.order).ThenBy(p => p.k).Select(p => p.b).ToList();
                    l.Clear(); l.AddRange(sorted);
                    return;
                }
        }

        // ---- activation ----
        /// <summary>Recomputes activeInHierarchy under go and raises Awake/OnEnable or OnDisable where it flipped.</summary>
        internal static void RefreshActive(GameObject go)
        {
            var p = go.m_Transform.m_Parent;
            bool now = go.m_ActiveSelf && (p == null || p.gameObject.m_ActiveInHierarchy);
            if (now == go.m_ActiveInHierarchy) return;
            var flipped = new List<GameObject>();
            Flip(go, now, flipped);
            var behaviours = new List<MonoBehaviour>();
            foreach (var g in flipped)
                foreach (var c in g.m_Components) if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (now)
            {
                SortByOrder(behaviours);
                foreach (var b in behaviours) if (b.m_GameObject.m_ActiveInHierarchy && !b.m_Destroyed) Wake(b);
            }
            else
            {
                foreach (var b in behaviours) if (!b.m_GameObject.m_ActiveInHierarchy) GoDead(b);
                foreach (var b in behaviours) if (!b.m_GameObject.m_ActiveInHierarchy) b.StopAllCoroutines();
            }
        }
        static void Flip(GameObject go, bool now, List<GameObject> into)
        {
            go.m_ActiveInHierarchy = now;
            into.Add(go);
            var t = go.m_Transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i).gameObject;
                if (c.m_ActiveSelf && c.m_ActiveInHierarchy != now) Flip(c, now, into);
            }
        }

        // ---- destruction ----
        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            switch (o)
            {
                case GameObject go: DestroyTree(go); break;
                case Component c:
                    if (c is MonoBehaviour mb) GoDead(mb);
                    Kill(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                default: o.m_Destroyed = true; o.StandInDestroyed(); break;
            }
        }

        static void DestroyTree(GameObject root)
        {
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (var g in tree)
                foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) GoDead(mb);
            foreach (var g in tree)
            {
                foreach (var c in g.m_Components.ToArray()) Kill(c);
                g.m_Destroyed = true;
                RemoveGameObject(g);
                g.StandInDestroyed();
            }
            var t = root.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
        }
        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            var t = go.m_Transform;
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i).gameObject, into);
        }
        static void Kill(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken && mb.m_Info.onDestroy != null) Call(mb.m_Info.onDestroy, mb);
                Leave(mb);
            }
            c.m_Destroyed = true;
            Unregister(c);
            c.StandInDestroyed();
        }

        internal static void RunDestroys()
        {
            var keep = new List<(Object, double)>();
            for (int guard = 0; pendingDestroy.Count > 0 && guard < 100; guard++)
            {
                var batch = pendingDestroy;
                pendingDestroy = new List<(Object, double)>();
                foreach (var (o, due) in batch)
                {
                    if (o.m_Destroyed) continue;
                    if (due < 0 || due <= Time.timeD) DestroyNow(o);
                    else keep.Add((o, due));
                }
            }
            pendingDestroy.AddRange(keep);
        }

        /// <summary>Destroys every root object (all but DontDestroyOnLoad ones when sceneOnly).</summary>
        internal static void DestroyAll(bool sceneOnly)
        {
            var roots = allObjects.Where(g => g.m_Transform.m_Parent == null && !(sceneOnly && g.m_Ddol)).ToArray();
            foreach (var g in roots) DestroyNow(g);
            if (sceneOnly) pendingDestroy.RemoveAll(p => p.obj.m_Destroyed);
        }
    }
}

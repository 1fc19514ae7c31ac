// Stand-in for Unity: Component, Behaviour and MonoBehaviour (messages found once per type, OnAudioFilterRead and OnCollision* among them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;
        internal int m_TypeIndex = -1;

        public Component() { m_GameObject = s_Constructing; }

        /// <summary>Called right after the component is attached, before Awake.</summary>
        internal virtual void StandInAdded() { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed) Engine.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.m_ActiveInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal BehaviourInfo m_Info;
        internal bool m_Awoken, m_Live, m_Started, m_StartQueued, m_InLoop, m_Incoming;
        internal int m_LoopSerial;
        internal List<Coroutine> m_Coroutines;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.m_ActiveInHierarchy || m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }
        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var c in m_Coroutines.ToArray()) Coroutines.Stop(c);
        }
    }

    /// <summary>The messages one MonoBehaviour type answers, found once by reflection, and its execution order.</summary>
    sealed class BehaviourInfo
    {
        static readonly Dictionary<Type, BehaviourInfo> cache = new Dictionary<Type, BehaviourInfo>();
        internal int order;
        internal Action<MonoBehaviour> awake, onEnable, start, update, lateUpdate, fixedUpdate, onGUI, onDisable, onDestroy, onQuit;
        internal Func<MonoBehaviour, IEnumerator> startRoutine;
        internal Action<MonoBehaviour, float[], int> onAudioFilterRead;
        internal Action<MonoBehaviour, Collision> onCollisionEnter, onCollisionStay, onCollisionExit;

        internal static BehaviourInfo Get(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var info)) return info;
                info = new BehaviourInfo
                {
                    order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                    awake = Action(t, "Awake"), onEnable = Action(t, "OnEnable"), start = Action(t, "Start"),
                    update = Action(t, "Update"), lateUpdate = Action(t, "LateUpdate"), fixedUpdate = Action(t, "FixedUpdate"),
                    onGUI = Action(t, "OnGUI"), onDisable = Action(t, "OnDisable"), onDestroy = Action(t, "OnDestroy"),
                    onQuit = Action(t, "OnApplicationQuit"),
                };
                var m = Find(t, "Start");
                if (m != null && typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                    info.startRoutine = Compile<Func<MonoBehaviour, IEnumerator>>(m);
                m = Find(t, "OnAudioFilterRead", typeof(float[]), typeof(int));
                if (m != null)
                    info.onAudioFilterRead = Compile<Action<MonoBehaviour, float[], int>>(m,
                        Expression.Parameter(typeof(float[])), Expression.Parameter(typeof(int)));
                info.onCollisionEnter = OnCollision(t, "OnCollisionEnter");
                info.onCollisionStay = OnCollision(t, "OnCollisionStay");
                info.onCollisionExit = OnCollision(t, "OnCollisionExit");
                return cache[t] = info;
            }
        }

        static MethodInfo Find(Type t, string name, params Type[] args)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null) return m;
            }
            return null;
        }

        static Action<MonoBehaviour> Action(Type t, string name)
        {
            var m = Find(t, name);
            if (m == null || (name == "Start" && m.ReturnType != typeof(void))) return null;
            return Compile<Action<MonoBehaviour>>(m);
        }

        static Action<MonoBehaviour, Collision> OnCollision(Type t, string name)
        {
            var m = Find(t, name, typeof(Collision));
            return m == null ? null : Compile<Action<MonoBehaviour, Collision>>(m, Expression.Parameter(typeof(Collision)));
        }

        static D Compile<D>(MethodInfo m, params ParameterExpression[] args)
        {
            var p = Expression.Parameter(typeof(MonoBehaviour));
            Expression call = Expression.Call(Expression.Convert(p, m.DeclaringType), m, args);
            if (typeof(D) == typeof(Func<MonoBehaviour, IEnumerator>)) call = Expression.Convert(call, typeof(IEnumerator));
            return Expression.Lambda<D>(call, args.Prepend(p)).Compile();
        }
    }
}

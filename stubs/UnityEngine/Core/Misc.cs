// Stand-in for Unity: ScriptableObject, Resources (no assets ship here), LayerMask, AsyncOperation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public partial class Resources
    {
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T Load<T>(string path) where T : Object => null;
        public static Object[] LoadAll(string path) => Array.Empty<Object>();
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public partial struct LayerMask
    {
        // The built-in layers; a project names its own (8 to 31) through Host.SetLayerName, as its tag manager does.
        internal static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null };
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(builtIn, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        Action<AsyncOperation> m_Completed;

        public virtual bool isDone => m_Done;
        public virtual float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }

        /// <summary>Marks the operation done and raises completed.</summary>
        protected internal void StandInFinish()
        {
            if (m_Done) return;
            m_Done = true;
            var c = m_Completed; m_Completed = null;
            c?.Invoke(this);
        }
    }
}

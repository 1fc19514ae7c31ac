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
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public partial struct LayerMask
    {
        // The built-in layers; a project names its own (8 to 31) through Host.SetLayerName, as its tag manager does.
        internal static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null };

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

        public virtual bool isDone => m_Done;
    }
}

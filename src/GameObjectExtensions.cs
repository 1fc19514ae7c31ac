using UnityEngine;

namespace ZalveZo
{
    public static class GameObjectExtensions
    {
        /// <summary>The component of type <typeparamref name="T"/> on this object, added if it isn't there yet.</summary>
        public static T GetOrAdd<T>(this GameObject go) where T : Component
        {
            T existing = go.GetComponent<T>();
            // Adds only when absent, so repeated calls return the same component.
            return existing != null ? existing : go.AddComponent<T>();
        }
    }
}

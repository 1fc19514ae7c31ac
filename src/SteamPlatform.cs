/*
 * Starts Steam in builds before the first scene loads and records in Running whether it came up.
 * When it did, it syncs achievements, listens for the overlay opening and creates a persistent
 * object whose Update pumps Steam callbacks until quit shuts the API down.
 */
using System;
using Steamworks;
using UnityEngine;

namespace ZalveZo
{
    public class SteamPlatform : MonoBehaviour
    {
        public const uint FullGameAppId = 0; // not assigned yet: demo mode.

        public static bool Running { get; private set; }
        public static bool OwnsFullGame { get; private set; }
        public static event Action OverlayOpened;

        static Callback<GameOverlayActivated_t> overlay;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            if (Application.isEditor) return; // the editor works without Steam; builds need it
            try
            {
                // SteamAPI.Init runs only if both binary checks pass; a mismatch returns early
                // with Running still false.
                if (Packsize.Test() && DllCheck.Test()) Running = SteamAPI.Init();
                else { Debug.LogWarning("[ZalveZo] Steamworks binaries don't match: running without Steam"); return; }
            }
            catch (DllNotFoundException e)
            {
                Debug.LogWarning("[ZalveZo] steam_api64.dll missing: running without Steam (" + e.Message + ")");
            }
            if (!Running) { Debug.Log("[ZalveZo] Steam not running: demo"); return; }
            OwnsFullGame = false;
            Debug.Log($"[ZalveZo] Steam app {SteamUtils.GetAppID()}: {(OwnsFullGame ? "full game" : "demo")}");
            Achievements.SyncToSteam();
            // OverlayOpened fires only when the overlay becomes active (m_bActive nonzero), not
            // when it closes.
            overlay = Callback<GameOverlayActivated_t>.Create(e => { if (e.m_bActive != 0) OverlayOpened?.Invoke(); });
            // The object survives scene loads, so Update keeps dispatching callbacks for the whole
            // session.
            var go = new GameObject(nameof(SteamPlatform));
            DontDestroyOnLoad(go);
            go.AddComponent<SteamPlatform>();
        }

        void Update() { SteamAPI.RunCallbacks(); }
        /// <summary>
        /// Running is cleared after shutdown so later checks treat Steam as gone.
        /// </summary>
        void OnApplicationQuit() { if (Running) SteamAPI.Shutdown(); Running = false; }
    }
}

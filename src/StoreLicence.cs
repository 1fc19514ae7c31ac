using System.Collections;
using UnityEngine;

namespace ZalveZo
{
    // The full game on Microsoft Store.
    //
    // Flow: the main menu's FULL GAME row buys, and once the license is there
    // the flag turns on. The license can arrive a moment after the purchase:
    // the menu polls the flag.
    //
    // -neonStoreTrial stands the whole loop up without the Store.
    public static class StoreLicence
    {
        const int Pending = 0, Full = 1, Busy = 1, Bought = 2, Canceled = 3, Failed = 4, Waiting = 5;
        const int StartWaitMs = 3000;
        const float FailureSeconds = 8f;

        static bool owned;
        static int last;        // Waiting while the license is still on its way
        static float lastAt;    // when, so the failure notice can fade
        public static readonly bool Simulated = DevArgs.Has("-neonStoreTrial");
        static float simulatedLicenceAt = float.MaxValue;

        public static bool Owned
        {
            get
            {
                if (Simulated && Time.unscaledTime >= simulatedLicenceAt) owned = true;
                return owned;
            }
        }
        public static bool Offered { get { return Edition.Store && Edition.IsDemo; } }

        public static bool Buying { get; private set; }
        public static bool Unlocking { get { return last == Waiting && !Owned; } }

        // The purchase's outcome while it matters, then whether the license came through.
        public static string Message
        {
            get
            {
                if ((last == Bought || last == Waiting) && Owned) return "FULL GAME UNLOCKED  ·  EVERY TRACK IS OPEN TO QUALIFY FOR";
                if (last == Waiting) return "PURCHASE COMPLETE  ·  WAITING FOR THE STORE TO UNLOCK IT";
                if (last == Failed && !Owned && Time.unscaledTime - lastAt < FailureSeconds) return "THE STORE COULDN'T COMPLETE THE PURCHASE  ·  TRY AGAIN";
                return null;
            }
        }

        public static void Buy()
        {
            if (Buying || Unlocking || !Offered) return;
            Buying = true;
            last = Pending;
            var go = new GameObject(nameof(StoreLicence));
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>().StartCoroutine(Buy(go));
        }

        static IEnumerator Buy(GameObject go)
        {
            int result = Failed;
            if (Simulated)
            {
                yield return new WaitForSecondsRealtime(2);
                if (DevArgs.Has("-neonStoreLate")) { result = Waiting; simulatedLicenceAt = Time.unscaledTime + 5; }
                else owned = !DevArgs.Has("-neonStoreRefuse");
            }
            if (Owned) result = Bought; // an already-open license counts as confirmed
            last = result;
            lastAt = Time.unscaledTime;
            Debug.Log("[ZalveZo] Microsoft Store purchase: " + (result == Bought ? "bought" : result == Waiting ? "bought, waiting for its license" : result == Canceled ? "canceled" : "failed"));
            if (result != Canceled) MenuSounds.Play(result == Failed ? MenuSound.Back : MenuSound.Confirm);
            Buying = false;
            Object.Destroy(go);
        }

        class Runner : MonoBehaviour { }
    }
}

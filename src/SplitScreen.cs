/*
 * Runs local two-player split screen. Init clones the main camera into a second camera for the
 * bottom half, which follows player two with its own ChaseCamera. It also splits the culling masks
 * so each camera skips the other seat's layer. Update switches the split on or off each frame from
 * the race phase and the drone sweep, resizing the main viewport to match. Other code reads the
 * static Active and Second properties, which OnDestroy clears.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    // 同機雙人分畫面:主鏡頭畫上半,第二台相機畫下半。
    // 兩台相機各自看不到對方專用的圖層。
    public class SplitScreen : MonoBehaviour
    {
        /// <summary>
        /// Camera viewport rects start at the bottom-left, so Top begins at y = 0.5 while Bottom
        /// begins at 0.
        /// </summary>
        static readonly Rect Full = new Rect(0, 0, 1, 1);
        static readonly Rect Top = new Rect(0, 0.5f, 1, 0.5f);
        static readonly Rect Bottom = new Rect(0, 0f, 1, 0.5f);

        // 只給玩家一/玩家二鏡頭看的圖層
        public const int OneLayer = 29, TwoLayer = 30;

        // 每個座位的GUI區域(正規化座標):座位0在上半、座位1在下半
        public static Rect GuiView(int seat) => new Rect(0, seat == 0 ? 0f : 0.5f, 1, 0.5f);

        public static bool Active { get; private set; }

        public static Camera Second { get; private set; }

        /// <summary>
        /// Passing true includes inactive children, so the whole hierarchy ends up on the layer
        /// even if parts are hidden.
        /// </summary>
        public static void SetLayer(Transform t, int layer)
        {
            foreach (var tr in t.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = layer;
        }

        Camera second;
        ChaseCamera secondChase;
        RaceManager race;
        Camera main;

        public Camera Init(RaceManager race, Camera main, ChaseCamera mainChase, HoverCraft player2)
        {
            this.race = race;
            this.main = main;

            // 第二台相機從主鏡頭複製設定
            var go = new GameObject("Player2Camera");
            second = go.AddComponent<Camera>();
            second.CopyFrom(main);
            second.tag = "Untagged";            // 只能有一台MainCamera
            // The second camera's mask is then built from this one: remove OneLayer, add TwoLayer,
            // and the & int.MaxValue clears bit 31, so layer 31 is never drawn by the second
            // camera.
            main.cullingMask &= ~(1 << TwoLayer);           // 主鏡頭不畫玩家二的圖層
            // 第二台不畫玩家一的圖層,改畫玩家二的
            second.cullingMask = (main.cullingMask & ~(1 << OneLayer) & int.MaxValue) | (1 << TwoLayer);
            second.nearClipPlane = mainChase.NearPlane;

            // HDRP 的附加相機資料也複製過去
            var hd = go.AddComponent<HDAdditionalCameraData>();
            // If the main camera has no HDRP data, the new component keeps its defaults.
            if (main.TryGetComponent(out HDAdditionalCameraData src)) src.CopyTo(hd);

            // Only the second camera's rect is fixed here; Update moves the main camera between
            // Full and Top.
            second.rect = Bottom;
            Second = second;

            // 第二台相機自己的追車鏡頭,跟著玩家二
            secondChase = go.AddComponent<ChaseCamera>();
            secondChase.Seat = 1;
            secondChase.Track = mainChase.Track;
            secondChase.AttachTo(player2);

            return second;
        }

        void OnDestroy()
        {
            Active = false;
            Second = null;
        }

        void Update()
        {
            // Race is only set by Init, so nothing happens until Init has run.
            if (race == null) return;

            // 只在倒數與比賽中、且空拍鏡頭沒在掃場時分畫面
            bool want = (race.Phase == RacePhase.Countdown || race.Phase == RacePhase.Racing) && !DroneCamera.Sweeping;
            // A fresh GameObject starts active while Active starts false. This double check makes
            // the first Update hide the second camera when no split is wanted.
            if (want == Active && second.gameObject.activeSelf == want) return;

            Active = want;
            main.rect = want ? Top : Full;
            second.gameObject.SetActive(want);

            // The chase camera jumps straight to player two so it doesn't glide in from where it
            // was last left.
            if (want) secondChase.Snap();   // 開啟時先對齊位置
        }

        // 在兩半中間畫一條分隔線
        void OnGUI()
        {
            // The divider is hidden in photo mode and whenever the split is off.
            if (!Active || PhotoMode.Active) return;
            GUI.depth = 5;
            GUI.matrix = Matrix4x4.identity;
            float y = Screen.height * 0.5f;
            // The bar scales with screen height but is at least 4 pixels: 1080 gives 4 and 2160
            // gives 8.
            float h = Mathf.Max(4f, Screen.height / 270f);
            NeonGui.Box(new Rect(0, y - h * 0.5f, Screen.width, h), new Color(0.01f, 0.0f, 0.03f, 1));
            // A 2-pixel accent line is drawn centred over the dark bar.
            NeonGui.Box(new Rect(0, y - 1f, Screen.width, 2), new Color(NeonTheme.Accent.r, NeonTheme.Accent.g, NeonTheme.Accent.b, 0.8f));
        }
    }
}

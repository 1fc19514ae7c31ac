using UnityEngine;
using UnityEngine.InputSystem;
using HD = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData;

namespace ZalveZo
{
    /// <summary>
    /// Plays a recorded race back. Every craft is posed from the log, the player's camera is handed
    /// to the replay drones, and the frozen race underneath is put back exactly where it was on leaving.
    /// Seeking just samples the log at the new time.
    /// </summary>
    public class ReplayViewer : MonoBehaviour
    {
        private static ReplayViewer instance;
        private RaceManager race;
        private ReplayRecorder recorder;
        /// <summary>What's being shown — this race's own log, or one kept in REPLAYS.</summary>
        private ReplayData rec;
        /// <summary>Watching something kept, rather than the race that just ran — retrying wouldn't mean anything then.</summary>
        private bool standalone;
        private ChaseCamera chase;
        private DroneCamera drone;
        private Camera cam;

        /// <summary>Open right now — <c>IsOpen</c> outlives this a frame for the reason below.</summary>
        private bool open;
        private bool playing;
        private int speed = 1;
        private static readonly float[] Speeds = { 0.5f, 1f, 2f, 4f };
        private bool dragging;
        /// <summary>The frame the replay was opened, so the same press isn't read again.</summary>
        private int openedFrame;
        private Vector3 camUp = Vector3.up;
        private int focus;
        private enum View { Side, Chase, Trackside, Cockpit }
        private View view = View.Side;
        private static readonly string[] ViewNames = { "SIDE DRONE", "CHASE DRONE", "TRACKSIDE", "COCKPIT" };
        /// <summary>Where along the track the trackside camera stands; NaN until it is placed.</summary>
        private float tracksideAt = float.NaN;
        private float reach = 1f; private float t;
        private Quaternion shotRot = Quaternion.identity;
        private Quaternion skyRot = Quaternion.identity;
        private float shotFov = 48f;
        private float camFov; private float camNear; private Vector3 camVel; private Vector3 trackside;
        private bool pip = true;
        private int trackHint = -1;
        // ── picture in picture ────────────────────────────────────────────────────
        // PIP shows the opposite of the full screen by default, so turning it off loses nothing
        // and there's always a second way to look without swapping everything over.
        /// <summary>Far above the field rather than a touch over the track, so the corners open out below.</summary>
        private const float SkyHeight = 70f;
        private const float SkyFov = 50f;
        private Vector3 shotPos;
        private Vector3 skyPos;
        /// <summary>Swaps which picture fills the screen and which is inset — separate from the inset being on, so it's available even though the default reads better one way round.</summary>
        private bool swapped;
        private Camera pipCam;
        private RenderTexture pipTex;
        private float toastAt = -10f;
        private Vector3[] keptPos;
        private Quaternion[] keptRot;
        private RigidbodyInterpolation[] keptInterp;
        private GUIStyle label;
        private GUIStyle big;
        private GUIStyle small;
        private ReplayExporter exporter;
        private bool kept;
        private float low;
        private bool snap;
        private string toast;
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);

        /// <summary>Still true for a frame after closing, so StateMachine does not treat the Space that closed it as a request to restart.</summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);
        private static int closedFrame = -1;

        private void Awake() => instance = this;

        public void Init(RaceManager race, ReplayRecorder recorder,
            ChaseCamera chase, DroneCamera drone)
        {
            this.race = race;
            this.recorder = recorder;
            this.chase = chase;
            this.drone = drone;
            cam = chase.GetComponent<Camera>();
        }

        /// <summary>Anything worth watching back? No log, an empty one.</summary>
        public bool Available => recorder != null && recorder.Data.HasRace;

        public void Open()
        {
            if (!Available || open)
                return;
            Begin(recorder.Finished(), fromLibrary: false);
        }

        /// <summary>Watch something that was kept rather than the race that just ran — opened from the
        /// library, and shown through exactly the same code as the one behind the END screen.</summary>
        public void OpenSaved(ReplayData data)
        {
            if (open || data == null || !data.HasRace)
                return;
            Begin(data, fromLibrary: true);
        }

        private void Begin(ReplayData data, bool fromLibrary)
        {
            rec = data;
            standalone = fromLibrary;
            kept = fromLibrary && ReplayLibrary.PendingKept;
            EnsurePip();
            pipCam.enabled = pip;
            open = true; playing = true;
            openedFrame = Time.frameCount;
            focus = Mathf.Max(0, race.Racers.IndexOf(race.Player));
            view = View.Side;
            speed = 1;
            t = 0;
            snap = true;
            race.Frozen = true;
            drone.enabled = false;
            chase.enabled = false;
            camFov = cam.fieldOfView; camNear = cam.nearClipPlane;
            AudioMix.Duck = 1f;
            int n = race.Racers.Count;
            keptPos = new Vector3[n]; keptRot = new Quaternion[n]; keptInterp = new RigidbodyInterpolation[n];
            for (int i = 0; i < n; i++)
            {
                HoverCraft c = race.Racers[i].Craft;
                keptPos[i] = c.transform.position; keptRot[i] = c.transform.rotation;
                Rigidbody b = c.Body;
                keptInterp[i] = b.interpolation;
                b.linearVelocity = Vector3.zero;
                b.isKinematic = true;
                b.interpolation = RigidbodyInterpolation.None;
                c.enabled = false;
            }
            Seek(0f);
        }


        // ── picture in picture & swap ─────────────────────────────────────────────

        /// <summary>Turn the inset off or on — P or the left stick. Somewhere to keep it out of the way while following one racer around the track.</summary>
        private void TogglePip()
        {
            pip = !pip;
            pipCam.enabled = pip;
            MenuSounds.Play(MenuSound.Change);
        }

        /// <summary>Skip by a set number of seconds, clamped to the replay rather than wrapping — a rewind at the start of a race should land on zero, not near the end.</summary>
        private void Skip(float seconds)
        {
            Seek(t + seconds);
            MenuSounds.Play(MenuSound.Move);
        }

        private void ChangeSpeed(int step)
        {
            speed = Mathf.Clamp(speed + step, 0, Speeds.Length - 1);
            MenuSounds.Play(MenuSound.Change);
        }

        private void NextView()
        {
            view = (View)(((int)view + 1) % ViewNames.Length);
            snap = true; tracksideAt = float.NaN;
            MenuSounds.Play(MenuSound.Change);
        }

        private void Follow(int step)
        {
            int n = race.Racers.Count;
            focus = (focus + step + n) % n; snap = true; tracksideAt = float.NaN;
            MenuSounds.Play(MenuSound.Move);
        }

        private void Exit()
        {
            MenuSounds.Play(MenuSound.Back);
            if (exporter != null && exporter.Busy)
            {
                exporter.Cancel();
                return;
            }
            Close();
        }

        /// <summary>Back to the live race, ready to retry — or, for a kept replay, back to the library.</summary>
        private void Close()
        {
            open = false;
            closedFrame = Time.frameCount;
            if (pipCam != null)
                pipCam.enabled = false;
            if (exporter != null)
                exporter.Cancel();
            if (standalone)
            {
                ReplayLibrary.Done();
                return;
            }
            for (int i = 0; i < race.Racers.Count; i++)
            {
                HoverCraft c = race.Racers[i].Craft;
                Rigidbody b = c.Body;
                c.transform.SetPositionAndRotation(keptPos[i], keptRot[i]);
                b.position = keptPos[i];
                b.rotation = keptRot[i];
                b.isKinematic = false;
                b.interpolation = keptInterp[i];
                b.linearVelocity = Vector3.zero;
                c.enabled = true;
                if (c.TryGetComponent<CraftVisuals>(out var v))
                    v.ClearTrails();
            }
            cam.fieldOfView = camFov; cam.nearClipPlane = camNear;
            race.Frozen = false;
            drone.enabled = true;
        }

        private void Seek(float to)
        {
            t = Mathf.Clamp(to, 0f, rec.Length);
            snap = true; tracksideAt = float.NaN;
            foreach (var r in race.Racers)
                if (r.Craft.TryGetComponent<CraftVisuals>(out var v))
                    v.ClearTrails();
            Pose();
        }

        /// <summary>Put every craft where the log says, for the current time, and tell its visuals —
        /// exhaust, wisps, and the recorded steer that would otherwise be favouring the wrong accent.</summary>
        private void Pose()
        {
            for (int i = 0; i < race.Racers.Count && i < rec.Frames.Count; i++)
            {
                ReplayFrame f = rec.Sample(i, t);
                HoverCraft c = race.Racers[i].Craft;
                c.transform.SetPositionAndRotation(f.Position, f.Rotation);
                c.Body.position = f.Position;
                c.Body.rotation = f.Rotation;
                c.ShowRecorded(f.Speed, f.Boost,
                    new CraftControls { Steer = f.Steer, Throttle = f.Throttle }, f.Grounded);
            }
        }

        private void Update()
        {
            if (!open || Time.frameCount == openedFrame)
                return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool play = (kb?.spaceKey.wasPressedThisFrame ?? false) ||
                        (kb?.enterKey.wasPressedThisFrame ?? false) ||
                        (pad?.buttonSouth.wasPressedThisFrame ?? false);
            // ← → step the playback; the menu keeps A/D.
            bool left = (kb?.leftArrowKey.wasPressedThisFrame ?? false) ||
                 InputPrompts.Left(pad);
            bool right = (kb?.rightArrowKey.wasPressedThisFrame ?? false) ||
                  InputPrompts.Right(pad);
            bool slower = (kb?.minusKey.wasPressedThisFrame ?? false) ||
                 (kb?.leftBracketKey.wasPressedThisFrame ?? false) ||
                 (pad?.leftShoulder.wasPressedThisFrame ?? false);
            bool faster = (kb?.equalsKey.wasPressedThisFrame ?? false) ||
                 (kb?.rightBracketKey.wasPressedThisFrame ?? false) ||
                 (pad?.rightShoulder.wasPressedThisFrame ?? false);
            bool up = (kb?.upArrowKey.wasPressedThisFrame ?? false) || InputPrompts.Up(pad);
            bool down = (kb?.downArrowKey.wasPressedThisFrame ?? false) || InputPrompts.Down(pad);
            bool quit = (kb?.escapeKey.wasPressedThisFrame ?? false) ||
                  (kb?.backspaceKey.wasPressedThisFrame ?? false) ||
                  (pad?.buttonEast.wasPressedThisFrame ?? false);
            // Escape and B cancel a render. The other verbs are blocked while one
            // is running, but leaving is not: you should be able to stop a video.
            if (exporter != null && exporter.Busy)
            {
                if (quit) Exit();
            }
            else
            {
            if (quit) { Exit(); return; }
            bool keep = (kb?.sKey.wasPressedThisFrame ?? false) ||
                        (pad?.buttonNorth.wasPressedThisFrame ?? false);
            bool render = (kb?.vKey.wasPressedThisFrame ?? false) ||
                          (pad?.selectButton.wasPressedThisFrame ?? false);
            if (keep) Keep();
            if (render) MakeVideo();
            bool pipKey = (kb?.pKey.wasPressedThisFrame ?? false) ||
                          (pad?.leftStickButton.wasPressedThisFrame ?? false);
            bool swap = (kb?.tabKey.wasPressedThisFrame ?? false) ||
                        (pad?.rightStickButton.wasPressedThisFrame ?? false);
            if (pipKey) TogglePip();
            if (swap) Swap();
            if (play) TogglePlay();
            if (left) Skip(-10f);
            if (right) Skip(10f);
            if (slower || faster) ChangeSpeed(faster ? 1 : -1);
            if (PlayerCraftInput.CameraPressed) NextView();
            if (up || down) Follow(down ? 1 : -1);
            }

            if (playing && !dragging)
            {
                t += Time.unscaledDeltaTime * Speeds[speed];
                if (t >= rec.Length) { t = rec.Length; playing = false; }
            }
            Pose();
        }

        /// <summary>Swap which picture is full screen and which is inset. Turns the inset on if it
        /// was off, since the whole point of switching is seeing the other one.</summary>
        private void Swap()
        {
            swapped = !swapped;
            if (!pip)
            {
                pip = true;
                pipCam.enabled = true;
            }
            MenuSounds.Play(MenuSound.Change);
        }

        /// <summary>The inset — always the picture that ISN'T full screen, so off loses nothing.</summary>
        private void DrawPip(float w, Color accent)
        {
            if (!pip || pipTex == null)
                return;
            Rect r = new Rect(w - 520f, 40f, 480f, 270f);
            NeonGui.Box(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), new Color(accent.r, accent.g, accent.b, 0.85f));
            GUI.DrawTexture(r, pipTex, ScaleMode.ScaleAndCrop, false);
            // The inset is usually the sky, and on its own it's just a car gliding over a floor
            // with no way of knowing which one it is without looking away — a marker on each is
            // the whole point of having two views in one screen.
            if (!swapped) SkyMarkers(pipCam, r, 0.6f);
            NeonGui.Box(new Rect(r.x, r.yMax - 28f, r.width, 28f), new Color(0.01f, 0f, 0.03f, 0.6f));
            NeonGui.Text(new Rect(r.x + 12f, r.yMax - 30f, r.width - 24f, 30f),
                swapped ? ViewNames[(int)view] : "SKY VIEW", NeonGui.Derive(label, 18), Color.white);
            // A mouse-down anywhere on it swaps, but not while a render is running — this is
            // drawn after the export's own controls and would otherwise win the hit test.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition) && !(exporter != null && exporter.Busy))
            { Swap(); e.Use(); }
        }

        /// <summary>A marker where each craft falls on this camera's picture — a corner bracket around the followed one's, because with nine craft on screen a single dot is not enough to find it.</summary>
        private void SkyMarkers(Camera c, Rect area, float size)
        {
            for (int i = 0; i < race.Racers.Count; i++)
            {
                HoverCraft k = race.Racers[i].Craft;
                Vector3 v = c.WorldToViewportPoint(k.transform.position);
                if (v.z <= 0f)
                    continue;
                Vector2 p = new Vector2(area.x + v.x * area.width, area.y + (1f - v.y) * area.height);
                if (!area.Contains(p))
                    continue;
                Color accent = k.AccentColor;
                float d = 10f * size;
                NeonGui.Box(new Rect(p.x - d * 0.5f, p.y - d * 0.5f, d, d), new Color(accent.r, accent.g, accent.b, 0.95f));
                if (i != focus)
                    continue;
                float arm = 30f * size, t = 12f * size, th = Mathf.Max(2f, 3f * size);
                foreach ((float sx, float sy) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                {
                    float x = p.x + sx * arm, y = p.y + sy * arm;
                    NeonGui.Box(new Rect(sx < 0f ? x : x - t, sy < 0f ? y : y - th, t, th), accent);
                    NeonGui.Box(new Rect(sx < 0f ? x : x - th, sy < 0f ? y : y - t, th, t), accent);
                }
            }
        }

        // ── keep & render ─────────────────────────────────────────────────────────

        /// <summary>Say something briefly near the top, and decide for itself how long to stay.</summary>
        private void Toast(string text)
        {
            toast = text;
            toastAt = Time.unscaledTime;
        }

        private void Keep()
        {
            if (kept)
            {
                Toast("ALREADY SAVED");
                MenuSounds.Play(MenuSound.Denied);
                return;
            }
            if (!ReplayLibrary.SaveForGood(rec))
            {
                Toast($"COULDN'T SAVE  ·  {50} SAVED REPLAYS AT MOST");
                MenuSounds.Play(MenuSound.Denied);
                return;
            }
            kept = true;
            Toast("REPLAY SAVED  ·  WATCH IT FROM REPLAYS ON THE TITLE SCREEN");
            MenuSounds.Play(MenuSound.Confirm);
        }

        private void MakeVideo()
        {
            if (exporter is null)
                exporter = gameObject.AddComponent<ReplayExporter>();
            if (exporter.Busy)
                return;
            MenuSounds.Play(MenuSound.Confirm);
            // Back to the start at normal speed — the settings were for someone
            // watching, not for the camera.
            speed = 1;
            Seek(0f);
            playing = true;
            exporter.Begin(cam, rec.Info.Def?.Name ?? "ZalveZo", rec.Length,
                (ok, message) => { Toast(message); MenuSounds.Play(ok ? MenuSound.Confirm : MenuSound.Denied); });
        }

        /// <summary>Where the playback head is, 0–1.</summary>
        public float Time01 => rec == null || rec.Length <= 0f ? 0f : t / rec.Length;

        private void TogglePlay()
        {
            if (!playing && t >= rec.Length - 0.01f) Seek(0f);
            playing = !playing;
            MenuSounds.Play(MenuSound.Change);
        }

        // ── camera & pose ─────────────────────────────────────────────────────────

        private void LateUpdate()
        {
            if (!open) return;
            float dt = Time.unscaledDeltaTime;
            bool skySnap = snap;   // read before the trackside camera can set it
            Transform ct = race.Racers[focus].Craft.transform;
            Vector3 pos = ct.position;
            trackHint = race.Track.ClosestIndex(pos, trackHint);
            TrackFrame fr = race.Track[trackHint];
            if (snap) camUp = fr.Up;
            else camUp = Vector3.Slerp(camUp, fr.Up,
                1f - Mathf.Exp(-4f * dt)).normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(ct.forward, camUp).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = fr.Forward;
            Vector3 side = Vector3.Cross(camUp, fwd).normalized;
            low = snap ? (DroneCamera.Enclosed(race.Track, fr.Distance) ? 1f : 0f)
                : Mathf.MoveTowards(low, DroneCamera.Enclosed(race.Track, fr.Distance) ? 1f : 0f, dt * 1.5f);
            float low01 = Mathf.SmoothStep(0f, 1f, low);
            Vector3 pos_, look;
            float fov;
            switch (view)
            {
                case View.Chase:
                    pos_ = pos - fwd * Mathf.Lerp(13f, 7.5f, low01) + camUp * Mathf.Lerp(6.5f, 2.3f, low01);
                    look = pos + fwd * 14f;
                    fov = 62f; break;
                case View.Trackside:
                    float here = fr.Distance;
                    bool move = float.IsNaN(tracksideAt);
                    if (!move)
                    {
                        float away = race.Track.WrapDistance(here - tracksideAt);
                        move = away > 15f && away < race.Track.Length * 0.5f;
                    }
                    if (move)
                    {
                        tracksideAt = here + 45f;
                        TrackFrame along = race.Track.FrameAt(tracksideAt);
                        trackside = along.Lateral((focus % 2 == 0 ? 1f : -1f) * (along.HalfWidth - 0.8f),
                            DroneCamera.Enclosed(race.Track, tracksideAt) ? 1.2f : 2f);
                        snap = true;
                    }
                    pos_ = trackside; look = pos + camUp * 0.4f; fov = 42f; break;
                case View.Cockpit:
                    pos_ = pos; look = pos + fwd; fov = 80f; break;
                default:
                    pos_ = Vector3.Lerp(pos + side * 11f + camUp * 2.6f - fwd * 2f,
                        pos - fwd * 7.5f + camUp * 2.3f, low01);
                    look = pos + fwd * 3f + camUp * 0.6f;
                    fov = 48f; break;
            }
            if (view == View.Side || view == View.Chase)
                pos_ = DroneCamera.Keep(pos + camUp * 1.2f, pos_, ref reach, dt);
            shotPos = snap ? pos_ : Vector3.SmoothDamp(shotPos, pos_, ref camVel, 0.12f, float.PositiveInfinity, dt);
            if (snap) camVel = Vector3.zero;
            Quaternion shotWant = Quaternion.LookRotation(look - shotPos, camUp);
            shotRot = snap ? shotWant : Quaternion.Slerp(shotRot, shotWant, 1f - Mathf.Exp(-12f * dt));
            shotFov = snap ? fov : Mathf.MoveTowards(shotFov, fov, dt * 40f);
            // The cockpit shot is posed from the craft itself.
            if (view == View.Cockpit)
                ChaseCamera.CockpitPose(race.Racers[focus].Craft, camUp, out shotPos, out shotRot);
            skyPos = pos + camUp * SkyHeight;
            Quaternion skyWant = Quaternion.LookRotation(-camUp, fwd);
            skyRot = skySnap ? skyWant : Quaternion.Slerp(skyRot, skyWant, 1f - Mathf.Exp(-6f * dt));
            this.snap = false;
            var (camPos, camRot, fovT) = swapped ? (skyPos, skyRot, SkyFov) : (shotPos, shotRot, shotFov);
            cam.transform.SetPositionAndRotation(camPos, camRot);
            cam.fieldOfView = fovT;
            bool cock = view == View.Cockpit && !swapped;
            cam.nearClipPlane = cock ? 0.08f : camNear;

            if (pipCam != null && pipCam.enabled)
            {
                var (pipPos, pipRot, pipFov) = swapped ? (shotPos, shotRot, shotFov) : (skyPos, skyRot, SkyFov);
                pipCam.transform.SetPositionAndRotation(pipPos, pipRot);
                pipCam.fieldOfView = pipFov;
                pipCam.nearClipPlane = view == View.Cockpit && swapped ? 0.08f : 0.3f;
            }
        }

        /// <summary>Render target and camera for the inset — created once and kept, because building
        /// a render texture every time a replay opens would hitch on entering it.</summary>
        private void EnsurePip()
        {
            if (pipCam != null)
                return;
            pipTex = new RenderTexture(640, 360, 24, RenderTextureFormat.ARGB32) { name = "ReplayPip" };
            var go = new GameObject("ReplayPipCamera");
            pipCam = go.AddComponent<Camera>();
            go.AddComponent<HD>();
            pipCam.cullingMask = cam.cullingMask;
            pipCam.nearClipPlane = 0.3f;
            pipCam.farClipPlane = cam.farClipPlane;
            pipCam.targetTexture = pipTex;
            pipCam.enabled = false;
        }

        private void OnDestroy()
        {
            if (pipCam != null)
                Destroy(pipCam.gameObject);
            if (pipTex != null)
                pipTex.Release();
        }

        private static string Clock(float s)
        {
            string sign = s < 0 ? "-" : "";
            int tenths = Mathf.RoundToInt(Mathf.Abs(s) * 10f);
            return $"{sign}{tenths / 600}:{(tenths % 600) / 10f:00.0}";
        }

        private void OnGUI()
        {
            if (!open) return;
            if (label == null) label = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleLeft });
            if (big == null) big = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 34, alignment = TextAnchor.MiddleLeft });
            if (small == null) small = new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            GUI.depth = -6;
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
            float w = Screen.width / s;
            Color accent = NeonTheme.Primary;
            RacerState f = race.Racers[focus];

            if (swapped) SkyMarkers(cam, new Rect(0f, 0f, w, 1080f), 1f);
            DrawPip(w, accent);

            // The render paints over everything — a live title strip saying what it's going to say
            // anyway just sits on top of the progress bar and reads as a second, broken one.
            if (exporter != null && exporter.Busy) return;

            if (NeonGui.BackButton("BACK"))
            {
                Exit();
                return;
            }
            float age = Time.unscaledTime - toastAt;
            if (toast != null && age < 4f)
                NeonGui.Glow(new Rect(0f, 150f, w, 40f), toast, NeonGui.Derive(label,
                    24, TextAnchor.MiddleCenter), new Color(1f, 1f, 1f, Mathf.Clamp01((4f - age) * 2f)));
            bool flash = !playing || Mathf.Repeat(Time.unscaledTime, 1f) < 0.6f;
            NeonGui.Box(new Rect(60f, 112f, 18f, 18f), new Color(1f, 0.15f, 0.2f, flash ? 1f : 0.25f));
            NeonGui.Glow(new Rect(92f, 98f, 400f, 46f), "REPLAY", big, accent);
            NeonGui.Text(new Rect(60f, 148f, 900f, 30f), $"{f.Craft.DisplayName.ToUpperInvariant()}   ·   {(swapped ? "SKY VIEW" : ViewNames[(int)view])}", label, f.Craft.AccentColor);

            NeonGui.Box(new Rect(0f, 920f, w, 160f), new Color(0.01f, 0f, 0.03f, 0.75f));

            Rect playRect = new Rect(60f, 952f, 56f, 56f);
            NeonGui.Box(playRect, new Color(accent.r, accent.g, accent.b, 0.15f));
            if (playing)
            {
                NeonGui.Box(new Rect(playRect.x + 18f, playRect.y + 15f, 7f, 26f), Color.white);
                NeonGui.Box(new Rect(playRect.x + 31f, playRect.y + 15f, 7f, 26f), Color.white);
            }
            else
                for (int i = 0; i < 26; i++)
                {
                    float half = 22f * (1f - Mathf.Abs(i - 12.5f) / 13f);
                    NeonGui.Box(new Rect(playRect.x + 20f, playRect.y + 15f + i, half, 1f), Color.white);
                }
            float goAt = Mathf.Max(rec.GoTime, 0f);
            NeonGui.Text(new Rect(136f, 952f, 260f, 56f), $"{Clock(t - goAt)}  /  {Clock(rec.Length - goAt)}",
                label, Color.white);

            Rect bar = new Rect(400f, 974f, w - 400f - 200f, 12f);
            NeonGui.Box(bar, new Color(1f, 1f, 1f, 0.12f));
            NeonGui.Box(new Rect(bar.x, bar.y, bar.width * (t / Mathf.Max(rec.Length, 0.01f)), bar.height), accent);
            foreach (float mark in rec.LapMarks)
                NeonGui.Box(new Rect(bar.x + bar.width * (mark / rec.Length) - 1f, bar.y - 6f,
                    3f, bar.height + 12f), new Color(1f, 0.82f, 0.3f, 0.9f));
            if (rec.GoTime > 0f)   // when GO! actually came
                NeonGui.Box(new Rect(bar.x + bar.width * (rec.GoTime / rec.Length) - 1f, bar.y - 6f,
                    3f, bar.height + 12f), new Color(0.3f, 1f, 0.4f, 0.9f));
            NeonGui.Box(new Rect(bar.x + bar.width * (t / Mathf.Max(rec.Length, 0.01f)) - 8f,
                bar.y - 6f, 16f, bar.height + 12f), Color.white);

            NeonGui.Text(new Rect(w - 180f, 952f, 140f, 56f),
                Speeds[speed] == 0.5f ? "0.5X" : $"{Speeds[speed]:0}X",
                NeonGui.Derive(big, 0, TextAnchor.MiddleRight), Color.white);

            string keys = InputPrompts.Either(
                $"SPACE  PLAY / PAUSE  ·  ← →  10 S  ·  - +  SPEED  ·  ↑ ↓  RACER  ·  {GameSettings.Current.KeyLabel(BindAction.Camera)}  CAMERA  ·  TAB  SWAP  ·  P  WINDOW  ·  S  SAVE  ·  V  VIDEO  ·  ESC  BACK",
                $"{InputPrompts.Confirm}  PLAY / PAUSE  ·  ← →  10 S  ·  {InputPrompts.Bumpers}  SPEED  ·  ↑ ↓  RACER  ·  {InputPrompts.Camera}  CAMERA  ·  {InputPrompts.RightStickClick}  SWAP  ·  {InputPrompts.LeftStickClick}  WINDOW  ·  {InputPrompts.Respawn}  SAVE  ·  {InputPrompts.View}  VIDEO  ·  {InputPrompts.Back}  BACK");
            NeonGui.Text(new Rect(0f, 1046f, w, 30f), keys, small, new Color(Dim.r, Dim.g, Dim.b, 0.8f));

            (string Label, System.Action Act)[] buttons =
            {
                ("- 10 S", () => Skip(-10f)), ("+ 10 S", () => Skip(10f)),
                ("SLOWER", () => ChangeSpeed(-1)), ("FASTER", () => ChangeSpeed(1)),
                ("< RACER", () => Follow(-1)), ("RACER >", () => Follow(1)),
                ("CAMERA", NextView), ("SKY VIEW", Swap), ("WINDOW", TogglePip), ("SAVE", Keep), ("VIDEO", MakeVideo)
            };
            float bw = Mathf.Min(140f, (w - 120f - 8f * (buttons.Length - 1)) / buttons.Length);
            float bx = (w - (bw * buttons.Length + 8f * (buttons.Length - 1))) * 0.5f;
            for (int i = 0; i < buttons.Length; i++)
                if (NeonGui.SmallButton(new Rect(bx + i * (bw + 8f), 1002f, bw, 38f),
                        buttons[i].Label, i < 9 ? accent : NeonTheme.Accent))
                {
                    buttons[i].Act();
                    return;
                }

            Event e = Event.current;
            if (e.type == EventType.MouseDown && playRect.Contains(e.mousePosition))
            {
                TogglePlay();
                e.Use();
            }
            Rect hit = new Rect(bar.x, bar.y - 16f, bar.width, bar.height + 32f);
            if (e.type == EventType.MouseDown && hit.Contains(e.mousePosition))
                dragging = true;
            if (dragging)
            {
                if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
                {
                    Seek(Mathf.InverseLerp(bar.x, bar.xMax, e.mousePosition.x) * rec.Length);
                    e.Use();
                }
            }
            if (e.type == EventType.MouseUp)
                dragging = false;
        }
        // ── test hooks & properties ────────────────────────────────────────────────
        // OnGUI can't be driven headlessly (it logs a SendMouseEvents exception under
        // -batchmode), so the test exercises logic rather than input: it opens the
        // replay, seeks to known times, and reads back state.
        public void TestSeek(float time) => Seek(time);
        public void TestView(int v) { view = (View)v; snap = true; tracksideAt = float.NaN; }
        public void TestSwap() { swapped = !swapped; snap = true; }
        public void TestClose() => Close();
        /// <summary>Fires the same path the V key and its on-screen button do.</summary>
        public void TestVideo() => MakeVideo();
        public bool MakingVideo => exporter != null && exporter.Busy;
        public string LastVideo => exporter?.LastPath;
        public float Length => rec.Length;
    }
}

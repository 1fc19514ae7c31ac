using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// Photo mode. While it is on, the race cameras are switched off and the view is handed
    /// to a free camera that stays within 60 m of the player's craft. It can move, look,
    /// roll and zoom. Enter, Space or the confirm button saves the frame to a PNG in the
    /// Pictures folder. Esc or back puts the race camera back where it was.
    /// </summary>
    public class PhotoMode : MonoBehaviour
    {
        /// <summary>Static so the track cameras can read it without a scene hunt.</summary>
        public static bool Active { get; private set; }

        /// <summary>Frame on which photo mode was last closed; -1 if it never was.</summary>
        public static int ClosedFrame { get; private set; } = -1;

        /// <summary>
        /// A point more than Reach metres from the craft is pulled back onto the 60 m sphere, along
        /// the same direction.
        /// </summary>
        const float Reach = 60f;            // the free camera never leaves a bubble 60 m round the craft
        const float MoveSpeed = 10f;        // m/s
        const float FastMove = 3f;          // held on top of MoveSpeed
        const float LookSpeed = 90f;        // deg/s, right stick / arrows
        const float MouseLook = 0.15f;      // deg per mouse unit
        const float MinFov = 15f, MaxFov = 100f;

        RaceManager race;
        Camera cam;
        Behaviour chase, drone;             // resumed on exit only if they were running
        bool chaseWas, droneWas;
        Vector3 savedPos; Quaternion savedRot; float savedFov;   // where the craft's camera was
        Vector3 pos; float yaw, pitch, roll, fov;
        bool helpHidden;
        bool capturing;
        float openedAt;
        float noteAt = -10f;
        string note;

        public string LastPhoto { get; private set; }

        GUIStyle title, help, noteStyle;

        public void Init(RaceManager race, Camera cam)
        {
            this.race = race;
            this.cam = cam;
            chase = cam.GetComponent<ChaseCamera>();
            drone = cam.GetComponent<DroneCamera>();
        }

        public void Open()
        {
            // A null race means Init has not run. A second Open while active would overwrite the
            // saved pose and enabled flags with photo mode's own.
            if (Active || race == null) return;
            Active = true;
            openedAt = Time.unscaledTime;       // so the key press that opens it isn't read as input
            // Read before disabling, so that Close restores each race camera to its prior state
            // rather than forcing it on.
            chaseWas = chase != null && chase.enabled;
            droneWas = drone != null && drone.enabled;
            if (chase != null) chase.enabled = false;
            if (drone != null) drone.enabled = false;

            // remember the pose the player saw, so Close and Reset View can put it back
            var t = cam.transform;
            savedPos = t.position; savedRot = t.rotation; savedFov = cam.fieldOfView;
            FromCamera();
            Debug.Log("[ZalveZo] Photo mode on");
        }

        /// <summary>Take the pose from the camera it is standing in, so entering photo mode never moves the shot.</summary>
        void FromCamera()
        {
            var t = cam.transform;
            pos = t.position;
            var e = t.rotation.eulerAngles;
            // eulerAngles.x runs from 0 to 360. DeltaAngle maps it to -180..180 (350 becomes -10),
            // so the ±89 pitch clamp acts on the real tilt.
            pitch = Mathf.DeltaAngle(0f, e.x); yaw = e.y; roll = 0f;    // the shot starts level
            // savedFov is only set in Open, so Reset View also returns the zoom to the race
            // camera's.
            fov = savedFov;
        }

        void ResetView()
        {
            // This must come before FromCamera, which reads the pose back from the transform.
            cam.transform.SetPositionAndRotation(savedPos, savedRot);
            FromCamera();
            MenuSounds.Play(MenuSound.Change);
        }

        public void Close()
        {
            if (!Active) return;
            Active = false;
            // Other code can compare this with Time.frameCount to tell that photo mode closed on
            // the current frame.
            ClosedFrame = Time.frameCount;
            // put the transform back before the race cameras take over again
            cam.transform.SetPositionAndRotation(savedPos, savedRot);
            cam.fieldOfView = savedFov;
            if (chase != null) chase.enabled = chaseWas;
            if (drone != null) drone.enabled = droneWas;
            Debug.Log("[ZalveZo] Photo mode off");
        }

        void OnDestroy()
        {
            // Active is static and would outlive this object otherwise
            if (Active) Active = false;
        }

        void Update()
        {
            // No input is read while Shoot waits for the end of the frame.
            if (!Active || capturing) return;
            // swallow the key press that opened it
            if (Time.unscaledTime - openedAt < 0.1f) return;
            // Unscaled time keeps the camera working whatever Time.timeScale is. The cap stops a
            // long hitch from throwing it far in one step; 10 m/s times 0.1 allows at most 1 m.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var kb = Keyboard.current;
            bool Key(Key k) => kb != null && kb[k].isPressed;
            bool KeyDown(Key k) => kb != null && kb[k].wasPressedThisFrame;
            var pad = Gamepad.current;
            var mouse = Mouse.current;

            // --- what the buttons do ---
            if (KeyDown(UnityEngine.InputSystem.Key.Escape) || pad?.buttonEast.wasPressedThisFrame == true || pad?.startButton.wasPressedThisFrame == true)
            {
                MenuSounds.Play(MenuSound.Back);
                Close();
                // The return matters. Fly would otherwise move the camera straight off the pose
                // Close just restored.
                return;
            }
            if (KeyDown(UnityEngine.InputSystem.Key.Enter) || KeyDown(UnityEngine.InputSystem.Key.Space) || pad?.buttonSouth.wasPressedThisFrame == true)
            {
                TakePhoto();
                // The frame being captured is not moved.
                return;
            }
            if (KeyDown(UnityEngine.InputSystem.Key.H) || pad?.buttonNorth.wasPressedThisFrame == true) helpHidden = !helpHidden;
            if (KeyDown(UnityEngine.InputSystem.Key.R) || pad?.buttonWest.wasPressedThisFrame == true) ResetView();

            // --- look ---
            var look = pad?.rightStick.ReadValue() ?? Vector2.zero;
            if (Key(UnityEngine.InputSystem.Key.LeftArrow)) look.x -= 1f;
            if (Key(UnityEngine.InputSystem.Key.RightArrow)) look.x += 1f;
            if (Key(UnityEngine.InputSystem.Key.UpArrow)) look.y += 1f;
            if (Key(UnityEngine.InputSystem.Key.DownArrow)) look.y -= 1f;
            // slower when zoomed in, so a long lens doesn't fling it
            float lookScale = fov / Reach;
            // At fov 60 the scale is 1. At 30 a full stick turns 45 deg/s, and at MaxFov 100 it
            // turns 150 deg/s.
            yaw += look.x * LookSpeed * lookScale * dt;
            pitch -= look.y * LookSpeed * lookScale * dt;
            if (mouse != null && mouse.rightButton.isPressed)
            {
                var d = mouse.delta.ReadValue();
                yaw += d.x * MouseLook * lookScale;
                pitch -= d.y * MouseLook * lookScale;
            }
            // Staying short of ±90 avoids straight up or down, where yaw and pitch stop being
            // distinct.
            pitch = Mathf.Clamp(pitch, -89f, 89f);

            // --- framing, the D-pad (or Z/X and -/=) ---
            // rolls the camera about its own forward axis
            float r = 0f, z = 0f;
            if (pad?.dpad.left.isPressed == true || Key(UnityEngine.InputSystem.Key.Z)) r += 1f;
            if (pad?.dpad.right.isPressed == true || Key(UnityEngine.InputSystem.Key.X)) r -= 1f;
            if (pad?.dpad.up.isPressed == true || Key(UnityEngine.InputSystem.Key.Equals)) z -= 1f;     // a longer lens (zoom in)
            if (pad?.dpad.down.isPressed == true || Key(UnityEngine.InputSystem.Key.Minus)) z += 1f;
            // At 45 deg/s, going from level to either limit takes one second.
            roll = Mathf.Clamp(roll + r * 45f * dt, -45f, 45f);
            // The D-pad zooms at 30 deg/s. Positive scroll narrows the view by 0.02 degree per
            // scroll unit. Both stay within 15..100.
            fov = Mathf.Clamp(fov + z * 30f * dt - (mouse?.scroll.ReadValue().y ?? 0f) * 0.02f, MinFov, MaxFov);
            // Roll is left out here, so look and movement stay unrolled. Fly applies roll to the
            // view only.
            var rot = Quaternion.Euler(pitch, yaw, 0f);

            // --- move ---
            var step = pad?.leftStick.ReadValue() ?? Vector2.zero;
            if (Key(UnityEngine.InputSystem.Key.W)) step.y += 1f;
            if (Key(UnityEngine.InputSystem.Key.S)) step.y -= 1f;
            if (Key(UnityEngine.InputSystem.Key.D)) step.x += 1f;
            if (Key(UnityEngine.InputSystem.Key.A)) step.x -= 1f;
            // Triggers and Q/E move along world up, not camera up.
            float vertical = (pad?.rightTrigger.ReadValue() ?? 0f) - (pad?.leftTrigger.ReadValue() ?? 0f);
            if (Key(UnityEngine.InputSystem.Key.E)) vertical += 1f;
            if (Key(UnityEngine.InputSystem.Key.Q)) vertical -= 1f;
            bool fast = Key(UnityEngine.InputSystem.Key.LeftShift) || (pad?.leftStickButton.isPressed ?? false);
            // Forward follows the full pitch, so W climbs when looking up. Speed is 10 m/s, or 30
            // m/s with Shift or stick click.
            var stepWorld = (rot * new Vector3(step.x, 0f, step.y) + Vector3.up * vertical)
                          * (MoveSpeed * (fast ? FastMove : 1f) * dt);
            Fly(stepWorld, rot);
        }

        void Fly(Vector3 step, Quaternion rot)
        {
            // The bubble is centred on the craft's current position. A craft driving away drags
            // the camera behind it.
            var car = race.Player.Craft.transform.position;
            pos += step;
            var off = pos - car;
            if (off.magnitude > Reach) pos = car + off.normalized * Reach;
            cam.transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(0f, 0f, roll));
            cam.fieldOfView = fov;
        }

        /// <summary>Test seam: stand the camera at <paramref name="at"/> looking at <paramref name="lookAt"/>, with this field of view and roll.</summary>
        public void TestPose(Vector3 at, Vector3 lookAt, float fieldOfView, float rollDegrees)
        {
            pos = at;
            var e = Quaternion.LookRotation(lookAt - at, Vector3.up).eulerAngles;
            pitch = Mathf.DeltaAngle(0f, e.x); yaw = e.y; roll = rollDegrees; fov = fieldOfView;
            Fly(Vector3.zero, Quaternion.Euler(pitch, yaw, 0f));
        }

        public void TakePhoto()
        {
            // A press while a capture is pending is ignored, so only one shot is taken per press.
            if (!capturing) StartCoroutine(Shoot());
        }

        public static string FolderOverride;   // test-run seam

        IEnumerator Shoot()
        {
            // the overlay hides while capturing, and end-of-frame is when the finished
            // picture is in the buffer
            capturing = true;
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // The overlay returns on the next frame. The file write below does not hold it hidden.
            capturing = false;
            try
            {
                var folder = FolderOverride
                             ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZalveZo");
                Directory.CreateDirectory(folder);
                // Characters not allowed in file names are removed and spaces become hyphens, so
                // "Neon Bay" gives "Neon-Bay".
                var track = string.Concat(race.Def.Name.Split(Path.GetInvalidFileNameChars())).Replace(' ', '-');
                var path = Path.Combine(folder, $"ZalveZo-{track}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                // two shots within the same second would overwrite each other
                for (int n = 2; File.Exists(path); n++)
                    path = Path.Combine(folder, $"ZalveZo-{track}-{DateTime.Now:yyyyMMdd-HHmmss}-{n}.png");
                File.WriteAllBytes(path, tex.EncodeToPNG());
                LastPhoto = path;
                note = FolderOverride == null ? "SAVED TO  PICTURES \\ ZALVEZO" : "SAVED  " + Path.GetFileName(path);
                MenuSounds.Play(MenuSound.Confirm);
                Debug.Log($"[ZalveZo] Photo saved: {path} ({tex.width}x{tex.height})");
            }
            catch (Exception e)
            {
                note = "COULDN'T SAVE THE PHOTO";
                MenuSounds.Play(MenuSound.Denied);
                Debug.LogWarning("[ZalveZo] Photo not saved: " + e.Message);
            }
            // Set on failure too, so the error note shows for the same 2.5 s.
            noteAt = Time.unscaledTime;     // counted on unscaled time, like the rest of the overlay
            // Reached on both paths because the catch does not rethrow, so the texture is freed
            // even when saving fails.
            Destroy(tex);
        }

        void OnGUI()
        {
            if (!Active || capturing) return;
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 34, alignment = TextAnchor.UpperLeft });
                help = new GUIStyle { fontSize = 20, alignment = TextAnchor.MiddleCenter };
                noteStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleCenter });
            }
            GUI.depth = -10;
            // The GUI is laid out on a virtual canvas 1080 units high. At 2560x1440, s is 1.333
            // and w is 1920.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = Screen.width / s;
            var dim = new Color(0.75f, 0.8f, 1f, 0.85f);

            // noteAt starts at -10, so no note shows before the first shot.
            if (Time.unscaledTime - noteAt < 2.5f)
                NeonGui.Glow(new Rect(0, 120, w, 50), note, noteStyle, NeonTheme.Primary);

            if (helpHidden)
            {
                if (NeonGui.SmallButton(new Rect(w - 210, 1020, 180, 40), "SHOW HELP", NeonTheme.Primary))
                    helpHidden = false;
                // With help hidden, only this button is drawn.
                return;
            }

            if (NeonGui.BackButton("BACK"))
            {
                MenuSounds.Play(MenuSound.Back);
                Close();
                return;
            }
            // Three 190-wide buttons with 15-unit gaps span 600 units, centred on w.
            float cx = w * 0.5f - 300f;
            if (NeonGui.SmallButton(new Rect(cx, 916, 190, 46), "TAKE PHOTO", NeonTheme.Accent))
            { TakePhoto(); return; }
            if (NeonGui.SmallButton(new Rect(cx + 205, 916, 190, 46), "RESET VIEW", NeonTheme.Primary))
                ResetView();
            if (NeonGui.SmallButton(new Rect(cx + 410, 916, 190, 46), "HIDE HELP", NeonTheme.Primary))
            { helpHidden = true; return; }

            NeonGui.Glow(new Rect(50, 96, 600, 50), "PHOTO MODE", title, NeonTheme.Accent);
            NeonGui.Text(new Rect(52, 144, 900, 30),
                $"FIELD OF VIEW  {Mathf.RoundToInt(fov)}°   ·   ROLL  {Mathf.RoundToInt(roll)}°",
                NeonGui.Derive(help, 0, TextAnchor.UpperLeft), dim);

            var bar = new Rect(0, 980, w, 70);
            NeonGui.Box(bar, new Color(0.01f, 0f, 0.03f, 0.6f));
            string lines = InputPrompts.Either(
                "WASD  MOVE   ·   Q E  DOWN / UP   ·   ARROWS OR RIGHT MOUSE  LOOK   ·   Z X  ROLL   ·   - =  ZOOM   ·   SHIFT  FAST",
                $"{InputPrompts.Stick}  MOVE   ·   {InputPrompts.Triggers}  DOWN / UP   ·   RIGHT STICK  LOOK   ·   D-PAD  ROLL / ZOOM");
            NeonGui.Text(new Rect(0, bar.y + 6, w, 28), lines, help, dim);
            lines = InputPrompts.Either(
                "ENTER  TAKE PHOTO   ·   R  RESET VIEW   ·   H  HIDE HELP   ·   ESC  BACK",
                $"{InputPrompts.Confirm}  TAKE PHOTO   ·   {InputPrompts.Camera}  RESET VIEW   ·   {InputPrompts.Respawn}  HIDE HELP   ·   {InputPrompts.Back}  BACK");
            NeonGui.Text(new Rect(0, bar.y + 36, w, 28), lines, help, Color.white);
        }
    }
}

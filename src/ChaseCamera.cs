using UnityEngine;

using UnityEngine.Rendering;



namespace ZalveZo
{

/// <summary>

/// Behind the craft, above it as a drone, or in its cockpit. Up is whatever is underneath the craft right now,

/// smoothed, so the camera follows the track round loops and banks instead of snapping to world-up, and it rolls

/// with the steering.

/// </summary>

public class ChaseCamera : MonoBehaviour

{

    static float SpeedZoom => GameSettings.Current.SpeedZoom ? 1f : 0f;
    public static readonly Vector3 CockpitEye = new Vector3(0f, 1.3f, -0.55f);   // the pilot's head, roughly: up and a little back from the hull's middle

    /// <summary>Where the second splitscreen craft's eye sits: its own setting, which is independent of the first craft's choice.</summary>
    public static RaceView SecondView = RaceView.Chase;
    static readonly bool ForceCockpit = DevArgs.Has("-neonCockpit");   // -neonCockpit puts every race in the cockpit



    public HoverCraft Target;

    public int Seat;                         // in splitscreen, which craft this one watches and by which keys the view changes

    public TrackSpline Track;                // for telling when the craft is inside a tube; unset means never



    public float Distance = 7.5f;

    public float Height = 2.3f;

    public float BaseFov = 66f;

    public float MaxFov = 92f;

    public float DroneDistance = 13f;

    public float DroneHeight = 6.5f;

    public float DroneBaseFov = 60f;

    public float DroneMaxFov = 80f;

    public float CockpitBaseFov = 74f;

    public float CockpitMaxFov = 98f;



    /// <summary>

    /// Weighted by the craft's boost. An unset slot lights nothing.

    /// </summary>

    public UnityEngine.Rendering.Volume BoostVolume;



    Camera cam;
    Vector3 velocity;

    Vector3 smoothUp = Vector3.up;

    float shake, fovKick, drone, enclosed;

    bool inCockpit;

    float near;

    public float NearPlane => near;



    void Awake()

    {

        cam = GetComponent<Camera>();

        near = cam.nearClipPlane;   // kept for leaving the cockpit, which uses a closer one

    }



    RaceView View => Seat == 0 ? GameSettings.Current.RaceCamera : SecondView;

    bool Human => Target.Input is PlayerCraftInput || (SplitScreen.Active && Target.Input is CooldownDriver cd && cd.Player);

    bool WantsDrone => !ForceCockpit && (Human || DroneTest.Running) && View == RaceView.Drone;

    bool WantsCockpit => ForceCockpit || (Human || DroneTest.Running) && View == RaceView.Cockpit;

    float DroneBlend => Mathf.SmoothStep(0f, 1f, drone) * (1f - Mathf.SmoothStep(0f, 1f, enclosed));



    bool InTube()

    {

        if (Track == null) return false;

        trackHint = Track.ClosestIndex(Target.transform.position, trackHint, 50);

        return DroneCamera.Enclosed(Track, Track[trackHint].Distance);

    }



    public float RestFov => (WantsCockpit ? CockpitBaseFov : Mathf.Lerp(BaseFov, DroneBaseFov, DroneBlend))

        + GameSettings.Current.FovOffset;



    public void AttachTo(HoverCraft craft)

    {

        if (Target != null) Target.Impact -= Knocked;

        Target = craft;

        Target.Impact += Knocked;

        Snap();

    }



    /// <summary>

    /// A hit shakes the camera in proportion to its strength.

    /// </summary>

    void Knocked(float strength, Vector3 _) => shake = Mathf.Min(1.2f, shake + strength / 30f);



    void OnDestroy()

    {

        if (Target != null) Target.Impact -= Knocked;

    }



    /// <summary>

    /// Teleport the camera to where it should be, for after a level load rather than a frame of smoothing.

    /// </summary>

    public void Snap()

    {

        if (Target == null) return;

        smoothUp = Target.SurfaceUp;

        drone = WantsDrone ? 1f : 0f;

        enclosed = InTube() ? 1f : 0f;

        reach = 1f;                                 // start roomy: the keep-clear below settles it

        transform.position = DesiredPosition(0f);

        if (drone > 0f) transform.position = DroneCamera.Keep(Anchor, transform.position, ref reach, 0f);

        transform.rotation = Quaternion.LookRotation(LookPoint() - transform.position, smoothUp);

        inCockpit = WantsCockpit;

        cam.nearClipPlane = inCockpit ? 0.08f : near;

        if (!inCockpit) return;

        CockpitPose(Target, smoothUp, out var pos, out var rot);

        transform.SetPositionAndRotation(pos, rot);

    }



    /// <summary>The aspect ratio the fields of view are tuned for.</summary>

    const float widest = 16f / 9f;



    /// <summary>

    /// The vertical field of view needed to see at least as much horizontally as one at <paramref name="fov"/>

    /// sees at 16:9: Unity keeps that vertically, so on anything narrower than that ratio - splitscreen halves

    /// and the like - the craft ahead was simply off one side.

    /// </summary>

    float Fit(float fov)

    {

        if (cam.rect.height > 0.99f) return fov;

        var wider = Mathf.Max(1f, Mathf.Sqrt(widest / Mathf.Max(cam.aspect, 0.1f)));

        return 2f * Mathf.Atan(Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * wider) * Mathf.Rad2Deg;

    }



    void Cockpit(float dt, float speedFrac)

    {

        CockpitPose(Target, smoothUp, out var pos, out var rot);

        transform.SetPositionAndRotation(pos, rot * Shake(dt, 0.7f, 0f, speedFrac * speedFrac * 0.2f));

        cam.nearClipPlane = 0.08f;

        fovKick = Mathf.Lerp(fovKick, Target.BoostBlend * 10f, 1f - Mathf.Exp(-5f * dt));

        cam.fieldOfView = Fit(Mathf.Lerp(CockpitBaseFov, CockpitMaxFov, speedFrac * SpeedZoom) + fovKick * SpeedZoom

            + GameSettings.Current.FovOffset);

        if (BoostVolume != null) BoostVolume.weight = Target.BoostBlend;

    }



    /// <summary>

    /// Rattle on top of a pose: hit shake (which fades on its own), a roll, and a rumble passed in by the

    /// caller. All of it is off when camera shake is switched off in the settings.

    /// </summary>

    Quaternion Shake(float dt, float scale, float roll, float rumble)

    {

        shake = Mathf.MoveTowards(shake, 0f, dt * 1.6f);

        scale *= GameSettings.Current.CameraShake ? 1f : 0f;

        float t = Time.time * 28f, s = shake * scale;

        var q = Quaternion.Euler((Mathf.PerlinNoise(t, 0f) - 0.5f) * s * 4f, (Mathf.PerlinNoise(0f, t) - 0.5f) * s * 4f,

            roll + (Mathf.PerlinNoise(t, t) - 0.5f) * s * 3f);

        rumble *= scale;

        return q * Quaternion.Euler((Mathf.PerlinNoise(t * 0.5f, 3f) - 0.5f) * rumble, (Mathf.PerlinNoise(5f, t * 0.5f) - 0.5f) * rumble, 0f);

    }



    /// <summary>Where the driver's head is, and which way their head points, on the given craft.</summary>

    public static void CockpitPose(HoverCraft craft, Vector3 up, out Vector3 pos, out Quaternion rot)

    {

        var v = craft.Visual != null ? craft.Visual.transform : craft.transform;

        pos = v.TransformPoint(CockpitEye);

        rot = Quaternion.LookRotation(v.forward, Vector3.Slerp(up, v.up, 0.5f));   // up halfway between the surface's and the hull's

    }



    Vector3 DesiredPosition(float speedFrac)

    {

        var t = Target.transform;

        var flat = Vector3.ProjectOnPlane(t.forward, smoothUp).normalized;

        float blend = DroneBlend;

        float dist = Mathf.Lerp(Mathf.Lerp(Distance, Distance + 2.2f, speedFrac), Mathf.Lerp(DroneDistance, DroneDistance + 3f, speedFrac), blend)

                     - Target.BoostBlend * 1.2f;

        return t.position - flat * dist + smoothUp * Mathf.Lerp(Height, DroneHeight, blend);

    }



    Vector3 LookPoint()

    {

        var t = Target.transform;

        float blend = DroneBlend;

        return t.position + t.forward * Mathf.Lerp(9f, 16f, blend) + smoothUp * Mathf.Lerp(0.8f, 0f, blend);

    }



    /// <summary>The point the drone camera keeps its distance from: the hull, a little clear of its surface.</summary>

    Vector3 Anchor => Target.transform.position + smoothUp * 1.2f;



    readonly RaycastHit[] hits = new RaycastHit[8];

    float reach = 1f;

    int trackHint = -1;               // where on the spline Target is, carried to the next frame



    /// <summary>

    /// No other craft may stand between the camera and its own craft: a craft in that gap would fill the

    /// screen. Pulls the camera in along the line from the hull, only as far as the nearest other craft

    /// in the way.

    /// </summary>

    Vector3 AvoidOtherCraft(Vector3 camPos)

    {

        var origin = Target.transform.position + smoothUp * 1.2f;   // the hull's middle, not its feet

        var flat = camPos - origin;

        float full = flat.magnitude;

        if (full < 0.01f) return camPos;

        flat /= full;

        int n = Physics.SphereCastNonAlloc(origin, 0.5f, flat, hits, full, ~0, QueryTriggerInteraction.Ignore);

        float clear = full;

        for (int i = 0; i < n; i++)

        {

            var other = hits[i].collider.GetComponentInParent<HoverCraft>();

            if (other != null && other != Target) clear = Mathf.Min(clear, hits[i].distance);  // nearest other craft in the way

        }

        if (clear >= full) return camPos;

        return origin + flat * Mathf.Max(clear - 0.3f, 1.5f);   // 30cm short of contact, never closer than 1.5m

    }



    void LateUpdate()

    {

        if (Target == null) return;

        float dt = Time.deltaTime;

        float speedFrac = Mathf.Clamp01(Target.ForwardSpeed / Target.BoostMaxSpeed);

        smoothUp = Vector3.Slerp(smoothUp, Target.SurfaceUp, 1f - Mathf.Exp(-4f * dt)).normalized;

        if (PlayerCraftInput.CameraPressedBy(Seat) && !PauseMenu.Paused && cam.enabled && Human)

        {

            if (Seat == 0) { var s = GameSettings.Current; s.RaceCamera = (RaceView)(((int)s.RaceCamera + 1) % 3); s.Save(); }

            else SecondView = (RaceView)(((int)SecondView + 1) % 3);

            MenuSounds.Play(MenuSound.Change);

        }

        if (WantsCockpit) { inCockpit = true; Cockpit(dt, speedFrac); return; }

        if (inCockpit) { Snap(); velocity = Vector3.zero; }   // coming out: a SmoothDamp chasing a seated position reads as whiplash

        drone = Mathf.MoveTowards(drone, WantsDrone ? 1f : 0f, dt * 2f);

        enclosed = drone > 0f ? Mathf.MoveTowards(enclosed, InTube() ? 1f : 0f, dt * 1.5f) : 0f;

        float blend = DroneBlend;

        var desired = DesiredPosition(speedFrac);

        transform.position = Vector3.SmoothDamp(transform.position, desired, ref velocity, 0.06f, float.PositiveInfinity, dt);

        transform.position = AvoidOtherCraft(transform.position);

        if (blend > 0.01f) transform.position = DroneCamera.Keep(Anchor, transform.position, ref reach, dt);

        else reach = 1f;

        var look = Quaternion.LookRotation(LookPoint() - transform.position, smoothUp);

        float roll = -Target.LastControls.Steer * Mathf.Lerp(2.5f, 1.2f, blend);

        transform.rotation = look * Shake(dt, Mathf.Lerp(1f, 0.4f, blend), roll, speedFrac * speedFrac * 0.15f);

        fovKick = Mathf.Lerp(fovKick, Target.BoostBlend * 8f, 1f - Mathf.Exp(-5f * dt));

        cam.fieldOfView = Fit(Mathf.Lerp(RestFov, Mathf.Lerp(MaxFov, DroneMaxFov, blend) + GameSettings.Current.FovOffset,

            speedFrac * SpeedZoom) + fovKick * SpeedZoom);

        if (BoostVolume != null) BoostVolume.weight = Target.BoostBlend;

    }

}

}

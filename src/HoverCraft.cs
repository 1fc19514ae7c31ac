using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo {
    /// <summary>The hover racer. One Rigidbody is held above the track by a spring probed at four
    /// corners, so "up" is the surface under the craft, tube walls included, rather than world up.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public class HoverCraft : MonoBehaviour {
        public const float LooseReach = 1.9f;
        public const float LoosePullDown = 8f;
        public const float LooseTrackGravity = 20f;

        [Header("Hover")]
        public float HoverHeight = 1.5f;
        public float SpringStrength = 70f;
        public float SpringDamping = 10f;
        public float TrackGravity = 28f;
        public float AirGravity = 32f;
        public float GroundReach = 3.5f;
        public float MaxPullDown = 60f;

        [Header("Drive")]
        public float Thrust = 42f;
        public float MaxSpeed = 95f;
        public float BoostThrust = 34f;
        public float BoostMaxSpeed = 128f;
        public float BrakeDecel = 50f;
        public float TurnRate = 1.75f; // rad/s
        public float AirbrakeTurn = 1.35f;
        public float Grip = 5f;
        public float DriftGrip = 1.1f;   // lateral grip while an airbrake is held

        [Header("Surface")]
        public float SlopeGravity;
        public float SurfaceGrip { get; set; } = 1f;
        public float SurfaceSpeed { get; set; } = 1f;   // multiplier on the top speed
        public Vector3 GravityDir { get; set; } = Vector3.down;
        public Vector3 TrackUp { get; set; } = Vector3.up;

        [Header("Boost")]
        public float BoostDrain = 0.28f;
        public float BoostRegen = 0.04f;

        public ICraftInput Input;

        /// <summary>While set, the probes reach no further than LooseReach, and the spring's
        /// pull-down and the track gravity are capped at LoosePullDown and LooseTrackGravity.</summary>
        public bool LooseHold { get; set; }

        /// <summary>While set, the probes reach further, the spring pulls down harder, the craft
        /// settles and turns faster, and wall contacts keep the speed along the track.</summary>
        public bool DeckHold { get; set; }

        /// <summary>The track direction and bend strength on the decks: the bend pushes the craft
        /// along TrackUp in proportion to the square of its speed along TrackForward.</summary>
        public Vector3 TrackForward { get; set; }
        public float SurfaceBend { get; set; }
        public Transform Visual { get; set; }

        public bool Boosting { get; private set; }
        public bool Grounded { get; private set; }
        public float Speed => rb.linearVelocity.magnitude;
        public float ForwardSpeed { get; private set; }
        public float BoostEnergy { get; set; } = 0.5f;
        public CraftControls LastControls { get; private set; }
        public Rigidbody Body => rb;
        public Vector3 SurfaceUp { get; private set; } = Vector3.up;
        public float BoostBlend { get; private set; }
        public float AirTime => airTime;
        public float LastScrape { get; private set; } = -1f;   // Time of the last wall scrape
        public event Action<float, Vector3> Impact; // closing speed, contact point (for the sound)

        public bool ControlsLocked = true;
        public string DisplayName = "Racer";
        public Color AccentColor = Color.cyan;

        Rigidbody rb;
        int trackMask;
        float padBoostTimer;
        float airTime;
        Vector3 preStep; //!< velocity before this step
        string lastContacts; static readonly bool LogHits = DevArgs.Has("-neonLogHits");
        float lastSpeed;

        /// <summary>
        /// The probes sit at the four corners, 0.9 m to each side and 1.9 m fore and aft in local
        /// space.
        /// </summary>
        static readonly Vector3[] ProbeOffsets = {
            new Vector3(-0.9f, 0f, 1.9f), new Vector3(0.9f, 0f, 1.9f),
            new Vector3(-0.9f, 0f, -1.9f), new Vector3(0.9f, 0f, -1.9f),
        };

        public void ShowRecorded(float speed, float boostBlend, CraftControls controls, bool grounded) {
            ForwardSpeed = speed;
            BoostBlend = boostBlend;
            // Boosting is derived from the blend and is on above one half.
            Boosting = boostBlend > 0.5f;
            LastControls = controls;
            Grounded = grounded;
        }

        void Awake() {
            rb = GetComponent<Rigidbody>();
            // The craft applies its own gravity, along GravityDir or toward the surface, so the
            // engine's gravity is off.
            rb.useGravity = false;
            rb.mass = 1f;
            rb.linearDamping = 0f;
            rb.angularDamping = 5.0f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.maxLinearVelocity = 200f;
            int layer = LayerMask.NameToLayer("Track");
            // Without a "Track" layer the probes hit every layer except layer 2.
            trackMask = layer >= 0 ? 1 << layer : ~(1 << 2); // everything but Ignore Raycast
        }

        public void TriggerBoostPad() {
            // A pad boost lasts 1.3 s and adds 0.12 energy, capped at a full bar.
            padBoostTimer = 1.3f;
            BoostEnergy = Mathf.Min(1f, BoostEnergy + 0.12f);
        }

        public void Teleport(Vector3 position, Quaternion rotation) {
            rb.position = position;
            rb.rotation = rotation;
            // The transform is set too, so it does not keep the old pose until the next physics
            // step.
            transform.SetPositionAndRotation(position, rotation);
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        void FixedUpdate() {
            if (LogHits) {
                // Report the speed lost over the previous step along with what the craft touched.
                LateFixedLog();
            }
            // Collision callbacks run after the physics step, so WallResponse compares against
            // this velocity from before this step's forces and contacts.
            preStep = rb.linearVelocity;
            float dt = Time.fixedDeltaTime;
            // Locked controls or no input source give all-zero controls, and the hover still runs.
            CraftControls controls = ControlsLocked || Input == null ? default : Input.Read(this);
            LastControls = controls;

            // --- Surface normal, combining all the probes --------------------------------------
            Vector3 up = transform.up;
            Vector3 normalSum = Vector3.zero;
            float heightSum = 0f;
            int hits = 0;
            // Deck hold reaches further down; loose hold reaches no further than LooseReach
            float reach = DeckHold ? 3.5f : LooseHold ? Mathf.Min(GroundReach, LooseReach) : GroundReach;
            foreach (var local in ProbeOffsets) {
                // Rays start 1 m above the probe point so a corner that has sunk into the surface
                // still hits. Subtracting that metre gives a height that can be negative. With the
                // defaults the ray is 1.5 × 3.5 + 1 = 6.25 m long.
                Vector3 origin = transform.TransformPoint(local) + up * 1.0f;
                if (Physics.Raycast(origin, -up, out var hit, HoverHeight * reach + 1.0f, trackMask, QueryTriggerInteraction.Ignore)) {
                    normalSum += hit.normal;
                    heightSum += (hit.distance - 1.0f);
                    hits++;
                }
            }
            // A single corner over the track, such as one hanging off an edge, counts as airborne.
            Grounded = hits >= 2;

            // --- Hover spring (acceleration mode, independent of mass) -------------------------
            Vector3 normal;
            if (Grounded) {
                airTime = 0f;
                normal = normalSum.normalized;
                float avgHeight = heightSum / hits;
                float normalVel = Vector3.Dot(rb.linearVelocity, normal);
                // Track gravity below always pulls toward the surface, so the craft rests under
                // HoverHeight. With the defaults, 70 × (1.5 − h) = 28 gives h = 1.1 m.
                float upForce = SpringStrength * (HoverHeight - avgHeight) - SpringDamping * normalVel;
                float pull = LooseHold ? Mathf.Min(MaxPullDown, LoosePullDown) : MaxPullDown;
                float g = LooseHold ? Mathf.Min(TrackGravity, LooseTrackGravity) : TrackGravity;
                // Deck hold ignores MaxPullDown and LooseHold and allows 60 m/s² downward. The
                // upward push is capped at 160 m/s² in every mode.
                rb.AddForce(normal * Mathf.Clamp(upForce, DeckHold ? -60f : -pull, 160f), ForceMode.Acceleration);
                rb.AddForce(-normal * (DeckHold ? Mathf.Max(g, 28f) : g), ForceMode.Acceleration);
                if (DeckHold && SurfaceBend > 0f) {
                    // Push along the track's up in proportion to the squared speed along the track
                    float lat = Vector3.Dot(rb.linearVelocity, TrackForward);
                    // For example, SurfaceBend 0.02 at 100 m/s along the track gives 200 m/s²,
                    // capped at 400.
                    rb.AddForce(TrackUp * Mathf.Min(SurfaceBend * lat * lat, 400f), ForceMode.Acceleration);
                }
                if (SlopeGravity > 0f && !ControlsLocked) {
                    // Gravity's component along the floor, so slopes speed the craft up or slow it down
                    rb.AddForce(Vector3.ProjectOnPlane(GravityDir, normal) * SlopeGravity, ForceMode.Acceleration);
                }
            } else {
                airTime += dt;
                // In the air, ease the craft's sense of up back toward the opposite of gravity
                normal = Vector3.Slerp(SurfaceUp, -GravityDir, 1f - Mathf.Exp(-2f * dt));
                rb.AddForce(GravityDir * AirGravity, ForceMode.Acceleration);
            }
            // Smooth the surface normal, faster on the decks
            SurfaceUp = Vector3.Slerp(SurfaceUp, normal, 1f - Mathf.Exp(-(DeckHold ? 30f : 14f) * dt)).normalized;

            // --- Drive --------------------------------------------------------------------------
            float speed01 = Mathf.Clamp01(ForwardSpeed / MaxSpeed);
            // Airbrakes add yaw that grows with speed; holding both cancels it out
            float pivot = controls.AirbrakeRight - controls.AirbrakeLeft;
            // Full steer turns at 1.75 × 1.25 ≈ 2.19 rad/s at rest and at 1.75 × 0.85 ≈ 1.49 rad/s
            // at MaxSpeed.
            float yawRate = controls.Steer * TurnRate * Mathf.Lerp(1.25f, 0.85f, speed01) + pivot * AirbrakeTurn * speed01;
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, SurfaceUp).normalized;
            // Turn the heading by this step's yaw
            fwd = Quaternion.AngleAxis(yawRate * Mathf.Rad2Deg * dt, SurfaceUp) * fwd;
            var surfaceRot = Quaternion.LookRotation(fwd, SurfaceUp);
            // Turn the body toward it, harder on the decks
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, surfaceRot, 1f - Mathf.Exp(-(DeckHold ? 36f : 18f) * dt)));
            // Rotation is driven directly, so no spin is kept
            rb.angularVelocity = Vector3.zero;

            if (padBoostTimer > 0f) padBoostTimer -= dt;
            // A held boost needs the ground and more than 0.02 energy. A pad boost also counts in
            // the air.
            bool wantBoost = controls.Boost && BoostEnergy > 0.02f && Grounded;
            Boosting = padBoostTimer > 0f || wantBoost;
            // Energy drains only for a held boost with no pad boost running, so pad boosts cost
            // nothing, and every other step regenerates. With the defaults a full bar lasts about
            // 3.6 s and refills from empty in 25 s.
            if (wantBoost && padBoostTimer <= 0f) BoostEnergy = Mathf.Max(0f, BoostEnergy - BoostDrain * dt);
            else BoostEnergy = Mathf.Min(1f, BoostEnergy + BoostRegen * dt);
            // The blend rises to full in 0.25 s and falls back in about 0.67 s.
            BoostBlend = Mathf.MoveTowards(BoostBlend, Boosting ? 1f : 0f, dt * (Boosting ? 4f : 1.5f));

            Vector3 planarVel = Vector3.ProjectOnPlane(rb.linearVelocity, SurfaceUp);
            ForwardSpeed = Vector3.Dot(planarVel, fwd);
            Vector3 lateral = planarVel - fwd * ForwardSpeed;
            float gripNow = Mathf.Lerp(Grip, DriftGrip, Mathf.Max(controls.AirbrakeLeft, controls.AirbrakeRight)) * SurfaceGrip;
            if (!Grounded) gripNow *= 0.15f;
            // Sideways speed decays exponentially, whatever the step length. At grip 5 and 0.02 s
            // steps, about 9.5% goes each step. In the air the grip falls to 15%.
            Vector3 sideImpulse = lateral * (1f - Mathf.Exp(-gripNow * dt));
            rb.AddForce(-sideImpulse, ForceMode.VelocityChange);
            // Part of the removed sideways speed is returned along the new heading
            if (ForwardSpeed > 5f) rb.AddForce(fwd * (sideImpulse.magnitude * 0.55f), ForceMode.VelocityChange);

            // Drag grows with the square of the speed, so thrust levels off at the cap
            float maxV = (Boosting ? BoostMaxSpeed : MaxSpeed) * SurfaceSpeed;
            float thrust = Thrust + (Boosting ? BoostThrust : 0f);
            // k makes the drag equal full thrust exactly at maxV, so full throttle levels off
            // there. With Thrust 42 and MaxSpeed 95, k ≈ 0.00465 and the drag at 50 m/s is about
            // 11.6 m/s². Abs keeps the drag opposing travel when moving backward.
            float k = thrust / (maxV * maxV);
            float accel = controls.Throttle * thrust - k * ForwardSpeed * Mathf.Abs(ForwardSpeed);
            // Coasting drag takes 8% of the forward speed per second.
            if (controls.Throttle < 0.05f) accel -= ForwardSpeed * 0.08f; // just coasting, gently
            if (controls.Brake > 0.05f) {
                // Above 2 m/s the brake only slows the craft. At or below it the whole
                // acceleration is replaced, so throttle and coasting drag are ignored and the
                // craft reverses. With six times the drag, reverse levels off near sqrt(14 /
                // (6k)), about 22 m/s with the default values.
                if (ForwardSpeed > 2f) accel -= controls.Brake * BrakeDecel;
                else accel = -controls.Brake * 14f - k * ForwardSpeed * Mathf.Abs(ForwardSpeed) * 6f; // reverse eases off under its own steeper drag
            }
            // Airbraking scrubs speed in proportion to the forward speed
            accel -= (controls.AirbrakeLeft + controls.AirbrakeRight) * ForwardSpeed * 0.06f;
            if (!Grounded) accel *= 0.25f; // a hover bike drifts in the air, it does not power there
            rb.AddForce(fwd * accel, ForceMode.Acceleration);

        }

        // Walls on the decks: keep the speed along the track that the craft had before this step,
        // scaled down on a hard hit by how fast it was closing on the wall. Returns false when the
        // contact is not such a wall, so the ordinary handling applies.
        bool WallResponse(Collision collision, bool enter) {
            // This applies only on the decks, and only to colliders whose name starts with "Wall".
            if (!DeckHold || collision.contactCount == 0 || !collision.collider.name.StartsWith("Wall")) return false;
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++) mean += collision.GetContact(i).normal;
            // The direction along the track, from the deck or else from the velocity before the step
            Vector3 forward = TrackForward.sqrMagnitude > .5f ? TrackForward : preStep;
            Vector3 along = Vector3.ProjectOnPlane(forward, SurfaceUp);
            if (along.sqrMagnitude < 1e-4f) return false;
            along.Normalize();
            // Point along the way the craft was travelling, so the wanted speed below is never
            // negative.
            if (Vector3.Dot(preStep, along) < 0f) along = -along;
            // The wall's normal across the track
            Vector3 lateral = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(mean, SurfaceUp), along);
            if (lateral.sqrMagnitude < 1e-4f) return false;
            lateral.Normalize();
            // Only what is closing on the wall counts
            float close = Mathf.Max(0f, -Vector3.Dot(preStep, lateral));
            // A hard hit keeps between 97% and 70% of the speed along the track
            float keep = enter && close > 4f ? Mathf.Lerp(0.97f, 0.7f, Mathf.InverseLerp(4f, 40f, close)) : 1f;
            float wanted = Vector3.Dot(preStep, along) * keep;
            float now = Vector3.Dot(rb.linearVelocity, along);
            if (LogHits && wanted - now > 20f)
                Debug.Log($"[ZalveZo] Wall {collision.collider.name} {(enter ? "enter" : "stay")}: along {wanted:F0} m/s wanted, {now:F0} after the step; pre {preStep}, now {rb.linearVelocity}, lat {lateral}, contacts {collision.contactCount}");
            // Only give speed back, never take it away or push a reversing craft forward
            if (now < wanted && now >= 0f) rb.linearVelocity += along * (wanted - now);
            if (enter && close > 4f) { Impact?.Invoke(close, collision.GetContact(0).point);
                if (LogHits) Debug.Log($"[ZalveZo] Hit {DisplayName}: {collision.collider.name} at {collision.GetContact(0).point}, {close:F0} m/s into it"); }
            return true;
        }

        void OnCollisionEnter(Collision collision) {
            if (WallResponse(collision, true)) return;
            // Other contacts: slow the craft by how hard it hit.
            float closing = 0f;
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++) {
                var c = collision.GetContact(i);
                normal += c.normal;
            }
            // With no contacts the normal stays zero, closing is 0 and nothing below runs.
            normal.Normalize();
            // The absolute value makes the result independent of the normal's sign.
            closing = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));
            if (closing > 4f) {
                // The whole velocity is scaled, not just the part into the contact: closing at 22
                // m/s keeps 83.5%.
                rb.linearVelocity *= Mathf.Lerp(0.97f, 0.7f, Mathf.InverseLerp(4f, 40f, closing));
                Impact?.Invoke(closing, collision.GetContact(0).point);
                if (LogHits) {
                    var p = collision.GetContact(0).point;
                    // Report which mesh segment was hit, four triangles to a segment.
                    string seg = collision.collider.Raycast(new Ray(transform.position, (p - transform.position).normalized), out var rh, 30f) ? $", segment {rh.triangleIndex / 4}" : "";
                    Debug.Log($"[ZalveZo] Hit {DisplayName}: {collision.collider.name} at {p}, {closing:F0} m/s{seg}");
                }
            }
        }

        /// <summary>The craft scraping along a contact: records the time and pushes it gently
        /// away from the contact, across the surface.</summary>
        void OnCollisionStay(Collision collision) {
            if (LogHits && collision.contactCount > 0) {
                var p = collision.GetContact(0);
                lastContacts = (lastContacts == null ? "" : lastContacts + "; ") + $"{collision.collider.name} at {p.point} normal {p.normal} up {SurfaceUp}";
            }
            // Its result is not used, so deck walls also get the scrape push below.
            WallResponse(collision, false);
            if (collision.contactCount == 0) return;
            Vector3 n = Vector3.ProjectOnPlane(collision.GetContact(0).normal, SurfaceUp);
            // Skips contacts whose normal lies within 30° of SurfaceUp, that is floor and ceiling
            // rather than wall.
            if (n.sqrMagnitude < 0.25f) return;
            LastScrape = Time.time;
            rb.AddForce(n.normalized * 6f, ForceMode.Acceleration); // break mutual adhesion
        }

        /// <summary>Logs a large loss of forward speed over the previous step together with the
        /// contacts recorded during it, then starts a new record.</summary>
        void LateFixedLog() {
            float v = ForwardSpeed;
            if (lastSpeed - v > 25f && lastContacts != null) Debug.Log($"[ZalveZo] Lost {(lastSpeed - v) * 3.6f:F0} km/h in a step, {DisplayName} touching {lastContacts}");
            lastSpeed = v;
            lastContacts = null;
        }
    }
}

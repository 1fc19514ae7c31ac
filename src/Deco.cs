using UnityEngine;

namespace ZalveZo
{
    /// <summary>Constant-speed rotation about a local axis.</summary>
    public class Spinner : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float DegreesPerSecond = 10f;

        void Update() => transform.Rotate(Axis, DegreesPerSecond * Time.deltaTime);
    }

    /// <summary>Marquee chase: advances which sub-group renderers are visible over time.</summary>
    public class ChaseLights : MonoBehaviour
    {
        public Renderer[] Groups;
        public float Step = 0.06f;
        public int Run = 3;

        void Update()
        {
            var head = (int)(Time.time / Step) % Groups.Length;
            // Adding Groups.Length keeps the difference non-negative, so each renderer lit is at
            // most Run-1 steps behind head, wrapping around; e.g. 8 groups, head 1, Run 3 lights
            // 1, 0 and 7.
            for (var i = 0; i < Groups.Length; i++) Groups[i].enabled = (head - i + Groups.Length) % Groups.Length < Run;
        }
    }

    /// <summary>Moves from one point to another at constant speed, wrapping back to the start, facing from From towards To.</summary>
    public class Hauler : MonoBehaviour
    {
        public Vector3 From, To;
        public float Speed = 25f;
        public float Phase;

        void Update()
        {
            // Phase is a fraction of one trip, not seconds.
            var t = Mathf.Repeat(Time.time * Speed / (To - From).magnitude + Phase, 1f);
            transform.SetPositionAndRotation(Vector3.Lerp(From, To, t), Quaternion.LookRotation(To - From, Vector3.up));
        }
    }
}

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Walks a polyline at a steady speed, out to its end and back again, facing the way it
    /// goes. Phase is where in the round trip it starts, as a fraction of it.
    /// </summary>
    public class PathRunner : MonoBehaviour
    {
        public Vector3[] Points;
        public float Speed = 1f;
        public float Phase;

        float[] dist;

        void Start()
        {
            dist = new float[Points.Length];
            for (int i = 1; i < Points.Length; i++)
                dist[i] = dist[i - 1] + (Points[i] - Points[i - 1]).magnitude;
            Update();
        }

        void Update()
        {
            if (dist == null || Points.Length < 2) return;
            float length = dist[dist.Length - 1];
            if (length <= 0f) return;
            float s = Mathf.Repeat(Phase * 2f * length + Time.time * Speed, 2f * length);
            bool back = s > length;
            if (back) s = 2f * length - s;
            int i = 1;
            while (i < dist.Length - 1 && dist[i] < s) i++;
            Vector3 a = Points[i - 1], b = Points[i];
            Vector3 pos = Vector3.Lerp(a, b, Mathf.InverseLerp(dist[i - 1], dist[i], s));
            Vector3 dir = back ? a - b : b - a;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-6f)
                transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
            else
                transform.position = pos;
        }
    }
}

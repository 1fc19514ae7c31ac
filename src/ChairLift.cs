using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A chairlift's haul rope: a closed loop of points, up the line and back down the other
    /// side, with its chairs riding round it at Speed metres a second.
    /// </summary>
    public class ChairLift : MonoBehaviour
    {
        public Vector3[] Path;
        public float Speed = 5f;
        public Transform[] Chairs;

        float[] dist;

        void Start()
        {
            dist = new float[Path.Length + 1];
            for (int i = 1; i <= Path.Length; i++)
                dist[i] = dist[i - 1] + (Path[i % Path.Length] - Path[i - 1]).magnitude;
            Update();
        }

        void Update()
        {
            if (dist == null || Chairs == null || Chairs.Length == 0) return;
            float loop = dist[Path.Length];
            for (int c = 0; c < Chairs.Length; c++)
            {
                float s = Mathf.Repeat(c * loop / Chairs.Length + Time.time * Speed, loop);
                int i = 0;
                while (i < Path.Length - 1 && dist[i + 1] <= s) i++;
                Vector3 a = Path[i], b = Path[(i + 1) % Path.Length];
                Vector3 dir = b - a;
                dir.y = 0f;
                Vector3 pos = Vector3.Lerp(a, b, Mathf.InverseLerp(dist[i], dist[i + 1], s));
                Chairs[c].SetPositionAndRotation(pos, dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir, Vector3.up) : Quaternion.identity);
            }
        }
    }
}

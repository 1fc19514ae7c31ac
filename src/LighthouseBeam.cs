using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// The lighthouse lamp's sweep: two narrow volumetric spot beams back to back, just
    /// below the horizon, turning round the tower.
    /// </summary>
    public class LighthouseBeam : MonoBehaviour
    {
        public float DegreesPerSecond = 36f;
        public float Range = 900f;
        public Color Colour = new Color(1f, 0.95f, 0.82f);

        void Start()
        {
            for (int k = 0; k < 2; k++)
            {
                var go = new GameObject(k == 0 ? "Beam" : "BeamBack");
                go.transform.SetParent(transform, false);
                go.transform.localRotation = Quaternion.Euler(4f, k * 180f, 0f);
                var spot = go.AddComponent<Light>();
                var hd = go.GetOrAdd<HDAdditionalLightData>();
                spot.type = LightType.Spot;
                spot.spotAngle = 6f;
                spot.innerSpotAngle = 2f;
                spot.color = Colour;
                spot.range = Range;
                spot.shadows = LightShadows.None;
                spot.intensity = 400000f;
                hd.affectsVolumetric = true;
                hd.volumetricDimmer = 4f;   // the beam shows in the sea haze
            }
        }

        void Update() => transform.Rotate(Vector3.up, DegreesPerSecond * Time.deltaTime);
    }
}

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A positional sound in the world: a 3D AudioSource fading linearly from full at near to
    /// silent at far, its volume the sound's level times the effects volume.
    /// </summary>
    public class WorldSound : MonoBehaviour
    {
        /// <summary>The sound's level before the effects volume, 0..1; may change while it plays.</summary>
        public float Level = 1f;

        /// <summary>The AudioSource playing the clip.</summary>
        public AudioSource Source { get; private set; }

        /// <summary>Adds a world sound playing the clip to the object.</summary>
        public static WorldSound Attach(GameObject go, AudioClip clip, float level, float near, float far,
            bool loop = true, bool playOnAwake = true)
        {
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = playOnAwake;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = near;
            source.maxDistance = far;
            source.dopplerLevel = 0f;
            var sound = go.AddComponent<WorldSound>();
            sound.Source = source;
            sound.Level = level;
            sound.Apply();
            // added at run time the source has already woken, so it is started here
            if (playOnAwake && go.activeInHierarchy) source.Play();
            return sound;
        }

        void Update() => Apply();

        void Apply()
        {
            Source.volume = Level * GameSettings.Current.EffectsVolume;
        }
    }
}

/*
 * Plays one of two procedurally generated clips from a random distant position, first at 6 seconds
 * and then every 9 to 23 seconds, through one audio source set up in Start.
 */
using UnityEngine;
using System;

namespace ZalveZo
{
    public class IceBoom : MonoBehaviour
    {
        private AudioSource source;
        private AudioClip[] booms;
        private float next = 6f;
        /// <summary>
        /// The fixed seed repeats the same sequence of delays, positions and pitches on every run.
        /// </summary>
        private readonly System.Random rng = new System.Random(808);

        private void Start()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 0.6f;
            source.minDistance = 60f;
            source.maxDistance = 900f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.priority = 40;
            booms = new[] { ProceduralAudio.Thunder(11), ProceduralAudio.Thunder(12) };
        }

        private void Update()
        {
            if (Time.time < next) return;
            // With NextDouble 0.5 the next boom is 9 + 7 = 16 seconds away.
            next = Time.time + 9f + (float)rng.NextDouble() * 14f;
            // somewhere out in the far distance
            transform.position = new Vector3(100f + (float)rng.NextDouble() * 850f,
                                             0f, 250f + (float)rng.NextDouble() * 450f);
            // Pitch falls between 1.8 and 2.4.
            source.pitch = 1.8f + (float)rng.NextDouble() * 0.6f;
            // Volume follows half the rain volume setting.
            source.PlayOneShot(booms[rng.Next(booms.Length)],
                               0.5f * GameSettings.Current.RainVolume);
        }
    }
}

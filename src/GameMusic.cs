using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    // Music for the current track set: a shuffled playlist, looped and crossfaded track to track,
    // played louder during a race than on the title screen.
    public class GameMusic : MonoBehaviour
    {
        // Loudness every track is brought down to, and the level a race plays at.
        const float TargetDb = -28f;
        const float RaceDb = -19f;
        const float Crossfade = 1.6f;
        const float TitleDelay = 0.6f;

        // Where a track starts, how its loop is cut, how loud it renders.
        class Soundtrack
        {
            public readonly string Resource;
            public readonly float RaceStart;     // into the intro the race skips
            public readonly float LoopStart, LoopEnd;
            public readonly float Gain;
            public AudioClip Clip;

            public Soundtrack(string resource, float raceStart, float loopStart, float loopEnd,
                float loudnessDb)
            {
                Resource = resource;
                RaceStart = raceStart;
                LoopStart = loopStart;
                LoopEnd = loopEnd;
                Gain = Mathf.Min(1f, Mathf.Pow(10f, (TargetDb - loudnessDb) / 20f));
            }
        }

        static Soundtrack[] For(TrackSet set)
        {
            switch (set)
            {
                case TrackSet.OffRoad: return OffRoad;
                case TrackSet.Space: return Space;
                default: return City;
            }
        }

        static readonly Soundtrack[] City =
        {
            new Soundtrack("Music/RapMetal", 8.0f, 0.22f, 139.84f, -14.9f),
            new Soundtrack("Music/RockaMotion", 8.0f, 0.16f, 152.10f, -16.9f),
            new Soundtrack("Music/BusTour", 17.0f, 0.02f, 189.14f, -13.6f),
            new Soundtrack("Music/RockstarTrailer", 0.0f, 0.57f, 127.54f, -11.7f),
        };

        static readonly Soundtrack[] OffRoad =
        {
            new Soundtrack("Music/HeavyMetalGuitar", 0.0f, 0.02f, 98.79f, -11.2f),
            new Soundtrack("Music/CanonRock", 11.0f, 0.14f, 175.56f, -13.3f),
            new Soundtrack("Music/AdrenalineRush", 0.0f, 0.14f, 109.85f, -17.7f),
        };

        static readonly Soundtrack[] Space =
        {
            new Soundtrack("Music/RacingRock", 10.0f, 1.03f, 148.73f, -9.8f),
            new Soundtrack("Music/RunForGlory", 6.0f, 0.02f, 128.92f, -15.5f),
            new Soundtrack("Music/CyberneticOnslaught", 10.0f, 0.02f, 191.76f, -15.8f),
            new Soundtrack("Music/HeavyInstrumental", 14.0f, 0.12f, 240.02f, -17.6f),
        };

        static readonly System.Random pick = new System.Random();

        static GameMusic instance;
        RaceManager race;

        readonly AudioSource[] voices = new AudioSource[2];
        readonly Soundtrack[] playing = new Soundtrack[2];
        readonly bool[] fadesIn = new bool[2];
        int current;

        Soundtrack[] championship; // the running championship's set
        Soundtrack[] playlist;     // what is being played
        int turn;                  // the current entry of playlist
        Soundtrack[] next;         // taking over once this one has faded
        float level = 1f;
        float raceBoost = 1f;     // a race plays louder than the title screen
        float titleTime;
        RacePhase lastPhase;

        Soundtrack Track { get { return playlist[turn]; } }

        public static void Attach(RaceManager race)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("GameMusic");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GameMusic>();
                instance.Setup();
            }

            instance.race = race;
            instance.lastPhase = race.Phase;
            instance.titleTime = 0f;
            Soundtrack[] wanted = For(race.Def.Set);
            if (wanted != instance.championship)
            {
                instance.championship = wanted;
                Soundtrack[] prepared = Prepare(wanted);
                if (prepared.Length == 0) return;
                // With nothing playing the new set takes over at once; otherwise after a fade out.
                if (instance.playlist == null || !instance.AnyPlaying) instance.Use(prepared);
                else instance.next = prepared;
            }
        }

        void Setup()
        {
            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource v = gameObject.AddComponent<AudioSource>();
                v.spatialBlend = 0f;
                v.priority = 0;
                v.ignoreListenerVolume = true; // the volume carries the settings itself
                voices[i] = v;
            }
        }

        // Loads each clip once; a missing file is logged and left out.
        static Soundtrack[] Prepare(Soundtrack[] list)
        {
            List<Soundtrack> ready = new List<Soundtrack>();
            foreach (Soundtrack s in list)
            {
                if (s.Clip == null) s.Clip = Resources.Load<AudioClip>(s.Resource);
                if (s.Clip == null) Debug.LogWarning("[ZalveZo] No music at " + s.Resource);
                else ready.Add(s);
            }
            return ready.ToArray();
        }

        void Use(Soundtrack[] set)
        {
            StopAll();
            playlist = set;
            turn = pick.Next(set.Length);
            level = 1f; // the fade of whatever was playing does not carry into the next set
        }

        void Update()
        {
            if (race == null || PauseMenu.Paused || playlist == null) return;

            RacePhase phase = race.Phase;
            float dt = Time.unscaledDeltaTime;

            if (next != null)
            {
                level = Mathf.MoveTowards(level, 0f, Mathf.Min(dt, 0.1f) * 2f);
                if (level <= 0f) { Use(next); next = null; titleTime = 0f; }
            }
            else if (phase == RacePhase.Title)
            {
                titleTime += dt;
                level = 1f;
                if (titleTime > TitleDelay && !AnyPlaying) Begin(0f);
            }
            else if (phase == RacePhase.Countdown)
            {
                level = Mathf.MoveTowards(level, 0f, dt * 1.5f);
                if (level <= 0f) StopAll();
            }
            else if (lastPhase == RacePhase.Countdown) // the race has just started
            {
                level = 1f;
                Advance();
                Begin(Track.RaceStart);
            }
            else if (!AnyPlaying) // nothing playing: start the current track again
            {
                level = 1f;
                Begin(0f);
            }

            lastPhase = phase;

            Loop();

            GameSettings s = GameSettings.Current;
            // raceBoost eases rather than snapping, except while the music is silent.
            float want = phase == RacePhase.Racing || phase == RacePhase.Countdown
                ? Mathf.Pow(10f, (RaceDb - TargetDb) / 20f) : 1f;
            raceBoost = level <= 0.01f ? want
                : Mathf.MoveTowards(raceBoost, want, dt * 0.5f);
            float envelope = s.MusicVolume * s.MasterVolume * AudioMix.Idle * level * raceBoost;
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i].volume = voices[i].isPlaying ? envelope * playing[i].Gain * Envelope(i) : 0f;
            }
        }

        bool AnyPlaying { get { return voices[0].isPlaying || voices[1].isPlaying; } }

        void Advance()
        {
            turn = (turn + 1) % playlist.Length;
        }

        void Begin(float from)
        {
            StopAll();
            current = 0;
            Play(0, false);
            voices[0].time = Mathf.Min(Track.LoopStart + from, Track.LoopEnd - Crossfade * 2f);
        }

        void StopAll()
        {
            foreach (AudioSource v in voices) v.Stop();
        }

        void Play(int i, bool fadeIn)
        {
            playing[i] = Track;
            voices[i].clip = Track.Clip;
            voices[i].time = Track.LoopStart;
            voices[i].Play();
            fadesIn[i] = fadeIn;
            Debug.Log("[ZalveZo] Music: " + Track.Resource);
        }

        void Loop()
        {
            AudioSource v = voices[current];
            if (v.isPlaying && v.time >= playing[current].LoopEnd - Crossfade)
            {
                int next = 1 - current;
                if (!voices[next].isPlaying)
                {
                    Advance();
                    Play(next, true);
                    current = next;
                }
            }

            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i].isPlaying && voices[i].time >= playing[i].LoopEnd)
                {
                    voices[i].Stop();
                }
            }
        }

        float Envelope(int i)
        {
            float at = voices[i].time;
            float start = playing[i].LoopStart;
            float end = playing[i].LoopEnd;
            float gain = 1f;
            if (fadesIn[i] && at < start + Crossfade)
            {
                gain *= Mathf.Sin(Mathf.Clamp01((at - start) / Crossfade) * Mathf.PI * 0.5f);
            }
            if (at > end - Crossfade)
            {
                gain *= Mathf.Cos(Mathf.Clamp01((at - (end - Crossfade)) / Crossfade) * Mathf.PI * 0.5f);
            }
            return gain;
        }
    }
}

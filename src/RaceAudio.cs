using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The race's sound: an engine on every craft, the start lights and the go,
    /// a jumped start, and for each player the boosts, knocks, wall scrapes,
    /// landings, respawns, laps and the finish; rivals knocking or passing close
    /// by are heard where they are. Also runs the start fade of the mix.
    /// </summary>
    public class RaceAudio : MonoBehaviour
    {
        // A rival passing closer than this, this much faster than the listener, is heard going by
        const float PassDistance = 14f, PassSpeed = 18f;
        // A player's craft is under a gantry this far either side of it, or under whatever solid is this far above
        const float GantryReach = 4f, Overhead = 40f;

        static AudioClip beep, launch, jumpStart, chime, whoosh, impact, boostKick, landing, respawn,
                         passBy, scrape, underpass;

        RaceManager race;
        Transform listener;
        AudioSource cues;        // the lights, laps and the finish, in the head
        AudioSource effects;     // the players' own knocks and boosts, in the head
        AudioSource scrapeLoop;
        AudioSource world;       // rivals, heard where they are
        AudioSource passing;

        int lastCount = -1;
        RacePhase lastPhase;
        readonly HashSet<HoverCraft> engines = new HashSet<HoverCraft>();
        readonly Dictionary<RacerState, Seat> seats = new Dictionary<RacerState, Seat>();
        readonly Dictionary<HoverCraft, float> passed = new Dictionary<HoverCraft, float>();

        // What was last heard of one player
        class Seat
        {
            public bool Boosting, JumpStart, Finished, Under;
            public float Air;
            public int Lap;
        }

        public void Init(RaceManager race, Transform listener)
        {
            this.race = race;
            this.listener = listener;
            if (listener.GetComponent<AudioListener>() == null && FindFirstObjectByType<AudioListener>() == null)
                listener.gameObject.AddComponent<AudioListener>();

            if (beep == null)
            {
                beep = ProceduralAudio.Beep(880f, 0.16f);
                chime = ProceduralAudio.Chime();
                whoosh = ProceduralAudio.Whoosh();
                impact = ProceduralAudio.Impact();
            }
            launch = ProceduralAudio.Launch();
            jumpStart = ProceduralAudio.JumpStart();
            boostKick = ProceduralAudio.BoostKick();
            landing = ProceduralAudio.Landing();
            respawn = ProceduralAudio.Respawn();
            passBy = ProceduralAudio.PassBy();
            scrape = ProceduralAudio.ScrapeLoop();
            underpass = ProceduralAudio.Underpass();

            cues = Flat(0);
            effects = Flat(16);
            scrapeLoop = Flat(32);
            scrapeLoop.clip = scrape;
            scrapeLoop.loop = true;
            scrapeLoop.volume = 0f;
            world = Positional("RaceAudioWorld");
            passing = Positional("RaceAudioPass");

            AttachEngines();
            race.Respawned += OnRespawned;
            lastPhase = race.Phase;
        }

        void OnDestroy()
        {
            if (race != null) race.Respawned -= OnRespawned;
            foreach (HoverCraft craft in engines)
                if (craft != null)
                {
                    craft.Impact -= OnRivalImpact;
                    craft.Impact -= OnPlayerImpact;
                }
        }

        AudioSource Flat(int priority)
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.priority = priority;
            return s;
        }

        AudioSource Positional(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 8f;
            s.maxDistance = 200f;
            s.dopplerLevel = 0f;
            return s;
        }

        // An engine on every craft not yet given one; the players' are heard in the head
        void AttachEngines()
        {
            Rigidbody riding = race.Player != null ? race.Player.Craft.Body : null;
            foreach (RacerState r in race.Racers)
            {
                if (r.Craft == null || !engines.Add(r.Craft)) continue;
                r.Craft.gameObject.GetOrAdd<AudioSource>();
                r.Craft.gameObject.AddComponent<EngineAudio>().Init(r.Craft, r.IsPlayer, listener, riding);
                if (r.IsPlayer)
                {
                    seats[r] = new Seat { Lap = r.Lap };
                    r.Craft.Impact += OnPlayerImpact;
                }
                else r.Craft.Impact += OnRivalImpact;
            }
        }

        static float Effects => GameSettings.Current.EffectsVolume;

        void Cue(AudioClip clip, float level) => cues.PlayOneShot(clip, level * Effects);

        void Effect(AudioClip clip, float level) => effects.PlayOneShot(clip, level * Effects);

        void OnRespawned(RacerState r)
        {
            if (r.IsPlayer) Effect(respawn, 0.8f);
        }

        void OnPlayerImpact(float closing, Vector3 point)
            => Effect(impact, Mathf.Clamp01((closing - 4f) / 30f) * 0.9f);

        void OnRivalImpact(float closing, Vector3 point)
        {
            if (listener == null || (point - listener.position).sqrMagnitude > 90f * 90f) return;
            world.transform.position = point;
            world.PlayOneShot(impact, Mathf.Clamp01((closing - 4f) / 30f) * Effects);
        }

        void Update()
        {
            AudioMix.Tick(Time.unscaledDeltaTime);
            if (race == null) return;
            if (engines.Count < race.Racers.Count) AttachEngines();

            // Start lights: a beep on 3, 2 and 1, and the go
            if (race.Phase == RacePhase.Countdown)
            {
                int count = Mathf.CeilToInt(race.CountdownRemaining);
                if (count != lastCount && count >= 1 && count <= 3) Cue(beep, 0.7f);
                lastCount = count;
            }
            else lastCount = -1;
            if (race.Phase == RacePhase.Racing && lastPhase == RacePhase.Countdown) Cue(launch, 0.9f);
            lastPhase = race.Phase;

            bool scraping = false;
            foreach (KeyValuePair<RacerState, Seat> pair in seats)
                scraping |= Listen(pair.Key, pair.Value);
            float scrapeLevel = scraping ? 0.5f * Effects : 0f;
            scrapeLoop.volume = Mathf.MoveTowards(scrapeLoop.volume, scrapeLevel, Time.deltaTime * 4f);
            if (scrapeLoop.volume > 0f && !scrapeLoop.isPlaying) scrapeLoop.Play();
            else if (scrapeLoop.volume <= 0f && scrapeLoop.isPlaying) scrapeLoop.Stop();

            PassBys();
        }

        // One player's events since the last frame; true while the craft scrapes a wall
        bool Listen(RacerState r, Seat s)
        {
            HoverCraft craft = r.Craft;
            if (craft == null) return false;
            if (craft.Boosting && !s.Boosting) Effect(boostKick, 0.7f);
            s.Boosting = craft.Boosting;
            if (r.JumpStart && !s.JumpStart) Cue(jumpStart, 0.8f);
            s.JumpStart = r.JumpStart;
            if (craft.Grounded && s.Air > 0.5f) Effect(landing, Mathf.Clamp01(s.Air / 2f) * 0.8f + 0.2f);
            s.Air = craft.AirTime;
            if (r.Lap > s.Lap && s.Lap >= 1 && !r.Finished) Cue(chime, 0.6f);
            s.Lap = r.Lap;
            if (r.Finished && !s.Finished) Cue(whoosh, 0.8f);
            s.Finished = r.Finished;
            // Going under: the start gantry (and a sprint's finish one) or anything solid overhead, once each time
            float along = r.Index >= 0 ? race.Track[r.Index].Distance : float.MaxValue;
            bool under = Mathf.Min(Mathf.Abs(along), Mathf.Abs(race.Track.Length - along)) < GantryReach
                || Physics.Raycast(craft.transform.position + craft.transform.up * 2f, craft.transform.up, out _, Overhead,
                                   Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (under && !s.Under && race.Phase == RacePhase.Racing) Effect(underpass, 0.7f);
            s.Under = under;
            return race.Phase == RacePhase.Racing && craft.LastScrape >= 0f && Time.time - craft.LastScrape < 0.15f
                   && craft.Speed > 5f;
        }

        // The rival passing closest and fastest, once per pass
        void PassBys()
        {
            if (listener == null || race.Phase != RacePhase.Racing) return;
            Vector3 at = listener.position;
            Vector3 own = race.Player != null ? race.Player.Craft.Body.linearVelocity : Vector3.zero;
            HoverCraft best = null;
            float bestDistance = PassDistance;
            foreach (RacerState r in race.Racers)
            {
                if (r.IsPlayer || r.Craft == null) continue;
                float d = Vector3.Distance(r.Craft.transform.position, at);
                if (d >= bestDistance) continue;
                if ((r.Craft.Body.linearVelocity - own).magnitude < PassSpeed) continue;
                if (passed.TryGetValue(r.Craft, out float when) && Time.time - when < 3f) continue;
                best = r.Craft;
                bestDistance = d;
            }
            if (best == null) return;
            passed[best] = Time.time;
            passing.transform.position = best.transform.position;
            passing.PlayOneShot(passBy, 0.8f * Effects);
        }
    }
}

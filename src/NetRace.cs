using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo {
    // The online race between the copies of the game. Each copy drives its
    // own craft (the host its computer rivals too) and sends their state a
    // few dozen times a second; the others' craft are shown from what
    // arrives, a moment behind, so there is nearly always a report on each
    // side of the instant shown. The host starts the countdown once every
    // racer's world is up, and calls the race and sends the results.
    public class NetRace : MonoBehaviour {
        public static NetRace Current { get; private set; }

        // The session has started a race and fixed its grid: the world
        // being built is that race.
        public static bool Planned {
            get {
                var s = NetSession.Current;
                return s != null && s.Phase == NetSession.State.Racing && s.Plan.Count > 0;
            }
        }

        // Every message starts with its tag and the race number, so a late
        // one from the last race is dropped.
        enum Msg : byte { State = NetSession.RaceMessages, Arrived, Go, Results }

        const float SendEvery = 1f / 30f;
        // How far behind the newest report the others are shown
        const float Delay = 0.1f;
        // How hard the shown instant is pulled toward where it should be,
        // and the distance past which it jumps there
        const float Catchup = 5f;
        const float Resync = 1f;
        // A craft with no newer report is carried on along its velocity
        // this long at most
        const float MaxGuess = 0.5f;
        // Two reports further apart than this are a respawn, not a move
        const float Jump = 40f;
        const float ArriveWait = 20f;
        const float ArrivedEvery = 0.5f;
        // Once every player is in, the rivals still out get this long
        const float RivalsWait = 10f;
        const int MaxSnaps = 64;
        // How much of the sender's clock rate carries over from report to
        // report (about the last twenty count)
        const float RateMemory = 0.95f;

        public bool ResultsIn { get; private set; }

        // Frames in which a remote craft was shown, and those of them with
        // no report yet for the instant shown
        public int Steps { get; private set; }
        public int GuessedSteps { get; private set; }

        struct Snap {
            public float T;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
            public float Progress;
            public int Lap;
            public bool Finished;
            public float FinishTime;
            public float BestLap;
            public float Speed;
            public float Boost;
            public float Steer;
            public float Throttle;
            public bool Grounded;
        }

        class Remote {
            public RacerState Racer;
            public int Code;
            public readonly List<Snap> Snaps = new List<Snap>();
            public float NewestAt;
            public float Play;
            public bool Playing;
            // How fast the sender's clock runs against ours (a copy that
            // can't keep its frame rate runs slow), from the recent reports
            public float Rate = 1f;
            public float SumT, SumAt;
        }

        RaceManager race;
        NetSession session;
        byte raceNumber;
        bool host;
        readonly List<RacerState> owned = new List<RacerState>();
        readonly List<Remote> remotes = new List<Remote>();
        readonly Dictionary<RacerState, int> codes = new Dictionary<RacerState, int>();
        readonly MemoryStream outStream = new MemoryStream(NetSession.MaxPlayers * 80 + 16);
        BinaryWriter writer;
        float clock;
        float sendTimer;
        bool left;

        // The start: who has their world up, and when the host stops waiting
        readonly HashSet<int> arrived = new HashSet<int>();
        bool arrivedHere;
        bool started;
        bool goPending;
        float arriveBy;
        float nextArrived;

        // The end, host only: race time when the first and the last player
        // crossed the line
        float firstIn = -1f;
        float playersIn = -1f;

        public void Init(RaceManager race, NetSession session) {
            this.race = race;
            this.session = session;
            race.Net = this;
            Current = this;
            host = session.IsHost;
            raceNumber = session.RaceNumber;
            writer = new BinaryWriter(outStream);
            arriveBy = Time.realtimeSinceStartup + ArriveWait;
            foreach (var r in race.Racers) {
                if (r.NetId < 0 || r.NetId >= session.Plan.Count) {
                    continue;
                }
                int code = session.Plan[r.NetId];
                codes[r] = code;
                bool mine = code == session.LocalSlot || (host && code >= NetSession.RivalBase);
                if (mine) {
                    owned.Add(r);
                    continue;
                }
                // Shown where the reports put it, not flown here
                r.Remote = true;
                var body = r.Craft.Body;
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
                r.Craft.enabled = false;
                remotes.Add(new Remote { Racer = r, Code = code });
            }
            Debug.Log($"[ZalveZo] Online: race {raceNumber} on {race.Def.Name}, driving {owned.Count}, " +
                $"showing {remotes.Count}{(host ? " (hosting)" : "")}");
        }

        void OnDestroy() {
            if (Current == this) {
                Current = null;
            }
        }

        bool IsPlayer(RacerState r) => r == race.Player || (codes.TryGetValue(r, out var c) && c < NetSession.RivalBase);

        // This copy's world is up and its camera on the grid
        public void Arrived() {
            if (arrivedHere || left) {
                return;
            }
            arrivedHere = true;
            if (host) {
                arrived.Add(session.LocalSlot);
                return;
            }
            SendArrived();
            if (goPending) {
                Countdown();
            }
        }

        // Out of the race and the session, back to the title
        public void Leave() {
            if (left) {
                return;
            }
            left = true;
            Debug.Log("[ZalveZo] Online: leaving the race");
            if (session != null) {
                session.Leave();
            }
            RaceManager.ReturnToTitle();
        }

        // Host: the race is over now, whoever is still out. Anywhere else,
        // and once the host has left, it's not this game's call.
        public void CallRace() {
            if (!host || left || ResultsIn || session == null || session.Phase == NetSession.State.Closed) {
                return;
            }
            if (race.Phase != RacePhase.Racing && race.Phase != RacePhase.Finished) {
                return;
            }
            race.CallRace();
            ResultsIn = true;
            var w = Begin(Msg.Results);
            w.Write((byte)race.Racers.Count);
            foreach (var r in race.Racers) {
                w.Write((byte)r.NetId);
                w.Write((byte)(r.FinishEstimated ? 1 : 0));
                w.Write(r.FinishTime);
                w.Write(r.BestLap);
            }
            SendToAll(true);
            Debug.Log($"[ZalveZo] Online: results {Standings()}");
        }

        // How far the furthest remote craft is shown behind its newest report
        public float WorstLag() {
            float worst = 0f;
            foreach (var rm in remotes) {
                if (rm.Snaps.Count > 0 && rm.Racer.Craft != null) {
                    var newest = rm.Snaps[rm.Snaps.Count - 1];
                    worst = Mathf.Max(worst, Vector3.Distance(rm.Racer.Craft.transform.position, newest.Position));
                }
            }
            return worst;
        }

        void Update() {
            if (race == null || left) {
                return;
            }
            // The session is gone (the host left, or the line died): back to
            // the title, where the online screen says why.
            if (session == null || session.Phase == NetSession.State.Closed) {
                left = true;
                Debug.Log($"[ZalveZo] Online: the race ended: {(session != null ? session.EndReason : "no session")}");
                RaceManager.ReturnToTitle();
                return;
            }
            float dt = Time.deltaTime;
            clock += dt;
            DropDeparted();
            if (host) {
                StartWhenReady();
                CallWhenDone();
            } else if (arrivedHere && !started && Time.realtimeSinceStartup >= nextArrived) {
                SendArrived();
            }
            Show(dt);
            sendTimer += dt;
            if (sendTimer >= SendEvery - 0.001f) {
                sendTimer = 0f;
                SendStates();
            }
        }

        // A player no longer in the session leaves the field
        void DropDeparted() {
            for (int i = remotes.Count - 1; i >= 0; i--) {
                var rm = remotes[i];
                if (rm.Code >= NetSession.RivalBase || session.Players.Exists(p => p.Slot == rm.Code)) {
                    continue;
                }
                remotes.RemoveAt(i);
                codes.Remove(rm.Racer);
                Debug.Log($"[ZalveZo] Online: {rm.Racer.Craft.DisplayName} left the race");
                race.Remove(rm.Racer);
            }
        }

        // Host: the countdown goes once every player's world is up, or
        // after a wait for one that never says so.
        void StartWhenReady() {
            if (started || !arrived.Contains(session.LocalSlot)) {
                return;
            }
            bool all = true;
            foreach (var rm in remotes) {
                if (rm.Code < NetSession.RivalBase && !arrived.Contains(rm.Code)) {
                    all = false;
                }
            }
            if (!all && Time.realtimeSinceStartup < arriveBy) {
                return;
            }
            if (!all) {
                Debug.Log("[ZalveZo] Online: starting without everyone on the grid");
            }
            Begin(Msg.Go);
            SendToAll(true);
            Countdown();
        }

        void Countdown() {
            started = true;
            goPending = false;
            if (race.Phase == RacePhase.Title) {
                Debug.Log($"[ZalveZo] Online: countdown, {session.Laps} laps");
                race.BeginCountdown(session.Laps);
            }
        }

        // Host: everyone home, or every player home and the rivals given a
        // little longer, or the first player home and the rest given as long
        // as a second seat gets.
        void CallWhenDone() {
            if (ResultsIn || (race.Phase != RacePhase.Racing && race.Phase != RacePhase.Finished)) {
                return;
            }
            bool all = true, players = true, anyPlayer = false;
            foreach (var r in race.Racers) {
                all &= r.Finished;
                if (IsPlayer(r)) {
                    players &= r.Finished;
                    anyPlayer |= r.Finished;
                }
            }
            if (anyPlayer && firstIn < 0f) {
                firstIn = race.RaceTime;
            }
            if (players && playersIn < 0f) {
                playersIn = race.RaceTime;
            }
            if (all || (playersIn >= 0f && race.RaceTime - playersIn >= RivalsWait)
                || (firstIn >= 0f && race.RaceTime - firstIn >= RaceManager.SecondPlayerLimit)) {
                CallRace();
            }
        }

        // Poses every remote craft at the instant shown for it
        void Show(float dt) {
            bool counting = !ResultsIn && (race.Phase == RacePhase.Racing || race.Phase == RacePhase.Finished);
            foreach (var rm in remotes) {
                if (rm.Snaps.Count == 0 || rm.Racer.Craft == null) {
                    continue; // still where the grid put it
                }
                var newest = rm.Snaps[rm.Snaps.Count - 1];
                // Where the newest report says the sender is now, less the delay
                float target = newest.T - Delay + Mathf.Min((clock - rm.NewestAt) * rm.Rate, Delay);
                if (!rm.Playing || Mathf.Abs(target - rm.Play) > Resync) {
                    rm.Play = target;
                    rm.Playing = true;
                } else {
                    rm.Play += dt * rm.Rate + (target - rm.Play) * Mathf.Min(1f, Catchup * dt);
                }
                bool guessed = Sample(rm, out var pos, out var rot, out var progress, out var at);
                if (counting) {
                    Steps++;
                    if (guessed) {
                        GuessedSteps++;
                    }
                }
                var r = rm.Racer;
                var craft = r.Craft;
                craft.transform.SetPositionAndRotation(pos, rot);
                craft.Body.position = pos;
                craft.Body.rotation = rot;
                craft.ShowRecorded(at.Speed, at.Boost,
                    new CraftControls { Steer = at.Steer, Throttle = at.Throttle }, at.Grounded);
                if (!ResultsIn) {
                    r.Progress = progress;
                    r.Lap = at.Lap;
                    r.BestLap = at.BestLap;
                    if (at.Finished && !r.Finished) {
                        r.Finished = true;
                        r.FinishTime = at.FinishTime;
                        r.TrapSpeed = at.Speed;
                    }
                }
                // Reports already behind the instant shown aren't needed again
                while (rm.Snaps.Count > 2 && rm.Snaps[1].T <= rm.Play) {
                    rm.Snaps.RemoveAt(0);
                }
            }
        }

        // Between the two reports around the instant shown; past the newest,
        // carried on along its velocity (a guess, so true is returned).
        bool Sample(Remote rm, out Vector3 pos, out Quaternion rot, out float progress, out Snap at) {
            var snaps = rm.Snaps;
            float play = rm.Play;
            at = snaps[0];
            if (play <= at.T) {
                pos = at.Position;
                rot = at.Rotation;
                progress = at.Progress;
                return false;
            }
            for (int i = 1; i < snaps.Count; i++) {
                var b = snaps[i];
                if (play > b.T) {
                    continue;
                }
                var a = snaps[i - 1];
                float t = Mathf.Clamp01((play - a.T) / Mathf.Max(b.T - a.T, 0.0001f));
                if ((b.Position - a.Position).sqrMagnitude > Jump * Jump) {
                    at = t < 0.5f ? a : b;
                    pos = at.Position;
                    rot = at.Rotation;
                    progress = at.Progress;
                } else {
                    at = a;
                    pos = Vector3.Lerp(a.Position, b.Position, t);
                    rot = Quaternion.Slerp(a.Rotation, b.Rotation, t);
                    progress = Mathf.Lerp(a.Progress, b.Progress, t);
                }
                return false;
            }
            at = snaps[snaps.Count - 1];
            float ahead = Mathf.Min(play - at.T, MaxGuess);
            pos = at.Position + at.Velocity * ahead;
            rot = at.Rotation;
            progress = at.Progress + Vector3.Dot(at.Velocity, at.Rotation * Vector3.forward) * ahead;
            return true;
        }

        BinaryWriter Begin(Msg m) {
            outStream.SetLength(0);
            writer.Write((byte)m);
            writer.Write(raceNumber);
            return writer;
        }

        // The host to every client; a client to the host
        void SendToAll(bool reliable) {
            writer.Flush();
            if (host) {
                session.SendRaceToAll(outStream.GetBuffer(), (int)outStream.Length, reliable);
            } else {
                session.SendRace(0, outStream.GetBuffer(), (int)outStream.Length, reliable);
            }
        }

        void SendArrived() {
            nextArrived = Time.realtimeSinceStartup + ArrivedEvery;
            Begin(Msg.Arrived);
            SendToAll(false);
        }

        void SendStates() {
            var w = Begin(Msg.State);
            w.Write(clock);
            int count = 0;
            foreach (var r in owned) {
                if (r.Craft != null) {
                    count++;
                }
            }
            w.Write((byte)count);
            foreach (var r in owned) {
                var craft = r.Craft;
                if (craft == null) {
                    continue;
                }
                var body = craft.Body;
                var c = craft.LastControls;
                w.Write((byte)r.NetId);
                Write(w, body.position);
                var q = body.rotation;
                w.Write(q.x);
                w.Write(q.y);
                w.Write(q.z);
                w.Write(q.w);
                Write(w, body.linearVelocity);
                w.Write(r.Progress);
                w.Write((byte)Mathf.Clamp(r.Lap, 0, 255));
                w.Write((byte)((r.Finished ? 1 : 0) | (craft.Grounded ? 2 : 0)));
                w.Write(r.FinishTime);
                w.Write(r.BestLap);
                w.Write(craft.ForwardSpeed);
                w.Write((byte)Mathf.RoundToInt(Mathf.Clamp01(craft.BoostBlend) * 255f));
                w.Write((sbyte)Mathf.RoundToInt(Mathf.Clamp(c.Steer, -1f, 1f) * 127f));
                w.Write((byte)Mathf.RoundToInt(Mathf.Clamp01(c.Throttle) * 255f));
            }
            SendToAll(false);
        }

        static void Write(BinaryWriter w, Vector3 v) {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        // From NetSession, for tags from RaceMessages up
        public void Receive(int peer, byte tag, BinaryReader r, byte[] data) {
            if (left || race == null || session == null) {
                return;
            }
            if (r.ReadByte() != raceNumber) {
                return; // from another race
            }
            switch ((Msg)tag) {
                case Msg.State:
                    ReadStates(peer, r, data);
                    break;
                case Msg.Arrived:
                    if (host) {
                        int slot = session.SlotOf(peer);
                        if (slot >= 0 && arrived.Add(slot)) {
                            Debug.Log($"[ZalveZo] Online: slot {slot} is on the grid");
                        }
                        if (slot >= 0 && started) {
                            // late: the race is under way, so it goes too
                            Begin(Msg.Go);
                            writer.Flush();
                            session.SendRace(peer, outStream.GetBuffer(), (int)outStream.Length, true);
                        }
                    }
                    break;
                case Msg.Go:
                    if (!host && !started) {
                        if (arrivedHere) {
                            Countdown();
                        } else {
                            goPending = true;
                        }
                    }
                    break;
                case Msg.Results:
                    if (!host) {
                        ReadResults(r);
                    }
                    break;
            }
        }

        void ReadStates(int peer, BinaryReader r, byte[] data) {
            float stamp = r.ReadSingle();
            int n = r.ReadByte();
            // A client speaks only for its own craft
            int from = host ? session.SlotOf(peer) : -1;
            bool taken = false;
            for (int i = 0; i < n; i++) {
                int id = r.ReadByte();
                var s = new Snap {
                    T = stamp,
                    Position = ReadVector(r),
                    Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Velocity = ReadVector(r),
                    Progress = r.ReadSingle(),
                    Lap = r.ReadByte()
                };
                int flags = r.ReadByte();
                s.Finished = (flags & 1) != 0;
                s.Grounded = (flags & 2) != 0;
                s.FinishTime = r.ReadSingle();
                s.BestLap = r.ReadSingle();
                s.Speed = r.ReadSingle();
                s.Boost = r.ReadByte() / 255f;
                s.Steer = r.ReadSByte() / 127f;
                s.Throttle = r.ReadByte() / 255f;

                var rm = remotes.Find(o => o.Racer.NetId == id);
                if (rm == null || (host && rm.Code != from)) {
                    continue;
                }
                if (rm.Snaps.Count > 0 && stamp <= rm.Snaps[rm.Snaps.Count - 1].T) {
                    continue; // late or repeated
                }
                if (rm.Snaps.Count > 0) {
                    rm.SumT = rm.SumT * RateMemory + (stamp - rm.Snaps[rm.Snaps.Count - 1].T);
                    rm.SumAt = rm.SumAt * RateMemory + (clock - rm.NewestAt);
                    if (rm.SumAt > 0.05f) {
                        rm.Rate = Mathf.Clamp(rm.SumT / rm.SumAt, 0.25f, 4f);
                    }
                }
                if (rm.Snaps.Count >= MaxSnaps) {
                    rm.Snaps.RemoveAt(0);
                }
                rm.Snaps.Add(s);
                rm.NewestAt = clock;
                taken = true;
            }
            // The host passes a client's report on to the others as it came
            if (host && taken) {
                session.SendRaceToAll(data, data.Length, false, peer);
            }
        }

        // The host's word on the finish: the same table on every copy
        void ReadResults(BinaryReader r) {
            if (ResultsIn) {
                return;
            }
            int n = r.ReadByte();
            for (int i = 0; i < n; i++) {
                int id = r.ReadByte();
                bool estimated = (r.ReadByte() & 1) != 0;
                float time = r.ReadSingle();
                float best = r.ReadSingle();
                var racer = race.Racers.Find(o => o.NetId == id);
                if (racer == null) {
                    continue;
                }
                bool was = racer.Finished;
                racer.Finished = true;
                racer.FinishTime = time;
                racer.FinishEstimated = estimated;
                racer.BestLap = best;
                if (!was && !racer.Remote) {
                    race.Park(racer);
                }
            }
            race.CallRace();
            ResultsIn = true;
            Debug.Log($"[ZalveZo] Online: results from the host {Standings()}");
        }

        string Standings() {
            var parts = new List<string>();
            foreach (var r in race.Standings) {
                parts.Add($"{r.Position} {r.Craft.DisplayName} {r.FinishTime:F2}{(r.FinishEstimated ? " est" : "")}");
            }
            return string.Join(", ", parts);
        }
    }
}

using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo;

// The way into a multiplayer race, in two halves.
//
// First a page of its own: host a race on Steam, host one by IP address, join one by typing its
// address, set your name, and pick from the friends racing on Steam right now or the races heard
// on this network.
//
// Then the room: the racers down one side, the race on the other. The host picks the track and
// the laps, and starts the race. Leaving a lobby takes two presses.
public class OnlineScreen : MonoBehaviour
{
    // The races heard on this network, and the friends racing on Steam.
    readonly List<LanBrowser.Game> games = new();
    readonly List<(string Name, CSteamID Lobby)> friends = new();
    private enum Row { Host, HostIp, Join, Name, Friend, Game, Invite, Track, Laps, Start, Firewall, Leave }
    private enum Field { None, Name, Address }
    string typed = "";
    const int MaxName = 16, MaxTrip = 64; // a name, and an address (a name resolves to one, too)
    const int MaxPlayers = 6;
    private static readonly int[] LapChoices = { 1, 3, 5 };
    float leaveArmedAt = -10f, noteAt = -10f;
    readonly List<Row> rows = new();
    private readonly MenuMotion motion = new();
    static readonly Color Dim = new(0.75f, 0.8f, 1f, 0.75f);
    static readonly Color Warn = new(1f, 0.3f, 0.35f);
    static OnlineScreen instance;
    private static int closedFrame = -1;

    bool open;
    int openedFrame;
    int selected;
    float nextFriends;
    string note;
    List<string> addresses;
    GUIStyle heading, item, value, small;

    // Open, or closed only this frame.
    public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);

    void Awake() { instance = this; }
    void OnDestroy() { StopTyping(); lan?.Dispose(); }

    public void Open()
    {
        open = true;
        openedFrame = Time.frameCount;
        motion.Opened();
        selected = 0;
        note = null;
        if (NetSession.Current == null) StartSearch();
        else addresses = DirectIpTransport.LocalAddresses();
    }

    private void Close()
    {
        StopTyping();
        open = false;
        motion.Closed();
        closedFrame = Time.frameCount;
        // Not listening once you've left.
        lan?.Dispose();
        lan = null;
    }

    public void OpenIfWanted()
    {
        // The development launch options, acted on once while Online is on.
        if (!devStarted && RaceManager.Online)
        {
            devStarted = true;
            if (NetSession.DevHostIp) { Open(); Host(false); return; }
            if (NetSession.DevHostSteam) { Open(); Host(true); return; }
            if (NetSession.DevJoinAddress != null) { Open(); Join(NetSession.DevJoinAddress); return; }
            if (NetSession.DevJoinSteam) Open();
        }
        // A Steam lobby handed over to be joined is joined straight away.
        var pendingLobby = NetSession.TakePendingLobby();
        if (pendingLobby.IsValid() && SteamPlatform.Running)
        {
            Open();
            JoinFriend(pendingLobby);
            return;
        }
        if (NetSession.Current != null) Open(); // a session already running brings the screen up
    }

    // The development launch options are acted on only once.
    static bool devStarted;

    private LanBrowser lan; // null once we're in a race

    // Starts listening for this network's races.
    void StartSearch()
    {
        if (lan != null) return;
        try { lan = new LanBrowser(NetSession.Port); }
        catch (System.Net.Sockets.SocketException e)
        {
            Debug.LogWarning("[ZalveZo] Online: can't search the LAN: " + e.Message);
        }
    }

    void Host(bool steam)
    {
        lan?.Dispose(); lan = null;
        if (steam)
        {
            NetSession.HostSteam();
        }
        else
        {
            NetSession.Host(NetSession.Port);
            // Hosted by IP: find out whether Windows Firewall lets friends in.
            FirewallCheck.Check();
        }
        addresses = DirectIpTransport.LocalAddresses(); // the lobby prints the one to join by
        selected = 0;
        MenuSounds.Play(MenuSound.Start);
    }
    void Join(string address)
    {
        lan?.Dispose(); lan = null;
        NetSession.Join(address);
        selected = 0;
        MenuSounds.Play(MenuSound.Confirm);
    }

    void JoinFriend(CSteamID lobby)
    {
        lan?.Dispose(); lan = null;
        NetSession.JoinSteam(lobby);
        selected = 0;
        MenuSounds.Play(MenuSound.Confirm);
    }

    void RefreshFriends()
    {
        if (!NetSession.SteamOnline || Time.unscaledTime < nextFriends) return;
        nextFriends = Time.unscaledTime + 2f;
        friends.Clear();
        // Friends playing this game from inside a lobby, three at most.
        var flags = EFriendFlags.k_EFriendFlagImmediate;
        var app = SteamUtils.GetAppID();
        for (int count = SteamFriends.GetFriendCount(flags), i = 0; i < count && friends.Count < 3; i++)
        {
            var friend = SteamFriends.GetFriendByIndex(i, flags);
            if (SteamFriends.GetFriendGamePlayed(friend, out FriendGameInfo_t played)
                && played.m_gameID.AppID() == app && played.m_steamIDLobby.IsValid())
                friends.Add((NetSession.CleanName(SteamFriends.GetFriendPersonaName(friend)), played.m_steamIDLobby));
        }
    }

    // Back to the first page, with the search for this network's races running again.
    void LeaveSession()
    {
        NetSession.Current?.Leave();
        selected = 0;
        leaveArmedAt = -10f;
        StartSearch();
    }

    void Note(string text) { note = text; noteAt = Time.unscaledTime; MenuSounds.Play(MenuSound.Denied); }

    // Text entry, polled from the keyboard's own text events - which respect the player's own
    // keyboard layout, where reading keys one at a time would not.
    Field editing = Field.None;
    void StartTyping(Field field, string start)
    {
        editing = field;
        typed = start ?? "";
        if (Keyboard.current != null) Keyboard.current.onTextInput += OnText;
    }

    void StopTyping()
    {
        if (editing != Field.None && Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
        editing = Field.None;
    }

    int MaxTyped => editing == Field.Name ? MaxName : MaxTrip;

    void OnText(char c)
    {
        if (editing == Field.None || char.IsControl(c) || typed.Length >= MaxTyped) return;
        if (editing == Field.Address && char.IsWhiteSpace(c)) return; // pasted lines carry them
        typed += editing == Field.Name ? char.ToUpperInvariant(c) : c;
    }

    void Type(Keyboard kb)
    {
        if (kb == null) { StopTyping(); return; }
        if (kb.backspaceKey.wasPressedThisFrame && typed.Length > 0)
            typed = typed[..^1];
        if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)
            if (kb.vKey.wasPressedThisFrame)
                foreach (var c in GUIUtility.systemCopyBuffer ?? "") OnText(c); // paste
        if (kb.escapeKey.wasPressedThisFrame) { CancelTyping(); return; }
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) FinishTyping();
    }

    void CancelTyping() { StopTyping(); MenuSounds.Play(MenuSound.Back); }

    void FinishTyping()
    {
        var field = editing;
        StopTyping();
        if (field == Field.Name)
        {
            GameSettings.Current.OnlineName = NetSession.CleanName(typed);
            GameSettings.Current.Save();
            MenuSounds.Play(MenuSound.Confirm);
        }
        else if (typed.Trim().Length > 0)
        {
            // And remembered, so next time is a click rather than a typing-out.
            GameSettings.Current.JoinAddress = typed.Trim();
            GameSettings.Current.Save();
            Join(typed);
        }
    }

    private void Update()
    {
        if (!open) return;
        lan?.Poll();
        FirewallCheck.Poll();

        // A host by IP whose firewall is in the way checks again every few seconds.
        var session = NetSession.Current;
        if (session != null && session.IsHost && !session.OverSteam
            && FirewallInTheWay
            && Time.realtimeSinceStartup - FirewallCheck.CheckedAt > 4f) FirewallCheck.Check();

        Rebuild();
        // The key that opened the screen is still down: swallow this frame.
        if (Time.frameCount == openedFrame) return;

        var keyboard = Keyboard.current;
        var pad = Gamepad.current;

        if (editing != Field.None)
        {
            Type(keyboard);
            return; // everything else waits until the type-in is done
        }

        bool up = keyboard?.upArrowKey.wasPressedThisFrame == true || keyboard?.wKey.wasPressedThisFrame == true || InputPrompts.Up(pad);
        bool down = keyboard?.downArrowKey.wasPressedThisFrame == true || keyboard?.sKey.wasPressedThisFrame == true || InputPrompts.Down(pad);
        bool left = keyboard?.leftArrowKey.wasPressedThisFrame == true || keyboard?.aKey.wasPressedThisFrame == true || InputPrompts.Left(pad);
        bool right = keyboard?.rightArrowKey.wasPressedThisFrame == true || keyboard?.dKey.wasPressedThisFrame == true || InputPrompts.Right(pad);
        bool enter = keyboard?.enterKey.wasPressedThisFrame == true || keyboard?.spaceKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true;
        bool escape = keyboard?.escapeKey.wasPressedThisFrame == true || keyboard?.backspaceKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true;
        session = NetSession.Current;

        if (session != null && session.Phase != NetSession.State.Lobby)
        {
            // Mid-connect and mid-race: nothing here to choose, just a way out.
            if (escape || (enter && session.Phase == NetSession.State.Closed)) GoBack();
            return;
        }
        if (escape) { GoBack(); return; }
        if (rows.Count == 0) return;

        if (up || down)
        {
            selected = (selected + (down ? 1 : rows.Count - 1)) % rows.Count;
            MenuSounds.Play(MenuSound.Move);
        }
        if ((left || right) && (rows[selected] == Row.Track || rows[selected] == Row.Laps)) Step(rows[selected], left ? -1 : 1);
        else if (enter) Activate(selected);
    }

    // What this screen is showing this frame, in order. Two pages of it: before a session, and
    // once there is a lobby to fill it with.
    void Rebuild()
    {
        rows.Clear();
        var session = NetSession.Current;
        if (session == null)
        {
            rows.Add(Row.Host);
            if (NetSession.SteamOnline) rows.Add(Row.HostIp); // a host without Steam reaches by IP only - so must a friend
            rows.Add(Row.Join);
            rows.Add(Row.Name);
            RefreshFriends();
            foreach (var unused in friends) rows.Add(Row.Friend);
            games.Clear();
            if (lan != null) games.AddRange(lan.Games);
            // At most three races from this network - two where Steam's friends are listed too.
            int shown = NetSession.SteamOnline ? 2 : 3;
            if (games.Count > shown) games.RemoveRange(shown, games.Count - shown);
            foreach (var unused in games) rows.Add(Row.Game);
        }
        else if (session.Phase == NetSession.State.Lobby)
        {
            if (session.IsHost)
            {
                if (session.CanInvite) rows.Add(Row.Invite);
                rows.Add(Row.Track);
                if (session.Track.Loop) rows.Add(Row.Laps);
                rows.Add(Row.Start);
                if (!session.OverSteam && FirewallInTheWay) rows.Add(Row.Firewall);
            }
            rows.Add(Row.Leave);
        }
        selected = Mathf.Clamp(selected, 0, Mathf.Max(0, rows.Count - 1));
    }

    void Activate(int i)
    {
        var row = rows[i];
        switch (row)
        {
            case Row.Host:   Host(NetSession.SteamOnline); return;
            case Row.HostIp: Host(false); return;
            case Row.Friend: JoinFriend(friends[i - rows.IndexOf(Row.Friend)].Lobby); return;
            case Row.Invite: MenuSounds.Play(MenuSound.Confirm); NetSession.Current.InviteFriends(); return;
            case Row.Join:   MenuSounds.Play(MenuSound.Confirm); StartTyping(Field.Address, GameSettings.Current.JoinAddress); return;
            case Row.Name:   MenuSounds.Play(MenuSound.Confirm); StartTyping(Field.Name, GameSettings.Current.OnlineName); return;
            case Row.Game:
                var game = games[i - rows.IndexOf(Row.Game)];
                // A race on another version can't be joined: say why rather than letting the join
                // fail for no reason anyone sees.
                if (NetSession.ReadSummary(game.Info, out var there) && there.Version != NetSession.Version)
                { Note("THAT RACE IS ON v" + there.Version + ", THIS GAME IS v" + NetSession.Version); return; }
                Join($"{game.EndPoint.Address}:{game.EndPoint.Port}");
                return;
            case Row.Track:  Step(Row.Track, 1); return;
            case Row.Laps:   Step(Row.Laps, 1); return;
            case Row.Start:  MenuSounds.Play(MenuSound.Start); NetSession.Current.StartRace(); return;

            case Row.Firewall: if (!FirewallCheck.Fixing) { MenuSounds.Play(MenuSound.Confirm); FixFirewall(); } return;
            case Row.Leave:  MenuSounds.Play(MenuSound.Back); LeaveSession(); return;
        }
    }

    // Windows Firewall is keeping friends out of this PC.
    static bool FirewallInTheWay => FirewallCheck.Current is FirewallCheck.State.Blocked or FirewallCheck.State.NotAllowed;

    async Task FixFirewall()
    {
        if (!await FirewallCheck.Fix(NetSession.Port))
            Note("FIREWALL NOT CHANGED: WINDOWS NEEDS AN ADMINISTRATOR'S YES");
    }

    // The host's pick for the whole room: a lap count, or the next track everyone here can race
    // (NetSession.SetTrack says which).
    void Step(Row row, int step)
    {
        var session = NetSession.Current;
        if (session == null || !session.IsHost) return;

        if (row == Row.Laps)
        {
            int at = System.Array.IndexOf(LapChoices, session.Laps);
            session.SetLaps(LapChoices[((at < 0 ? 1 : at) + step + LapChoices.Length) % LapChoices.Length]);
            MenuSounds.Play(MenuSound.Change);
            return;
        }

        int start = System.Array.IndexOf(Tracks.All, session.Track);
        for (int tried = 1; tried < Tracks.All.Length; tried++)
        {
            var track = Tracks.All[(((start + step * tried) % Tracks.All.Length) + Tracks.All.Length) % Tracks.All.Length];
            if (session.SetTrack(track)) { MenuSounds.Play(MenuSound.Change); return; }
        }
        // No other track here for everyone: say so rather than doing nothing.
        Note(session.AnyDemo ? "A RACER ON THE TRIAL IS HERE: TRIAL TRACKS ONLY" : "NO OTHER TRACK CAN BE RACED BY EVERYONE HERE");
    }

    void GoBack()
    {
        var session = NetSession.Current;
        if (session == null) { MenuSounds.Play(MenuSound.Back); Close(); return; }

        // Leaving a lobby takes two presses.
        if (session.Phase == NetSession.State.Lobby && Time.unscaledTime - leaveArmedAt > 3f)
        {
            leaveArmedAt = Time.unscaledTime;
            MenuSounds.Play(MenuSound.Change);
            return;
        }
        MenuSounds.Play(MenuSound.Back);
        LeaveSession();
    }

    void OnGUI()
    {
        if (!open && !motion.Drawing) return;
        heading ??= NeonGui.WithDisplayFont(new GUIStyle { fontSize = 56, alignment = TextAnchor.MiddleCenter });
        item    ??= NeonGui.WithDisplayFont(new GUIStyle { fontSize = 34, alignment = TextAnchor.MiddleLeft });
        value   ??= NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleLeft });
        small   ??= new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter };

        GUI.depth = -8;
        float scale = Screen.height / 1080f, w = Screen.width / scale;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        var primary = NeonTheme.Primary;

        motion.Begin();
        GUI.color = new Color(1f, 1f, 1f, motion.In);
        NeonGui.Box(new Rect(0, 0, w, 1080f), new Color(0.01f, 0f, 0.03f, 0.9f));
        MenuRain.DrawOnPanel(w);
        motion.BeginPanel();
        var session = NetSession.Current;
        NeonGui.FlickerGlow(new Rect(0, 40, w, 80), session?.Phase == NetSession.State.Lobby ? "ONLINE RACE" : "ONLINE", heading, primary, 9);

        float x = w * 0.5f - 560f; // every page this screen has is 1120 wide, down the middle
        if (session == null)                           DrawFirstPage(x);
        else if (session.Phase == NetSession.State.Connecting)
        {
            // A movement, so the waiting looks like something rather than like the game has died.
            string dots = new('.', 1 + (int)(Time.unscaledTime * 2f) % 3);
            string line = !session.OverSteam ? "CONNECTING TO " + session.Address.ToUpperInvariant()
                : session.Address == "STEAM" ? "JOINING THE RACE ON STEAM"
                : "CONNECTING TO " + session.Address + " ON STEAM";
            NeonGui.Glow(new Rect(0, 420, w, 50), line + dots, NeonGui.Derive(item, align: TextAnchor.MiddleCenter), Color.white);
        }
        else if (session.Phase == NetSession.State.Closed)
        {
            // When nothing answered, the likely causes are spelled out.
            NeonGui.Glow(new Rect(0, 400, w, 60), session.LocalSlot < 0 && !session.IsHost ? "COULDN'T JOIN" : "DISCONNECTED", NeonGui.Derive(item, align: TextAnchor.MiddleCenter), Warn);
            NeonGui.Text(new Rect(0, 470, w, 40), session.EndReason, NeonGui.Derive(value, align: TextAnchor.MiddleCenter), Color.white);
            if (session.EndReason != null && session.EndReason.StartsWith("NO ANSWER"))
            {
                var centred = NeonGui.Derive(small, 20);
                NeonGui.Text(new Rect(0, 520, w, 30), "CHECK THE ADDRESS IS THE ONE ON THE HOST'S SCREEN, AND THAT THE HOST IS STILL IN ITS LOBBY.", centred, Dim);
                NeonGui.Text(new Rect(0, 552, w, 30), "IF IT IS, WINDOWS FIREWALL ON THE HOST'S PC IS KEEPING YOU OUT: THE HOST'S LOBBY OFFERS ALLOW THROUGH FIREWALL.", centred, Dim);
            }
        }
        else                                            DrawLobby(x, session);

        if (note != null && Time.unscaledTime - noteAt < 4f)
            NeonGui.Glow(new Rect(0, 950, w, 30), note, NeonGui.Derive(value, align: TextAnchor.MiddleCenter), Warn);
        NeonGui.Text(new Rect(0, 1000, w, 30), Prompt(session), small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
        motion.EndPanel();

        if (NeonGui.BackButton("BACK"))
        {
            if (editing != Field.None) { CancelTyping(); return; }
            GoBack();
            return;
        }
        if (editing != Field.None)
        {
            if (NeonGui.SmallButton(new Rect(w * 0.5f - 190f, 930, 180, 46), editing == Field.Address ? "JOIN" : "OK", NeonTheme.Primary)) { FinishTyping(); return; }
            if (NeonGui.SmallButton(new Rect(w * 0.5f + 10f, 930, 180, 46), "CANCEL", NeonTheme.BrandPink)) { CancelTyping(); return; }
        }
    }

    string Prompt(NetSession session)
    {
        // Typed on the keyboard, so only keyboard keys are named.
        if (editing != Field.None) return "TYPE" + "   ·   " + "CTRL+V  PASTE" + "   ·   " + "ENTER  DONE" + "   ·   " + "ESC  CANCEL";
        if (session == null) return InputPrompts.Either("↑ ↓  CHOOSE   ·   ENTER  SELECT   ·   ESC  BACK", "↑ ↓  CHOOSE   ·   " + InputPrompts.Confirm + "  SELECT   ·   " + InputPrompts.Back + "  BACK");
        if (session.Phase == NetSession.State.Connecting) return InputPrompts.Either("ESC  CANCEL", InputPrompts.Back + "  CANCEL");
        if (session.Phase == NetSession.State.Closed) return InputPrompts.Either("ENTER  OK", InputPrompts.Confirm + "  OK");
        string leave = Time.unscaledTime - leaveArmedAt < 3f ? "PRESS AGAIN TO LEAVE" : "LEAVE";
        if (!session.IsHost) return InputPrompts.Either("ESC  " + leave, InputPrompts.Back + "  " + leave);
        return InputPrompts.Either("↑ ↓  CHOOSE   ·   ← →  CHANGE   ·   ENTER  SELECT   ·   ESC  " + leave,
                                   "↑ ↓  CHOOSE   ·   ← →  CHANGE   ·   " + InputPrompts.Confirm + "  SELECT   ·   " + InputPrompts.Back + "  " + leave);
    }

    // One line, whether you arrived there with the keys or the mouse. A click on the chosen row
    // activates it; a click on any other row chooses it.
    bool DrawRow(Rect r, int index, string text, Color c)
    {
        if (index != selected && editing == Field.None && motion.MovedOnto(r)) { selected = index; MenuSounds.Play(MenuSound.Move); }
        bool active = index == selected && editing == Field.None;
        if (active)
        {
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            Color pri = NeonTheme.Primary;
            var frame = motion.Glide(new Rect(r.x - 30, r.y + 4, r.width + 30, r.height - 8));
            NeonGui.Box(new Rect(frame.x, frame.y + 2, 8, frame.height - 4), new Color(pri.r, pri.g, pri.b, pulse));
            NeonGui.Box(frame, new Color(pri.r, pri.g, pri.b, 0.07f));
            NeonGui.Glow(r, text, item, c);
        }
        else NeonGui.Text(r, text, item, new Color(c.r, c.g, c.b, c.a * 0.8f));
        var e = Event.current;
        if (editing == Field.None && e.type == EventType.MouseDown && r.Contains(e.mousePosition))
        {
            e.Use();
            if (active) Activate(index);
            else { selected = index; MenuSounds.Play(MenuSound.Move); }
        }
        return active;
    }

    // A row the host steps with the arrow keys shows an arrow at each end of its text.
    // Clicking either one is the same as pressing that key.
    void ArrowClicks(Rect r, int index, Row row, string text)
    {
        var e = Event.current;
        if (index != selected || editing != Field.None || e.type != EventType.MouseDown) return;
        float width = item.CalcSize(new GUIContent(text)).x;
        int step = new Rect(r.x - 20, r.y, 60, r.height).Contains(e.mousePosition) ? -1
                 : new Rect(r.x + width - 40, r.y, 60, r.height).Contains(e.mousePosition) ? 1 : 0;
        if (step == 0) return;
        e.Use();
        Step(row, step);
    }

    // Anything being typed gets a blinking caret, so it reads as what it is.
    string Caret(string text) => text + (Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f ? "_" : " ");

    void DrawFirstPage(float x)
    {
        GUIStyle hint = NeonGui.Derive(value, 20), line = NeonGui.Derive(value, 20);
        bool steam = NetSession.SteamOnline;
        float y = 165;
        foreach (var row in rows) switch (row)
        {
            case Row.Host:
                DrawRow(new Rect(x, y, 1120, 56), rows.IndexOf(row), "HOST A RACE", Color.white);
                NeonGui.Text(new Rect(x, y + 48, 1120, 28), steam ? "ON STEAM  ·  UP TO " + MaxPlayers + " RACERS  ·  INVITE FRIENDS, OR THEY JOIN FROM THEIR STEAM FRIENDS LIST" : "UP TO " + MaxPlayers + " RACERS  ·  FRIENDS JOIN BY YOUR ADDRESS, OR FIND YOU ON THIS NETWORK", hint, Dim);
                y += 90;
                break;
            case Row.HostIp:
                DrawRow(new Rect(x, y, 1120, 56), rows.IndexOf(row), "HOST BY IP ADDRESS", Color.white);
                NeonGui.Text(new Rect(x, y + 48, 1120, 28), "FOR THIS NETWORK, OR FRIENDS WITHOUT STEAM (THE WEBSITE'S TRIAL): THEY JOIN BY YOUR ADDRESS", hint, Dim);
                y += 90;
                break;
            case Row.Join:
                DrawRow(new Rect(x, y, 1120, 56), rows.IndexOf(row), "JOIN BY ADDRESS", Color.white);
                string remembered = editing == Field.Address ? Caret(typed)
                    : GameSettings.Current.JoinAddress.Length > 0 ? "LAST: " + GameSettings.Current.JoinAddress
                    : "THE HOST'S IP ADDRESS, WITH :PORT IF IT ISN'T 47380";
                NeonGui.Text(new Rect(x, y + 48, 1120, 28), remembered, hint, editing == Field.Address ? Color.white : Dim);
                y += 90;
                break;
            case Row.Name:
                DrawRow(new Rect(x, y, 1120, 56), rows.IndexOf(row), "YOUR NAME", Color.white);
                NeonGui.Text(new Rect(x + 330, y, 790, 56), editing == Field.Name ? Caret(typed) : NetSession.LocalName,
                             NeonGui.Derive(item, 30), editing == Field.Name ? Color.white : NeonTheme.Accent);
                y += 80;
                break;
        }

        // Searching forever reads as the game having broken; a quiet cycling line reads as a
        // search that's still looking.
        string searching = new('.', 1 + (int)(Time.unscaledTime * 2f) % 3);
        if (steam) y = Section(x, y, "FRIENDS RACING ON STEAM", line);
        if (steam)
        {
            if (friends.Count == 0)
            {
                NeonGui.Text(new Rect(x, y, 1120, 40), "NO FRIENDS RACING RIGHT NOW", line, Dim);
                y += 50;
            }
            int first = rows.IndexOf(Row.Friend);
            for (int i = 0; i < friends.Count; i++)
            {
                DrawRow(new Rect(x, y, 1120, 54), first + i, friends[i].Name + "'S RACE", Color.white);
                y += 60;
            }
            y += 10;
        }

        string heard = lan == null && open ? "CAN'T SEARCH THIS NETWORK"
                                           : "LOOKING" + searching;
        y = Section(x, y, "RACES ON THIS NETWORK", line);
        if (games.Count == 0)
        {
            NeonGui.Text(new Rect(x, y, 1120, 40), heard, line, Dim);
            return;
        }
        int offset = rows.IndexOf(Row.Game);
        for (int i = 0; i < games.Count; i++)
        {
            var g = games[i];
            bool described = NetSession.ReadSummary(g.Info, out var s);
            var track = described ? Tracks.Find(s.TrackId) : null;

            string name = described ? s.HostName + "'S RACE" : g.EndPoint.ToString();
            var name2 = new Rect(x, y + i * 60, 560, 54);
            DrawRow(name2, offset + i, name, Color.white);
            if (track != null) NeonGui.Text(new Rect(x + 580, name2.y, 360, 54), track.Name, NeonGui.Derive(value, 24), NeonTheme.PrimaryFor(track.Theme));
            bool sameGame = described && s.Version == NetSession.Version;
            NeonGui.Text(new Rect(x + 950, name2.y, 170, 54), sameGame ? s.Players + " / " + MaxPlayers : described ? "v" + s.Version : "?", NeonGui.Derive(value, 24),
                         sameGame ? Color.white : Warn);
        }
    }

    // A small heading over whatever follows it, with a line under it.
    static float Section(float x, float y, string title, GUIStyle label)
    {
        NeonGui.Text(new Rect(x, y, 1120, 30), title, label, new Color(Dim.r, Dim.g, Dim.b, 0.9f));
        NeonGui.Box(new Rect(x, y + 34, 1120, 2), new Color(Dim.r, Dim.g, Dim.b, 0.3f));
        return y + 46;
    }

    // The room: racers down one side with their glow, and what's being raced on the other,
    // with what the host can do with it.
    void DrawLobby(float x, NetSession s)
    {
        var body = NeonGui.Derive(value, 20);
        var detail = NeonGui.Derive(small, 18, TextAnchor.MiddleLeft);

        string scope = s.OverSteam ? (s.IsHost ? "HOSTING ON STEAM  ·  FRIENDS ONLY" : "RACING WITH " + s.Address + " ON STEAM") : null;
        if (scope != null)
        {
            NeonGui.Text(new Rect(x, 135, 1120, 28), scope, body, Color.white);
            if (s.IsHost) NeonGui.Text(new Rect(x, 165, 1120, 26), "INVITE FRIENDS, OR THEY JOIN FROM THEIR STEAM FRIENDS LIST (JOIN GAME)", detail, Dim);
        }
        else if (s.IsHost)
        {
            string addresses = this.addresses != null && this.addresses.Count > 0 ? string.Join("  OR  ", this.addresses) : "NONE FOUND";
            string port = NetSession.Port == DirectIpTransport.DefaultPort ? "" : ":" + NetSession.Port;
            NeonGui.Text(new Rect(x, 128, 1120, 28), "ON THE SAME ROUTER OR WI-FI, FRIENDS JOIN WITH  " + addresses + port + "   (OR FIND YOUR RACE IN THEIR LIST)", body, Color.white);
            // What's in the way, when something is; otherwise how to be reached over the internet.
            string blocked = FirewallCheck.Current == FirewallCheck.State.Blocked
                ? "WINDOWS FIREWALL IS BLOCKING ZALVEZO ON THIS PC, SO FRIENDS CAN'T JOIN: CHOOSE ALLOW THROUGH FIREWALL"
                : FirewallCheck.Current == FirewallCheck.State.NotAllowed
                ? "WINDOWS FIREWALL HASN'T LET ZALVEZO IN ON THIS " + (FirewallCheck.Network == "Public" ? "PUBLIC " : "")
                  + "NETWORK, SO FRIENDS CAN'T JOIN: CHOOSE ALLOW THROUGH FIREWALL"
                : null;
            if (blocked != null) NeonGui.Text(new Rect(x, 158, 1120, 26), blocked, detail, NeonTheme.BrandPink);
            else NeonGui.Text(new Rect(x, 158, 1120, 26),
                FirewallCheck.Current == FirewallCheck.State.Checking ? "CHECKING WINDOWS FIREWALL..."
                    : "OVER THE INTERNET: FORWARD UDP PORT " + NetSession.Port + " TO THIS PC AND GIVE YOUR PUBLIC ADDRESS, OR SHARE A VPN SUCH AS TAILSCALE", detail, Dim);
        }
        else NeonGui.Text(new Rect(x, 135, 1120, 28), "CONNECTED TO " + s.Address.ToUpperInvariant(), body, Color.white);

        float y = 220;
        NeonGui.Text(new Rect(x, y, 520, 30), "RACERS", body, new Color(Dim.r, Dim.g, Dim.b, 0.9f));
        NeonGui.Box(new Rect(x, y + 34, 520, 2), new Color(Dim.r, Dim.g, Dim.b, 0.3f));
        y += 50;
        for (int slot = 0; slot < MaxPlayers; slot++)
        {
            var who = s.Players.Find(n => n.Slot == slot);
            var dot = new Rect(x, y + slot * 62, 520, 54);
            NeonGui.Box(dot, new Color(1f, 1f, 1f, 0.03f));
            if (who == null)
            {
                NeonGui.Text(new Rect(dot.x + 24, dot.y, 300, dot.height), "OPEN", NeonGui.Derive(value, 22), new Color(Dim.r, Dim.g, Dim.b, 0.4f));
                continue;
            }
            var glow = who.GlowColour;
            NeonGui.Box(new Rect(dot.x, dot.y, 6, dot.height), glow);
            NeonGui.Glow(new Rect(dot.x + 24, dot.y, 300, dot.height), who.Name, NeonGui.Derive(value, 24), glow);
            var tags = new List<string>();
            if (who.Slot == 0) tags.Add("HOST");
            if (who.Slot == s.LocalSlot) tags.Add("YOU");
            if (who.Demo) tags.Add("TRIAL");
            NeonGui.Text(new Rect(dot.x + 300, dot.y, 205, dot.height), string.Join("  ", tags), NeonGui.Derive(value, 18, TextAnchor.MiddleRight), Dim);
        }

        float rx = x + 600f;
        y = 220;
        NeonGui.Text(new Rect(rx, y, 520, 30), "THE RACE", body, new Color(Dim.r, Dim.g, Dim.b, 0.9f));
        NeonGui.Box(new Rect(rx, y + 34, 520, 2), new Color(Dim.r, Dim.g, Dim.b, 0.3f));
        y += 60;
        var track = s.Track;
        var tint = track != null ? NeonTheme.PrimaryFor(track.Theme) : Color.white;
        string trackName = track?.Name ?? "?";
        string laps = track == null ? "" : track.Loop ? s.Laps + " LAP" + (s.Laps == 1 ? "" : "S") : track.Drag ? "DRAG RACE" : "POINT TO POINT";
        if (s.IsHost)
        {
            for (int i = 0; i < rows.Count; i++, y += 66)
            {
                var r = new Rect(rx, y, 520, 60);
                switch (rows[i])
                {
                    case Row.Track:
                        ArrowClicks(r, i, Row.Track, "<  " + trackName + "  >");
                        DrawRow(r, i, i == selected ? "<  " + trackName + "  >" : trackName, tint);
                        NeonGui.Text(new Rect(rx, y + 52, 520, 26), track?.Location ?? "", detail, Dim);
                        y += 30; // the place after the name, like a track's own line
                        break;
                    case Row.Laps:
                        ArrowClicks(r, i, Row.Laps, "<  " + laps + "  >");
                        DrawRow(r, i, i == selected ? "<  " + laps + "  >" : laps, Color.white);
                        break;
                    case Row.Invite:   DrawRow(r, i, "INVITE FRIENDS", NeonTheme.Accent); break;
                    case Row.Start:  DrawRow(r, i, "START RACE", NeonTheme.Primary); break;
                    case Row.Firewall: DrawRow(r, i, FirewallCheck.Fixing ? "ASKING WINDOWS..." : "ALLOW THROUGH FIREWALL", NeonTheme.BrandPink); break;
                    case Row.Leave:    DrawRow(r, i, "LEAVE", Color.white); break;
                }
            }
            if (!track.Loop) NeonGui.Text(new Rect(rx, y, 520, 26), laps, detail, Dim);
        }
        else
        {
            NeonGui.Glow(new Rect(rx, y, 520, 60), trackName, item, tint);
            NeonGui.Text(new Rect(rx, y + 52, 520, 26), track?.Location ?? "", detail, Dim);
            NeonGui.Text(new Rect(rx, y + 90, 520, 40), laps, NeonGui.Derive(value, 26), Color.white);
            NeonGui.Text(new Rect(rx, y + 150, 520, 30), s.HostRacing ? "THE HOST IS STILL IN THE LAST RACE" : "THE HOST PICKS THE TRACK AND STARTS THE RACE", detail, Dim);
            DrawRow(new Rect(rx, y + 210, 520, 60), 0, "LEAVE", Color.white);
        }

        if (s.AnyDemo) NeonGui.Text(new Rect(rx, 820, 520, 26), "A RACER ON THE TRIAL IS HERE: TRIAL TRACKS ONLY", detail, NeonTheme.BrandPink);
        NeonGui.Text(new Rect(rx, 850, 520, 26), "JUST FOR FUN: NOTHING IN AN ONLINE RACE COUNTS", detail, Dim);
    }

    // Test seam - these do what the rows do, without needing a screen drawn.
    public void TestHost(bool steam = false) { Host(steam); }
    public void TestStepTrack(int step) { Step(Row.Track, step); }
    public void TestStepLaps(int step) { Step(Row.Laps, step); }
    public void TestLeave() { LeaveSession(); }
    public void TestStart() { NetSession.Current?.StartRace(); }
}

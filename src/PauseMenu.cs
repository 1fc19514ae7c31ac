using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// Esc / gamepad Start during a race (or its countdown): stops the simulation and shows
    /// the pause card. RESUME continues, RESTART launches a fresh race, PHOTO MODE opens the
    /// capture menu, SAVE & QUIT saves the race and returns to the title, QUIT TO TITLE
    /// returns without keeping it (online: leaves the race), and QUIT GAME just exits.
    ///
    /// Mechanism: Time.timeScale 0 halts the simulation and AudioListener.pause freezes
    /// the mix. An online race is never frozen; its controls are suspended instead.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        public const Item ItemSaveAndQuit = Item.SaveAndQuit;

        static Color Cyan => NeonTheme.Primary;
        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        static Color Magenta => NeonTheme.Accent;

        public enum Item
        {
            Resume,
            Restart,
            Photo,
            Settings,
            SaveAndQuit,
            QuitToTitle,
            QuitGame
        }

        static string Label(Item i) => i switch
        {
            Item.Resume => "RESUME",
            Item.Restart => RaceManager.TimeTrial ? "RESTART TRIAL" : "RESTART RACE",
            Item.Photo => "PHOTO MODE",
            Item.Settings => "SETTINGS",
            Item.SaveAndQuit => "SAVE & QUIT TO TITLE",
            Item.QuitToTitle => RaceManager.Online ? "LEAVE RACE" : "QUIT TO TITLE",
            _ => "QUIT GAME"
        };

        // Save & Quit and Restart are gone in online: the clean exits are
        // RESUME and LEAVE RACE.
        Item[] Items
        {
            get
            {
                if (race?.Net != null)
                    return new[] { Item.Resume, Item.Settings, Item.QuitToTitle, Item.QuitGame };
                var items = new List<Item> { Item.Resume, Item.Restart };
                // Photo mode only while racing solo.
                if (race != null && race.Phase == RacePhase.Racing && photo != null
                    && race.Player2 == null)
                    items.Add(Item.Photo);
                items.Add(Item.Settings);
                // Suspend-save only exists outside time trials, and a two-seat pair
                // can't come back as either - hiding the row beats letting it fire
                // and fail, which is what a dead option reads as.
                if (!RaceManager.TimeTrial && race?.Player2 == null)
                    items.Add(Item.SaveAndQuit);
                items.Add(Item.QuitToTitle);
                items.Add(Item.QuitGame);
                return items.ToArray();
            }
        }

        public static bool Paused { get; private set; }

        PhotoMode photo;
        static bool pauseClicked;
        public void Init(RaceManager race, PhotoMode photo) { this.race = race; this.photo = photo; }

        bool CanPause => race != null
            && (race.Phase == RacePhase.Countdown || race.Phase == RacePhase.Racing);

        RaceManager race;
        bool open;
        int selected;
        GUIStyle title;
        GUIStyle item;
        GUIStyle small;

        static bool AnyPad(Func<Gamepad, bool> pressed)
        {
            foreach (var g in Gamepad.all)
                if (pressed(g)) return true;
            return false;
        }

        /// <summary>The pause button the on-screen HUD draws on a phone.</summary>
        public static void PauseClicked() => pauseClicked = true;

        static bool TogglePressed =>
            (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
            || AnyPad(g => g.startButton.wasPressedThisFrame);

        int lostSeen;
        float guard = 0.05f;
        float openedAt;
        string saveError;
        float saveErrorAt;

        // The unplugged-pad alert: one bit per seat.
        int LostPads => race?.Player2 == null ? 0
            : (!race.Player.Finished && PlayerCraftInput.PadLost(0) ? 1 : 0)
              | (!race.Player2.Finished && PlayerCraftInput.PadLost(1) ? 2 : 0);

        // A seat whose pad is unplugged and that has no keyboard to fall back on
        // can't steer, so RESUME guards instead of stranding it.
        bool Stranded
        {
            get
            {
                int lost = LostPads;
                for (int s = 0; s < 2; s++)
                    if ((lost & 1 << s) != 0 && PlayerCraftInput.KeyboardFor(s) == null)
                        return true;
                return false;
            }
        }

        readonly MenuMotion motion = new MenuMotion();

        void Update()
        {
            // Pads can appear mid-pause: reseat before the menu reads any choice
            // this frame.
            PlayerCraftInput.Reseat();
            int lost = LostPads;
            bool newlyLost = (lost & ~lostSeen) != 0;
            lostSeen = lost;
            // A finished online race has nothing to resume or leave - drop the
            // card at once.
            if (open && race?.Net != null && race.Phase == RacePhase.Finished)
                SetPaused(false);
            if (!open)
            {
                // A tap on the HUD's pause button counts the same as Esc. The
                // latch is taken even while the stop is impossible, so a tap in
                // a briefing can't leave one waiting for the race.
                bool tapped = pauseClicked;
                pauseClicked = false;
                if (CanPause && (TogglePressed || tapped))
                    SetPaused(true);
                else if (CanPause && newlyLost)
                    SetPaused(true, auto: true);   // yanked out: we've stopped, say so
                return;
            }
            // Settings stacks over PAUSED and owns its own input (incl. Esc).
            if (SettingsMenu.IsOpen || CrashPrompt.IsOpen) return;
            // Photo takes hold the same way; it owns input until it closes.
            if (PhotoMode.Active || PhotoMode.ClosedFrame == Time.frameCount) return;

            // The key that opened the card must not also count as a choice on it.
            if (Time.unscaledTime - openedAt < guard) return;

            if (TogglePressed || AnyPad(g => g.buttonEast.wasPressedThisFrame)) // B = back
            {
                if (Stranded) { MenuSounds.Play(MenuSound.Denied); return; }
                MenuSounds.Play(MenuSound.Back);
                SetPaused(false);
                return;
            }
            var k = Keyboard.current;
            bool up = k?.upArrowKey.wasPressedThisFrame == true
                   || k?.wKey.wasPressedThisFrame == true
                   || InputPrompts.StickUp
                   || AnyPad(g => g.dpad.up.wasPressedThisFrame);
            bool down = k?.downArrowKey.wasPressedThisFrame == true
                     || k?.sKey.wasPressedThisFrame == true
                     || InputPrompts.StickDown
                     || AnyPad(g => g.dpad.down.wasPressedThisFrame);
            bool confirm = k?.enterKey.wasPressedThisFrame == true
                        || k?.spaceKey.wasPressedThisFrame == true
                        || AnyPad(g => g.buttonSouth.wasPressedThisFrame);

            var items = Items;
            if (up) selected = (selected + items.Length - 1) % items.Length;
            if (down) selected = (selected + 1) % items.Length;
            if (up || down) MenuSounds.Play(MenuSound.Move);
            if (confirm) Activate(items[selected]);
        }

        void OnApplicationFocus(bool focused)
        {
            if (!focused && !open && CanPause && !Automated)
                SetPaused(true, auto: true);
        }

        // Automated runs (locked records, auto capture, the network race test)
        // must not pause on focus loss.
        static bool Automated =>
            RaceManager.RecordsLocked
            || AutoCapture.Requested(out _)
            || NetRaceTest.Running;

        // PAUSED means paused: the Steam overlay stops the race in step with
        // focus loss. Closing the overlay doesn't resume - the card waits,
        // like after any deliberate pause.
        void OnEnable() => SteamPlatform.OverlayOpened += OnOverlayOpened;
        void OnDisable() => SteamPlatform.OverlayOpened -= OnOverlayOpened;
        void OnOverlayOpened()
        {
            if (!open && CanPause) SetPaused(true, auto: true);
        }

        /// <summary>Test hooks: open, drive and close the card from outside.</summary>
        public void TestOpen() => SetPaused(true);
        public void TestSelect(int row) => selected = row;
        public void TestClose() => SetPaused(false);
        public void TestChoose(Item item) => Activate(item);
        public Item Selected => Items[Mathf.Clamp(selected, 0, Items.Length - 1)];

        void SetPaused(bool paused, bool auto = false)
        {
            if (paused && !open) { MenuSounds.Play(MenuSound.Tab); motion.Opened(); }
            if (!paused && open) motion.Closed();
            open = paused;
            bool freeze = paused && race?.Net == null;
            // Online the sim keeps stepping, so the card suspends the controls
            // instead of stopping the clock.
            PlayerCraftInput.Suspended = paused && !freeze;
            Paused = freeze;
            Time.timeScale = freeze ? 0f : 1f;
            AudioListener.pause = freeze;
            if (paused)
            {
                selected = 0;   // fresh card always reopens on RESUME
                openedAt = Time.unscaledTime;
                // An automatic pause holds input back longer, so a key still
                // held when it opened doesn't pick a row.
                guard = auto ? 0.6f : 0.05f;
            }
        }

        void Activate(Item i)
        {
            // RESUME is refused while a seat has nothing left to steer with.
            if (i is Item.Resume && Stranded)
            {
                MenuSounds.Play(MenuSound.Denied);
                return;
            }
            MenuSounds.Play(i is Item.Resume or Item.QuitToTitle or Item.QuitGame
                ? MenuSound.Back
                : MenuSound.Confirm);
            switch (i)
            {
                case Item.Resume:
                    SetPaused(false);
                    break;
                case Item.Restart:
                    // Unpause first so ReturnToTitle's timeScale reset reads as a no-op.
                    SetPaused(false);
                    // Skip the title UI on the way back: restarting should feel instant.
                    TitleScreen.QuickRestart = true;
                    RaceManager.ReturnToTitle();
                    break;
                case Item.Photo:
                    photo.Open();
                    break;
                case Item.Settings:
                    SettingsMenu.Open();
                    break;
                case Item.SaveAndQuit:
                    try
                    {
                        SaveGame.Save(race.Def, race.Capture());
                    }
                    catch (Exception e)
                    {
                        // Progress lost silently is the worst outcome for this
                        // menu: the card says so instead of eating the attempt.
                        Debug.LogError($"[ZalveZo] Save failed: {e}");
                        saveError = "SAVE FAILED - " + e.GetType().Name.Replace("Exception", "").ToUpperInvariant();
                        saveErrorAt = Time.unscaledTime;
                        break;
                    }
                    SetPaused(false);
                    RaceManager.ReturnToTitle();
                    break;
                case Item.QuitToTitle:
                    SetPaused(false);
                    if (race.Net != null) race.Net.Leave();
                    else RaceManager.ReturnToTitle();
                    break;
                case Item.QuitGame:
                    SetPaused(false);
                    Application.Quit();
                    break;
            }
        }

        void OnDestroy()
        {
            // Scene teardown (title handoff) must not strand the world frozen.
            if (open) SetPaused(false);
        }

        void OnGUI()
        {
            // Live standings under the title: the pilot's place and how far
            // the race has gone.
            string Run(RacerState r) => race.Track.Loop
                ? $"LAP {Mathf.Clamp(r.Lap, 1, race.Laps)}/{race.Laps}"
                : NeonGui.FormatDistance(race.Track.Length - r.Progress) + " TO GO";
            string Seat(string who, RacerState r) =>
                $"{who} {r.Position}/{race.Racers.Count}  {(r.Finished ? "HOME" : Run(r))}";

            if (!open && !motion.Drawing || race == null || PhotoMode.Active) return;
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle
                    { fontSize = 80, alignment = TextAnchor.MiddleCenter });
                item = NeonGui.WithDisplayFont(new GUIStyle
                    { fontSize = 32, alignment = TextAnchor.MiddleCenter });
                small = new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            }

            GUI.depth = -10;
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale;
            motion.Begin();
            GUI.color = new Color(1, 1, 1, motion.In);

            NeonGui.Box(new Rect(0, 0, w, 1080f), new Color(0.01f, 0f, 0.03f, 0.6f));
            motion.BeginPanel();
            var card = new Rect(w * 0.5f - 330f, 130f, 660f, 800f);
            NeonGui.Box(card, new Color(0.02f, 0.01f, 0.06f, 0.88f));
            NeonGui.Box(new Rect(card.x, card.y, card.width, 4f), Magenta);
            NeonGui.Box(new Rect(card.x, card.yMax - 4f, card.width, 4f), Cyan);

            NeonGui.FlickerGlow(new Rect(card.x, card.y + 30f, card.width, 110f), "PAUSED", title, Magenta, 7);
            var r = race.Player;
            string status = race.Phase == RacePhase.Countdown
                ? "GET READY"
                : race.Player2 != null
                    ? Seat("P1", r) + "   ·   " + Seat("P2", race.Player2)
                    : (RaceManager.TimeTrial ? "TIME TRIAL" : $"P{r.Position}/{race.Racers.Count}") + "   ·   " + Run(r);
            NeonGui.Text(new Rect(card.x, card.y + 150f, card.width, 30f),
                $"{status}   ·   {NeonGui.FormatTime(race.RaceTime)}", small, Dim);

            if (saveError != null && Time.unscaledTime - saveErrorAt < 5f)
                NeonGui.Text(new Rect(card.x, card.y + 182f, card.width, 30f), saveError, small,
                    new Color(1f, 0.3f, 0.3f));
            else
            {
                // A yanked-out pad: say why the car stopped, not just that it did.
                int lost = LostPads;
                if (lost > 0)
                    NeonGui.Text(new Rect(card.x, card.y + 182f, card.width, 30f),
                        lost == 1 ? "P1'S PAD IS UNPLUGGED - USE THE KEYBOARD"
                        : lost == 2 ? "P2'S PAD IS UNPLUGGED - PLUG ONE IN"
                        : "BOTH PADS UNPLUGGED - PLUG ONE IN FOR P2",
                        small, NeonTheme.BrandPink);
            }
            // Pulse for the selection band.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);

            var items = Items;
            bool stranded = Stranded;
            // Hover glides the band. The mouse is the bridge into the keyboard
            // or pad navigation that the rest of the card runs on.
            for (int i = 0; i < items.Length && !SettingsMenu.IsOpen; i++)
                if (i != selected && motion.MovedOnto(new Rect(
                        card.x + 90f, card.y + 220f + i * 74, card.width - 180f, 62f)))
                {
                    selected = i;
                    MenuSounds.Play(MenuSound.Move);
                }
            if (selected < items.Length && !(stranded && items[selected] == Item.Resume))
            {
                var band = motion.Glide(
                    new Rect(card.x + 90f, card.y + 220f + selected * 74, card.width - 180f, 62f), 0);
                NeonGui.Box(band, new Color(Cyan.r, Cyan.g, Cyan.b, 0.08f));
                NeonGui.Box(new Rect(band.x, band.y + 8f, 6f, band.height - 16f),
                    new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
                NeonGui.Box(new Rect(band.xMax - 6f, band.y + 8f, 6f, band.height - 16f),
                    new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
            }

            for (int i = 0; i < items.Length; i++)
            {
                var row = new Rect(card.x + 90f, card.y + 220f + i * 74, card.width - 180f, 62f);
                bool sel = i == selected;
                if (stranded && items[i] == Item.Resume)
                {
                    if (sel) NeonGui.Box(new Rect(row.x, row.y + 8f, 6f, row.height - 16f),
                        new Color(Dim.r, Dim.g, Dim.b, pulse * 0.5f));
                    NeonGui.Text(row, Label(items[i]), item, new Color(Dim.r, Dim.g, Dim.b, 0.35f));
                }
                else if (sel)
                    NeonGui.Glow(row, Label(items[i]), item, i == 0 ? Cyan : Color.white);
                else
                    NeonGui.Text(row, Label(items[i]), item, Dim);
                // A click on a row picks it.
                if (!SettingsMenu.IsOpen && Event.current.type == EventType.MouseDown && row.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                    Activate(items[i]);
                }
            }

            NeonGui.Text(new Rect(card.x, card.yMax - 50f, card.width, 30f),
                InputPrompts.Either(
                    "ESC  resume   ·   ENTER  select",
                    InputPrompts.Pause + "  resume   ·   "
                    + InputPrompts.Confirm + "  select"),
                small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));

            motion.EndPanel();
        }
    }
}

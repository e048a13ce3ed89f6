/*
 * Draws the grid minigames each frame from the latest TileFall snapshot: it recolours tiles by
 * state, places player tokens from display positions, and refreshes a banner and a big countdown
 * text. Render calls Build to lay out tiles and tokens again whenever the match instance or the
 * snapshot size changes. Build reuses pooled Image and Token objects up to a 32x32 grid and the
 * codec's player cap. The banner is rewritten only when an integer key built from the shown values
 * changes. The countdown remembers the last second shown, so each tick or GO sound plays once.
 * Reset clears this cached state, which forces a rebuild on the next Render.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.TileFall;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// Tile Fall and Dodge the Lasers - a grid of tiles that fall away behind running players, or zap
    /// warning lines that sweep across (Dodge reads the same snapshot, painting a line instead of a
    /// hole). In Ghost Tag the banner shows who is IT and the local player's IT time.
    /// </summary>
    internal sealed class TileFallView : IGameView
    {
        /// <summary>
        /// Caps the pooled tile array at 32x32 = 1024 images. Build clamps the layout width and
        /// height to this.
        /// </summary>
        private const int MaxGrid = 32;

        private static readonly Color Intact = new Color(0.36f, 0.27f, 0.20f);
        private static readonly Color CrackStart = new Color(0.62f, 0.42f, 0.16f);
        private static readonly Color CrackEnd = new Color(0.85f, 0.18f, 0.10f);
        private static readonly Color Doomed = new Color(0.45f, 0.05f, 0.05f);
        private static readonly Color Hole = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color WarnStart = new Color(0.55f, 0.48f, 0.16f);
        private static readonly Color WarnEnd = new Color(0.95f, 0.75f, 0.15f);
        private static readonly Color Zap = new Color(0.55f, 0.95f, 1f);
        private static readonly Color ItRing = new Color(0.95f, 0.15f, 0.12f);

        private readonly RectTransform _root;
        private readonly RectTransform _board;
        private readonly TextMeshProUGUI _banner;
        private readonly TextMeshProUGUI _big;
        /// <summary>
        /// Entries are created lazily in Build. When a smaller grid follows, surplus entries are
        /// only hidden, not destroyed.
        /// </summary>
        private readonly Image[] _tiles = new Image[MaxGrid * MaxGrid];
        private readonly Token[] _tokens = new Token[SnapshotCodec.MaxPlayers];
        private int _w;
        private int _h;
        private float _cell;
        /// <summary>
        /// The match the current layout was built for. Render compares it by reference to detect a
        /// new match.
        /// </summary>
        private ClientMatch _built;
        /// <summary>
        /// The previous frame's local alive state. A change from true to false plays the fall sound
        /// once.
        /// </summary>
        private bool _wasAliveLocal = true;
        /// <summary>
        /// The last countdown second shown: -1 means none yet, and 0 means the GO sound has played.
        /// </summary>
        private int _lastCountdown = -1;
        /// <summary>
        /// Real-time deadline for showing "GO!". Every countdown frame pushes it 0.6 s past the
        /// current time.
        /// </summary>
        private float _goUntil;
        /// <summary>
        /// Key of the banner text last written. -1 forces the next comparison to rewrite the
        /// banner.
        /// </summary>
        private int _bannerKey = -1;

        internal TileFallView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "TileFallView"));
            _banner = ArcadeOverlay.Text(_root, "", 24, TextAlignmentOptions.Center, ArcadeTheme.Text, "Banner");
            ArcadeOverlay.Anchor(_banner.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -34f), new Vector2(0f, 0f));
            _banner.richText = true;
            _board = UiFactory.Rect(_root, "Board");
            _board.anchorMin = _board.anchorMax = new Vector2(0.5f, 0.5f);
            _board.pivot = new Vector2(0.5f, 0.5f);
            _board.anchoredPosition = new Vector2(0f, -14f);
            _big = ArcadeOverlay.Text(_root, "", 120, TextAlignmentOptions.Center, ArcadeTheme.Accent, "Countdown");
            UiFactory.Fill(_big.rectTransform);
            _big.fontStyle = FontStyles.Bold;
        }

        public bool Handles(GameId game) => Games.IsGrid(game);

        public void SetActive(bool active) => _root.gameObject.SetActive(active);

        public void Reset()
        {
            _built = null;
            _w = _h = 0;
            _wasAliveLocal = true;
            _lastCountdown = -1;
            _goUntil = 0f;
            _bannerKey = -1;
            ArcadeOverlay.SetText(_banner, "");
            ArcadeOverlay.SetText(_big, "");
        }

        public void Render(RenderState s, ArcadeOverlay overlay)
        {
            var client = s.Client;
            var match = client.Match;
            var tf = match?.TileFall;
            // Without a match carrying grid state nothing is updated, and the banner keeps
            // whatever it last showed.
            if (match == null || tf == null) return;
            var snap = tf.Latest;
            if (snap == null)
            {
                ArcadeOverlay.SetText(_banner, "Waiting for the host...");
                return;
            }
            // A new match object or changed snapshot dimensions triggers a rebuild, which also
            // resets the banner key and countdown state.
            if (!ReferenceEquals(match, _built) || snap.Width != _w || snap.Height != _h)
                Build(snap.Width, snap.Height, match.Participants.Count, client, match);

            float dt = Time.unscaledDeltaTime;
            // Clamped to at least 1 so the timer-over-crack fractions below never divide by zero.
            // A timer equal to crack gives the start colour and zero gives the end colour; with
            // crack 6 and timer 3 the colour sits halfway.
            int crack = Mathf.Max(1, match.Start.CrackTicks);
            // Oscillates between 0 and 1 at 14 rad/s of real time (about 2.2 Hz). All flashing
            // effects this frame share this one value.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 14f);

            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                {
                    // Row-major index: x 3, y 2 on a width of 10 gives 23.
                    int i = y * _w + x;
                    var img = _tiles[i];
                    if (match.Game == GameId.Dodge)
                    {
                        // the Fallen state is a fired zap: it flashes
                        if (snap.Tiles[i] == TileState.Fallen) img.color = Color.Lerp(Zap, Color.white, pulse);
                        else if (snap.Tiles[i] == TileState.Cracking)
                            img.color = Color.Lerp(WarnEnd, WarnStart, (float)snap.Timers[i] / crack)
                                        * (0.85f + 0.15f * pulse);
                        else img.color = Intact;
                        continue;
                    }
                    switch (snap.Tiles[i])
                    {
                        case TileState.Fallen:
                            img.color = Hole;
                            break;
                        case TileState.Cracking:
                            // For a participant, a cracking tile the predictor marks as doomed at
                            // local time pulses between Doomed and halfway toward CrackEnd, since
                            // pulse * 0.5 stays within 0 to 0.5.
                            if (tf.IsParticipant && tf.Predictor.IsDoomed(x, y, s.LocalMs))
                                img.color = Color.Lerp(Doomed, CrackEnd, pulse * 0.5f);
                            else
                                img.color = Color.Lerp(CrackEnd, CrackStart,
                                    (float)snap.Timers[i] / crack);
                            break;
                        default:
                            img.color = Intact;
                            break;
                    }
                }

            int alive = 0;
            // Bounded by both the participant count and the token pool, so extra participants get
            // no token.
            for (int slot = 0; slot < match.Participants.Count && slot < _tokens.Length; slot++)
            {
                var t = _tokens[slot];
                if (!tf.GetDisplay(slot, out float vx, out float vy, out bool vAlive))
                {
                    t.Root.gameObject.SetActive(false);
                    continue;
                }
                if (vAlive) alive++;
                Vector2 cellPos = CellPos(vx, vy);
                // The local token eases toward its target at 14 cells per second. Other tokens
                // jump straight to the reported position.
                if (slot == tf.LocalSlot)
                    t.Pos = Vector2.MoveTowards(t.Pos, cellPos, _cell * 14f * dt);
                else t.Pos = cellPos;
                // On the first frame after Build, the token jumps to its cell instead of sliding
                // from wherever it was before.
                if (!t.Placed) { t.Pos = cellPos; t.Placed = true; }
                t.Root.anchoredPosition = t.Pos;
                // A live token whose rounded cell is already Fallen counts as doomed and pulses
                // between 0.8 and 0.9 scale.
                bool doomed = vAlive
                              && snap.TileAt(Mathf.RoundToInt(vx), Mathf.RoundToInt(vy)) == TileState.Fallen;
                // Death grows by 2 per second once the player is not alive. After 0.5 s the token
                // is fully faded at 20 % scale and then hidden.
                if (!vAlive) t.Death = Mathf.Min(1f, t.Death + dt * 2f);
                float sc = (1f - t.Death * 0.8f) * (doomed ? 0.8f + 0.1f * pulse : 1f);
                t.Root.localScale = new Vector3(sc, sc, 1f);
                t.Body.color = WithAlpha(t.Body.color, 1f - t.Death);
                bool itRing = snap.IsTag && snap.ItSlot == slot;
                t.Ring.color = itRing
                    ? WithAlpha(ItRing, 0.6f + 0.4f * pulse)
                    : WithAlpha(Color.white, slot == tf.LocalSlot ? 1f - t.Death : 0f);
                // The IT token's scale is forced to 1.15, overriding the death and doomed scaling
                // set above.
                if (itRing) t.Root.localScale = new Vector3(1.15f, 1.15f, 1f);
                t.Letter.alpha = 1f - t.Death;
                t.Root.gameObject.SetActive(t.Death < 1f);
            }

            // the local player just went down: play the fall sting
            bool aliveLocal = !tf.IsParticipant || tf.Predictor.HasState && tf.Predictor.Alive;
            if (tf.IsParticipant && _wasAliveLocal && !aliveLocal) Sfx.Play(SfxKind.Fall);
            _wasAliveLocal = aliveLocal;

            if (snap.IsTag)
                TagBanner(snap, tf, client, match);
            else
            {
                // Packs participation (0 spectator, 1 down, 2 alive) * 1000 + alive * 10 +
                // participant count. For example, a live participant with 3 of 4 alive gives 2034.
                int key = (tf.IsParticipant ? (aliveLocal ? 2 : 1) : 0) * 1000 + alive * 10
                          + match.Participants.Count;
                if (key != _bannerKey)
                {
                    _bannerKey = key;
                    string line;
                    if (!tf.IsParticipant) line = "Spectating - you are in the next match";
                    else if (!aliveLocal)
                        line = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">"
                               + (match.Game == GameId.Dodge ? "Zapped!" : "You fell!")
                               + "</color>  Watch the others finish.";
                    else if (match.Game == GameId.Dodge)
                        line = "Yellow lines zap a moment later. Get out of the way!";
                    else line = "Keep moving! Tiles fall 0.6 s after you step on them.";
                    ArcadeOverlay.SetText(_banner, line + "   <color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim)
                                          + ">alive " + alive + "/" + match.Participants.Count + "</color>");
                }
            }

            // Milliseconds until the match starts, on the server clock.
            long cd = match.Start.StartAtMs - s.ServerMs;
            if (cd > 0)
            {
                // Rounds up to whole seconds: 2500 ms shows 3, 999 ms shows 1.
                int sec = (int)(cd / 1000) + 1;
                if (sec != _lastCountdown) { _lastCountdown = sec; Sfx.Play(SfxKind.Tick); }
                ArcadeOverlay.SetText(_big, ArcadeOverlay.Number(sec));
                _goUntil = Time.realtimeSinceStartup + 0.6f;
            }
            else if (Time.realtimeSinceStartup < _goUntil)
            {
                // "GO!" appears only within 0.6 s after a countdown frame. A client that never saw
                // the countdown gets no GO text or sound.
                if (_lastCountdown != 0) { _lastCountdown = 0; Sfx.Play(SfxKind.Go); }
                ArcadeOverlay.SetText(_big, "GO!");
            }
            else ArcadeOverlay.SetText(_big, "");
        }

        private void TagBanner(TileFallSnapshot snap, TileFallClientView v, ArcadeClient c, ClientMatch m)
        {
            // Integer milliseconds per tick, with the rate clamped to at least 1; a rate of 20
            // gives 50.
            int msPerTick = 1000 / Mathf.Max(1, m.Start.TickRate);
            // IT time in tenths of a second: 37 ticks * 50 / 100 = 18, shown as "1.8 s". The value
            // is -1 for spectators or a slot outside the array, which hides the time.
            int myTime = v.IsParticipant && v.LocalSlot < snap.ItTicks.Length
                ? snap.ItTicks[v.LocalSlot] * msPerTick / 100
                : -1;
            // The 500000 offset keeps tag keys away from the non-tag banner keys. For example,
            // ItSlot 2 with myTime 18 gives 520018.
            int key = 500000 + snap.ItSlot * 10000 + myTime;
            if (key == _bannerKey) return;
            _bannerKey = key;
            string line;
            // A negative ItSlot means nobody is IT, so only the game title is shown.
            if (snap.ItSlot < 0) line = "Ghost Tag";
            else if (snap.ItSlot == v.LocalSlot)
                line = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">You are IT!</color> Touch someone to pass it on.";
            else line = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">"
                        + ArcadeOverlay.Trim(Names.Of(c, m.Participants[snap.ItSlot]), 16)
                        + "</color> is IT. Stay away!";
            if (myTime >= 0)
                line += "   <color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">your IT time " + myTime / 10 + "."
                        + myTime % 10 + " s</color>";
            ArcadeOverlay.SetText(_banner, line);
        }

        private void Build(int w, int h, int players, ArcadeClient c, ClientMatch m)
        {
            _built = m;
            _w = Mathf.Min(w, MaxGrid);
            _h = Mathf.Min(h, MaxGrid);
            _wasAliveLocal = true;
            _lastCountdown = -1;
            _bannerKey = -1;

            Rect r = _root.rect;
            // Uses the smaller of the width and the height minus 50, falling back to 820x600
            // before layout has given the rect a size. With that fallback, min(820, 550) = 550.
            float area = Mathf.Min(r.width > 0f ? r.width : 820f, (r.height > 0f ? r.height : 600f) - 50f);
            // Each cell is at least 16/size units and floored to whole units; 550 over a 10x10
            // grid gives 55.
            _cell = Mathf.Floor(Mathf.Max(16f, area) / Mathf.Max(_w, _h));
            _board.sizeDelta = new Vector2(_cell * _w, _cell * _h);

            for (int i = 0; i < _tiles.Length; i++)
            {
                bool used = i < _w * _h;
                // Tile images are created only the first time a larger grid needs them.
                if (_tiles[i] == null && used)
                {
                    _tiles[i] = UiFactory.Rect(_board, "Tile" + i).gameObject.AddComponent<Image>();
                    _tiles[i].sprite = TexGen.RoundedRect(6, 0);
                    _tiles[i].type = Image.Type.Sliced;
                    _tiles[i].raycastTarget = false;
                }
                var img = _tiles[i];
                if (img == null) continue;
                img.gameObject.SetActive(used);
                if (!used) continue;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // A 4-unit gap is left between tiles.
                rt.sizeDelta = new Vector2(_cell - 4f, _cell - 4f);
                // Anchored at the board's top-left, so rows go down with negative y. Index 23 on
                // width 10 is column 3, row 2, centred at (3.5 * cell, -2.5 * cell).
                rt.anchoredPosition = new Vector2((i % _w + 0.5f) * _cell, -(i / _w + 0.5f) * _cell);
            }

            for (int slot = 0; slot < _tokens.Length; slot++)
            {
                // Every pool slot gets a token. Slots at or beyond the player count stay hidden.
                if (_tokens[slot] == null) _tokens[slot] = new Token(_board, slot);
                var t = _tokens[slot];
                bool used = slot < players;
                t.Root.gameObject.SetActive(used);
                if (!used) continue;
                t.Root.sizeDelta = new Vector2(_cell * 0.72f, _cell * 0.72f);
                t.Body.color = ArcadeTheme.Slot[slot];
                t.Ring.color = Color.white;
                string name = Names.Of(c, m.Participants[slot]);
                // The token shows the uppercased first letter of the name, or "?" for an empty
                // name.
                ArcadeOverlay.SetText(t.Letter, name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?");
                t.Letter.fontSize = _cell * 0.42f;
                t.Death = 0f;
                // Clearing Placed makes the next Render snap the token to its cell.
                t.Placed = false;
                t.Root.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Uses the same centring as the tiles, but accepts fractional cell coordinates for tokens
        /// between cells.
        /// </summary>
        private Vector2 CellPos(float x, float y) => new Vector2((x + 0.5f) * _cell, -(y + 0.5f) * _cell);

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// Pooled visuals for one player slot: a coloured circle body, a ring image drawn around it
        /// and an initial letter. Pos holds the smoothed on-screen position, Placed marks whether
        /// it was set since Build, and Death runs from 0 (alive) to 1 (hidden).
        /// </summary>
        private sealed class Token
        {
            internal readonly RectTransform Root;
            internal readonly Image Body;
            internal readonly Image Ring;
            internal readonly TextMeshProUGUI Letter;
            internal Vector2 Pos;
            internal bool Placed;
            internal float Death;

            internal Token(RectTransform board, int slot)
            {
                Root = UiFactory.Rect(board, "Player" + slot);
                Root.anchorMin = Root.anchorMax = new Vector2(0f, 1f);
                Root.pivot = new Vector2(0.5f, 0.5f);
                Body = Root.gameObject.AddComponent<Image>();
                Body.sprite = TexGen.Circle(64);
                Body.raycastTarget = false;
                var ring = UiFactory.Fill(UiFactory.Rect(Root, "Ring"), -4f).gameObject.AddComponent<Image>();
                ring.sprite = TexGen.Circle(64, 5);
                ring.raycastTarget = false;
                Ring = ring;
                Letter = ArcadeOverlay.Text(Root, "", 20, TextAlignmentOptions.Center,
                    new Color(0.08f, 0.06f, 0.05f), "Initial");
                UiFactory.Fill(Letter.rectTransform);
                Letter.fontStyle = FontStyles.Bold;
            }
        }
    }
}

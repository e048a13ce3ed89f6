/*
 * Draws the three non-board round games on one shared layout built in the constructor: counting a
 * parade, repeating an arrow sequence and a four-choice quiz. Render runs every frame. It
 * refreshes the header and shows the countdown before the start time, then calls RenderCount,
 * RenderMemory or RenderQuiz by game, and finally Results. Reference fields remember which round,
 * result and roster objects were last drawn, so sounds fire and text is rebuilt only when those
 * objects change. Reset clears that memory, and Header and Results share one StringBuilder.
 */
using System.Text;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Rounds;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// Everything that is not a board: the counter parade, the memory boxes and the quiz panel. One header
    /// for all three because a round needs the same information and only one of them fits on the screen.
    /// </summary>
    internal sealed class RoundGameView : IGameView
    {
        /// <summary>
        /// Builds every widget up front and hides the root, so Render only toggles, moves and
        /// retexts them. A pool of MaxChips chips lives inside the lane rect, so parade entries
        /// never create objects.
        /// </summary>
        internal RoundGameView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "RoundGameView"), 0f);

            _header = ArcadeOverlay.Text(_root, "", 22f, TextAlignmentOptions.Center, ArcadeTheme.Text, "Header");
            ArcadeOverlay.Anchor(_header.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -60f), new Vector2(0f, 0f));
            _header.richText = true;

            _title = ArcadeOverlay.Text(_root, "", 30f, TextAlignmentOptions.Center, ArcadeTheme.Accent, "Title");
            ArcadeOverlay.Anchor(_title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(10f, -150f), new Vector2(-10f, -62f));
            _title.richText = true;

            _lanes = UiFactory.Rect(_root, "Lanes");
            ArcadeOverlay.Anchor(_lanes, new Vector2(0f, 0.36f), new Vector2(0.78f, 0.74f), Vector2.zero, Vector2.zero);
            // RectMask2D clips the chips to the lane area, so a chip that is partly outside the
            // lanes is cut at the edge.
            _lanes.gameObject.AddComponent<RectMask2D>().enabled = true;
            for (int i = 0; i < MaxChips; i++) _chips[i] = new Chip(_lanes, i);

            _counter = ArcadeOverlay.Text(_root, "", 64f, TextAlignmentOptions.Center, ArcadeTheme.Good, "Counter");
            ArcadeOverlay.Anchor(_counter.rectTransform, new Vector2(0.78f, 0.36f), new Vector2(1f, 0.74f), Vector2.zero, Vector2.zero);
            _counter.richText = true;
            _counter.fontStyle = FontStyles.Bold;

            // The four answers form a cross, the same shape as the arrows shown on them.
            var centres = new[]
            {
                new Vector2(0.50f, 0.69f), new Vector2(0.78f, 0.55f), new Vector2(0.50f, 0.41f), new Vector2(0.22f, 0.55f),
            };
            // Boxes are built in the order up, right, down, left, which matches Arrows; memory and
            // quiz both rely on box i showing Arrows[i].
            for (int i = 0; i < 4; i++)
            {
                RectTransform rt = UiFactory.Place(UiFactory.Rect(_root, "Box" + i), centres[i], Vector2.zero,
                    new Vector2(330f, 74f), new Vector2(0.5f, 0.5f));
                _boxes[i] = rt.gameObject.AddComponent<Image>();
                _boxes[i].sprite = TexGen.RoundedRect(12);
                _boxes[i].type = Image.Type.Sliced;
                _boxes[i].raycastTarget = false;
                _boxText[i] = ArcadeOverlay.Text(rt, "", 26f, TextAlignmentOptions.Center, Color.white, "Label");
                UiFactory.Fill(_boxText[i].rectTransform, 6f);
                _boxText[i].richText = true;
            }

            _results = ArcadeOverlay.Text(_root, "", 21f, TextAlignmentOptions.Top, ArcadeTheme.Text, "Results");
            ArcadeOverlay.Anchor(_results.rectTransform, new Vector2(0.04f, 0f), new Vector2(0.96f, 0.33f), Vector2.zero, Vector2.zero);
            _results.richText = true;

            // The countdown number covers the whole root and is set to empty once the start time
            // has passed.
            _big = ArcadeOverlay.Text(_root, "", 110f, TextAlignmentOptions.Center, ArcadeTheme.Accent, "Countdown");
            UiFactory.Fill(_big.rectTransform, 0f);
            _big.fontStyle = FontStyles.Bold;

            // The view stays hidden until SetActive(true) is called.
            _root.gameObject.SetActive(false);
        }

        public bool Handles(GameId game) => Games.IsRound(game);

        public void SetActive(bool active)
        {
            // Compares first so an unchanged state does not call SetActive every frame.
            if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
        }

        public void Reset()
        {
            // Nulling the remembered objects makes the next Render treat its round as new, rebuild
            // the header and redraw any result. Setting _lastCountdown to -1 lets the first
            // countdown second tick.
            _built = _resultFor = _headerFor = null;
            _headerRoster = null;
            _lastCountdown = -1;
            _shownStep = -1;
            ArcadeOverlay.SetText(_big, "");
            ArcadeOverlay.SetText(_results, "");
        }

        public void Render(RenderState s, ArcadeOverlay overlay)
        {
            ArcadeClient c = s.Client;
            ClientMatch? m = c.Match;
            RoundClientView? v = m?.Round;
            // Nothing is drawn when there is no match or the match has no round view.
            if (m == null || v == null) return;

            Header(c, m, v);

            // Everyone sees the same count, including people watching from the audience.
            long until = m.Start.StartAtMs - s.ServerMs;
            // Uses server time, so every client shows the same count. secs is the whole seconds
            // left plus one: 2500 ms shows 3, 1000 ms shows 2 and 1 ms shows 1. The tick plays
            // only when that number changes.
            if (until > 0)
            {
                int secs = (int)(until / 1000) + 1;
                if (secs != _lastCountdown)
                {
                    _lastCountdown = secs;
                    Sfx.Play(SfxKind.Tick);
                }
                ArcadeOverlay.SetText(_big, ArcadeOverlay.Number(secs));
                ArcadeOverlay.SetText(_title, Games.Blurb(m.Game));
                ShowParade(false);
                ShowBoxes(false);
                return;
            }
            ArcadeOverlay.SetText(_big, "");

            RoundClientRound? r = v.Current;
            // Before the first round exists, only the title is shown.
            if (r == null)
            {
                ArcadeOverlay.SetText(_title, "Get ready...");
                ShowParade(false);
                ShowBoxes(false);
                return;
            }

            // A new round object resets the per-round trackers, so the first counter press,
            // entered arrow and sequence step of that round each get their sound.
            if (!ReferenceEquals(r, _built))
            {
                _built = r;
                _lastCounter = 0;
                _lastEntered = 0;
                _shownStep = -1;
                Sfx.Play(SfxKind.Prompt);
            }

            // Only a participant whose slot lies inside Alive and is still true can play;
            // spectators and eliminated players get the watching texts.
            bool playing = m.IsParticipant && m.LocalSlot < v.Alive.Length && v.Alive[m.LocalSlot];
            switch (m.Game)
            {
                case GameId.Memory: RenderMemory(r, s, playing); break;
                case GameId.CreatureCount: RenderCount(r, s, playing); break;
                // The quiz and any other round game fall here. resolved is true once the last
                // result belongs to this round, and that reveals the right answer.
                default: RenderQuiz(r, s, playing, v.LastResult != null && v.LastResult.Round == r.Prompt.Round); break;
            }

            Results(c, m, v);
        }

        // ------------------------------------------------------------------ parade

        private const int MaxChips = 40;
        private const float ChipW = 230f, ChipH = 58f;

        /// <summary>
        /// Each chip's position comes from server time alone. x is the fraction of the crossing
        /// already done, with elapsed counted from the prompt start plus the reading time, so all
        /// clients place chips alike.
        /// </summary>
        private void RenderCount(RoundClientRound r, RenderState s, bool playing)
        {
            ShowBoxes(false);
            ShowParade(true);
            CountParade p = r.Parade;
            ArcadeOverlay.SetText(_title, "Count every <b>" + p.Phrase + "</b>");

            long start = r.Prompt.StartAtMs + CountRules.ReadMs;
            long elapsed = s.ServerMs - start;
            // If the rect reports zero size, a width of 640 and a height of 240 are used.
            float width = _lanes.rect.width > 0 ? _lanes.rect.width : 640f;
            float laneH = (_lanes.rect.height > 0 ? _lanes.rect.height : 240f) / Mathf.Max(1, p.Lanes);

            int used = 0;
            foreach (ParadeEntry e in p.Entries)
            {
                // Once all MaxChips chips are in use, further visible entries are not drawn this
                // frame.
                if (used >= MaxChips) break;
                float x = (float)(elapsed - e.StartMs) / e.CrossMs;
                // An entry that has not started (x below 0) or has finished crossing (x above 1)
                // is skipped, and its chip slot goes to the next entry.
                if (x < 0f || x > 1f) continue;
                Chip ch = _chips[used++];
                ch.Set(e.Rider, e.Mount);
                // The chip moves from half a chip left of the lanes to half a chip past the right
                // edge, so it enters and leaves fully out of view. Reverse runs it right to left.
                // With a width of 640, x = 0.5 gives px 320.
                float px = Mathf.Lerp(-ChipW * 0.5f, width + ChipW * 0.5f, e.Reverse ? 1f - x : x);
                // Chips are anchored at the lanes' top left, so y is negative going down and each
                // chip is centred in its lane: 3 lanes in 240 give laneH 80, and lane 1 sits at
                // -120.
                ch.Root.anchoredPosition = new Vector2(px, -((e.Lane + 0.5f) * laneH));
                ch.Root.gameObject.SetActive(true);
            }
            // Pool chips left over this frame are hidden.
            for (int i = used; i < MaxChips; i++) _chips[i].Root.gameObject.SetActive(false);

            if (!playing)
            {
                ArcadeOverlay.SetText(_counter, "<size=26>watching</size>");
                return;
            }

            // A changed counter restarts the bump and ticks once. The bump then decays by 6 per
            // second of unscaled time, so the counter grows to 1.25 scale and returns to normal in
            // about a sixth of a second.
            if (r.Counter != _lastCounter)
            {
                _lastCounter = r.Counter;
                _bump = 1f;
                Sfx.Play(SfxKind.Tick);
            }
            _bump = Mathf.Max(0f, _bump - Time.unscaledDeltaTime * 6f);
            _counter.rectTransform.localScale = Vector3.one * (1f + 0.25f * _bump);

            bool counting = r.Counting(s.ServerMs);
            // A negative elapsed means the reading time is not over yet. Once counting ends the
            // hint reads sent. Space is shown when the input gives no label.
            string hint = elapsed < 0 ? "<size=22>get ready</size>"
                : counting ? "<size=22>press [" + (s.Input?.ActionLabel ?? "Space") + "]</size>"
                : "<size=22>sent</size>";
            ArcadeOverlay.SetText(_counter, r.Counter + "\n" + hint);
        }

        // ------------------------------------------------------------------ memory

        /// <summary>One arrow per box, in the order of the cross.</summary>
        private static readonly string[] Arrows = { "^", ">", "v", "<" };
        private static readonly Color BoxIdle = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color BoxLit = new Color(0.95f, 0.62f, 0.2f, 1f);
        private static readonly Color ChipColor = new Color(0.2f, 0.16f, 0.12f, 0.95f);

        private void RenderMemory(RoundClientRound r, RenderState s, bool playing)
        {
            ShowParade(false);
            ShowBoxes(true);
            // Before answers open, the sequence is played back on the boxes; after that the boxes
            // echo the player's own entries. hold is the length of one step in milliseconds.
            Dir[] seq = MemoryRules.Sequence(r.Prompt, out int hold);

            int lit = -1;
            string status;
            if (s.ServerMs < r.Prompt.AnswerOpensAtMs)
            {
                // Playback starts 800 ms after the prompt. Each arrow is lit for the first 70% of
                // its hold, which leaves a dark gap so two equal arrows in a row show as two
                // flashes. With hold 500, into 1200 gives step 2, lit because 200 < 350.
                long into = s.ServerMs - r.Prompt.StartAtMs - 800;
                int step = into < 0 ? -1 : (int)(into / hold);
                if (step >= 0 && step < seq.Length && into % hold < hold * 0.7f) lit = RoundClientRound.OptionOf(seq[step]);
                // The select sound plays once for each new step, tracked in _shownStep.
                if (step != _shownStep && step >= 0 && step < seq.Length)
                {
                    _shownStep = step;
                    Sfx.Play(SfxKind.Select);
                }
                status = "Watch: " + seq.Length + " arrows";
            }
            else
            {
                // Each new entry plays a sound, the bad one if the entry was a mistake.
                if (r.Entered.Count != _lastEntered)
                {
                    _lastEntered = r.Entered.Count;
                    Sfx.Play(r.Mistake ? SfxKind.Bad : SfxKind.Select);
                }
                // The last entered arrow stays lit until the answer is sent.
                if (r.Entered.Count > 0 && !r.Sent) lit = RoundClientRound.OptionOf(r.Entered[r.Entered.Count - 1]);
                if (!playing) status = "Watching the others repeat " + seq.Length + " arrows";
                else if (r.Mistake) status = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">Wrong arrow!</color>";
                // The window closed before every arrow was in: sent, but not perfect.
                else if (r.Sent && r.Entered.Count < seq.Length) status = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Bad) + ">Time's up!</color> Waiting for the others";
                else if (r.Sent) status = "<color=#" + ArcadeTheme.Hex(ArcadeTheme.Good) + ">Perfect!</color> Waiting for the others";
                else status = "Your turn: " + r.Entered.Count + " / " + seq.Length;
            }
            ArcadeOverlay.SetText(_title, status);

            // Each box shows only its arrow; lit is -1 when no box should glow.
            for (int i = 0; i < 4; i++)
            {
                bool wrongNow = i == lit && r.Mistake && r.Sent;
                _boxes[i].color = i == lit ? (wrongNow ? ArcadeTheme.Bad : BoxLit) : BoxIdle;
                ArcadeOverlay.SetText(_boxText[i], "<size=40><b>" + Arrows[i] + "</b></size>");
            }
        }

        // ------------------------------------------------------------------ quiz

        private void RenderQuiz(RoundClientRound r, RenderState s, bool playing, bool resolved)
        {
            ShowParade(false);
            ShowBoxes(true);
            // Clue returns the monster whose clue is shown and four option monster indexes in box
            // order.
            int monster = QuizRules.Clue(r.Prompt, out int[] options);
            long left = r.Prompt.AnswerClosesAtMs - s.ServerMs;
            // Time left is rounded down and held at zero: 2999 ms left shows 2 s.
            int secs = (int)Mathf.Max(0f, left / 1000f);

            ArcadeOverlay.SetText(_title, QuizRules.Clues[monster].Clue
                + "\n<size=22><color=#" + ArcadeTheme.Hex(ArcadeTheme.Dim) + ">"
                + (r.Sent ? "answered" : playing ? secs + " s" : "watching")
                + "</color></size>");

            // Until the round is resolved, correct stays -1, so no box can turn green early.
            int correct = resolved ? QuizRules.CorrectOption(r.Prompt) : -1;
            for (int i = 0; i < 4; i++)
            {
                Color col = BoxIdle;
                // After resolution the right box is green and a wrong pick red; before that the
                // pick is shown lit.
                if (i == correct) col = ArcadeTheme.Good;
                else if (i == r.Picked) col = resolved ? ArcadeTheme.Bad : BoxLit;
                _boxes[i].color = col;
                ArcadeOverlay.SetText(_boxText[i], "<b>" + Arrows[i] + "</b>  " + QuizRules.Monsters[options[i]]);
            }
        }

        // ------------------------------------------------------------------ results

        private void Results(ArcadeClient c, ClientMatch m, RoundClientView v)
        {
            RoundResultMsg? res = v.LastResult;
            RoundClientRound? r = v.Current;
            // Without a result for the current round, the text is cleared once and then left
            // empty.
            if (res == null || r == null || res.Round != r.Prompt.Round)
            {
                if (_resultFor != null && (res == null || r == null || res.Round != r.Prompt.Round))
                {
                    _resultFor = null;
                    ArcadeOverlay.SetText(_results, "");
                }
                return;
            }
            // Each result object is drawn once; later frames return here.
            if (ReferenceEquals(res, _resultFor)) return;
            _resultFor = res;

            var sb = _sb;
            sb.Clear();
            // Truth means something different in each game: the arrow count for memory, the real
            // number for counting, and for the quiz the correct option index, clamped to 0 to 3
            // before the monster lookup.
            switch (m.Game)
            {
                case GameId.Memory:
                    sb.Append(res.Truth).Append(" arrows.\n");
                    break;
                case GameId.CreatureCount:
                    sb.Append("There were <b>").Append(res.Truth).Append("</b>.\n");
                    break;
                default:
                    QuizRules.Clue(r.Prompt, out int[] opts);
                    sb.Append("It was the <b>").Append(QuizRules.Monsters[opts[Mathf.Clamp(res.Truth, 0, 3)]]).Append("</b>.\n");
                    break;
            }

            bool localGood = true;
            // Line i belongs to participant i, and the loop stops at the shorter of the two lists.
            int rows = Mathf.Min(res.Lines.Length, m.Participants.Count);
            for (int i = 0; i < rows; i++)
            {
                RoundResultLine line = res.Lines[i];
                string name = ArcadeOverlay.Trim(Names.Of(c, m.Participants[i]), 14);
                // Correct lines are green, wrong lines of players still in are plain, and
                // eliminated players are red.
                Color col = line.Correct ? ArcadeTheme.Good : line.Alive ? ArcadeTheme.Text : ArcadeTheme.Bad;
                sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">").Append(name).Append(": ");
                switch (m.Game)
                {
                    case GameId.Memory:
                        // Detail counts the arrows the player got right; zero or less means the
                        // first arrow was missed.
                        sb.Append(line.Correct ? "perfect" : line.Detail <= 0 ? "missed the first" : line.Detail + " right");
                        break;
                    case GameId.CreatureCount:
                        // A negative detail means no count was sent.
                        sb.Append(line.Detail < 0 ? "-" : "counted " + line.Detail);
                        break;
                    default:
                        sb.Append(line.Correct ? "right +" + line.Points
                            : line.Detail < 0 ? "no answer" : "wrong");
                        break;
                }
                // The quiz never shows OUT; its header shows point totals instead.
                if (!line.Alive && m.Game != GameId.MonsterQuiz) sb.Append("  OUT");
                sb.Append("</color>    ");
                // For the local slot, good means correct, or still alive in any game other than
                // the quiz.
                if (i == m.LocalSlot) localGood = line.Correct || (line.Alive && m.Game != GameId.MonsterQuiz);
            }
            ArcadeOverlay.SetText(_results, sb.ToString());

            // Only participants hear the verdict, and only once per result.
            if (m.IsParticipant) Sfx.Play(localGood ? SfxKind.Good : SfxKind.Bad);
        }

        // ------------------------------------------------------------------ chrome

        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _header, _title;
        private readonly RectTransform _lanes;
        private readonly TextMeshProUGUI _counter, _results, _big;
        private readonly Image[] _boxes = new Image[4];
        private readonly TextMeshProUGUI[] _boxText = new TextMeshProUGUI[4];
        private readonly Chip[] _chips = new Chip[MaxChips];
        /// <summary>
        /// Shared by Header and Results. Each clears it and copies the text out before the other
        /// runs.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(512);

        /// <summary>
        /// Holds the round, result and header source last drawn, compared by reference rather than
        /// by value.
        /// </summary>
        private object? _built, _resultFor, _headerFor;
        // The roster and round the header text was built from, so a replaced name list or a new
        // round rebuilds the header too.
        private object? _headerRoster, _headerRound;
        /// <summary>
        /// _lastCounter and _lastEntered detect a new press or entry within a round. _bump drives
        /// the counter's pop, falling from 1 to 0.
        /// </summary>
        private int _lastCounter;
        private int _lastEntered, _lastCountdown = -1, _shownStep = -1;
        private float _bump;

        private void ShowParade(bool on)
        {
            // The parade lanes and the counter always show or hide together.
            if (_lanes.gameObject.activeSelf != on) _lanes.gameObject.SetActive(on);
            if (_counter.gameObject.activeSelf != on) _counter.gameObject.SetActive(on);
        }

        private void ShowBoxes(bool on)
        {
            foreach (Image box in _boxes)
            {
                if (box.gameObject.activeSelf != on) box.gameObject.SetActive(on);
            }
        }

        private void Header(ArcadeClient c, ClientMatch m, RoundClientView v)
        {
            // The header is rebuilt only when the latest result (or the match, before any result
            // exists), the current round or the roster object changes.
            if (ReferenceEquals(_headerFor, v.LastResult ?? (object)m) && ReferenceEquals(_headerRoster, c.Roster)
                && ReferenceEquals(_headerRound, v.Current)) return;
            _headerFor = v.LastResult ?? (object)m;
            _headerRoster = c.Roster;
            _headerRound = v.Current;

            var sb = _sb;
            sb.Clear();
            // Rounds on the prompt start at zero, so the display adds one; it shows 0 before any
            // round exists.
            int number = v.Current == null ? 0 : v.Current.Prompt.Round + 1;
            sb.Append(Games.DisplayName(m.Game)).Append("   round ").Append(number);
            // The /max part is left out when MaxRounds is zero or less.
            if (v.MaxRounds > 0) sb.Append('/').Append(v.MaxRounds);
            sb.Append("     ");
            for (int i = 0; i < m.Participants.Count; i++)
            {
                // Players who are out are dimmed, the local player is green, and the others take
                // slot colours, wrapping by index.
                Color col = !v.Alive[i] ? ArcadeTheme.Dim
                    : i == m.LocalSlot ? ArcadeTheme.Good
                    : ArcadeTheme.Slot[i % ArcadeTheme.Slot.Length];
                sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                  .Append(ArcadeOverlay.Trim(Names.Of(c, m.Participants[i]), 12));
                // The quiz shows each player's total; other games mark eliminated players instead.
                if (m.Game == GameId.MonsterQuiz) sb.Append(' ').Append(v.Totals[i]);
                else if (!v.Alive[i]) sb.Append(" (out)");
                sb.Append("</color>   ");
            }
            if (!m.IsParticipant) sb.Append("\n<size=18>Spectating - you are in the next match</size>");
            ArcadeOverlay.SetText(_header, sb.ToString());
        }

        /// <summary>One creature crossing the lanes, with its mount if it rides one.</summary>
        private sealed class Chip
        {
            internal readonly RectTransform Root;
            internal readonly TextMeshProUGUI Text;
            /// <summary>
            /// -2 matches no real rider or mount, so the first Set always writes the label.
            /// </summary>
            private int _rider = -2, _mount = -2;

            internal Chip(RectTransform lanes, int i)
            {
                Root = UiFactory.Rect(lanes, "Chip" + i);
                Root.anchorMin = Root.anchorMax = new Vector2(0f, 1f);
                Root.pivot = new Vector2(0.5f, 0.5f);
                Root.sizeDelta = new Vector2(ChipW, ChipH);
                Image bg = Root.gameObject.AddComponent<Image>();
                bg.sprite = TexGen.RoundedRect(10);
                bg.type = Image.Type.Sliced;
                bg.color = ChipColor;
                bg.raycastTarget = false;
                Text = ArcadeOverlay.Text(Root, "", 22f, TextAlignmentOptions.Center, Color.white, "Label");
                UiFactory.Fill(Text.rectTransform, 4f);
                Text.richText = true;
                Root.gameObject.SetActive(false);
            }

            internal void Set(int rider, int mount)
            {
                // Skips retexting while the same creature stays on this chip from frame to frame.
                if (rider == _rider && mount == _mount) return;
                _rider = rider;
                _mount = mount;
                string label = "<b>" + CountParade.Creatures[rider] + "</b>";
                // A negative mount means the creature rides nothing, so no second line is added.
                ArcadeOverlay.SetText(Text, mount < 0 ? label
                    : label + "\n<size=17>riding a " + CountParade.Creatures[mount] + "</size>");
            }
        }
    }
}

/*
 * Draws the reaction-duel screen from the client state passed to each Render call, for both a live
 * match and solo practice. Render prefers a practice session over a match. The duel path rebuilds
 * its header only when a watched object is replaced, and shows a countdown until the match start
 * time. After that, both modes hand the current round to RenderRound, which colours the box and
 * sets the prompt and hint text. Per-round flags make each sound play once per round, however
 * often Render runs, and Reset clears every cache so the next render starts fresh.
 */
using System.Text;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Qte;
using Lc.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AfterlifeArcade.UI
{
    /// <summary>
    /// The reaction-duel screen.
    ///
    /// One big coloured box shows either a waiting text (dark), the key to
    /// press (accent colour) or the result of the local answer (green or
    /// red). Used both for multiplayer duels and for solo practice.
    /// </summary>
    internal sealed class QteView : IGameView
    {
        /// <summary>
        /// Top of the view's hierarchy; SetActive shows or hides everything under it at once.
        /// </summary>
        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _header;
        private readonly Image _box;
        private readonly TextMeshProUGUI _prompt;
        private readonly TextMeshProUGUI _sub;
        private readonly TextMeshProUGUI _results;
        private readonly TextMeshProUGUI _big;

        /// <summary>
        /// The round object that the two sound flags below belong to; when RenderRound sees a
        /// different round object, both flags are cleared.
        /// </summary>
        private object _soundRound;
        private bool _promptSounded;
        private bool _answerSounded;
        /// <summary>
        /// The match the countdown belongs to and the last number shown; -1 means nothing shown
        /// yet, so the first Countdown call always plays a tick.
        /// </summary>
        private object _countdownFor;
        private int _lastCountdown = -1;

        /// <summary>
        /// One builder shared by the header, results and practice text, cleared before each use.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(256);
        /// <summary>
        /// References the header was last built from. They are compared as object references, so
        /// the header is rebuilt only when one of these objects is replaced, not when its contents
        /// change in place.
        /// </summary>
        private object _hMatch, _hRound, _hResult, _hRoster;

        internal QteView(RectTransform parent)
        {
            _root = UiFactory.Fill(UiFactory.Rect(parent, "QteView"));

            _header = ArcadeOverlay.Text(_root, string.Empty, 24, TextAlignmentOptions.Center,
                ArcadeTheme.Text, "Header");
            ArcadeOverlay.Anchor(_header.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, -70), new Vector2(0, 0));
            _header.richText = true;

            RectTransform box = UiFactory.Place(UiFactory.Rect(_root, "PromptBox"),
                new Vector2(0.5f, 0.62f), Vector2.zero, new Vector2(460, 200), new Vector2(0.5f, 0.5f));
            // The box colour is the main signal to the player, and RenderRound and ShowWaiting
            // overwrite it on every render.
            _box = box.gameObject.AddComponent<Image>();
            _box.sprite = TexGen.RoundedRect(16);
            _box.type = Image.Type.Sliced;
            // With raycasting off, the box does not catch pointer input meant for elements behind
            // it.
            _box.raycastTarget = false;

            _prompt = ArcadeOverlay.Text(box, string.Empty, 72, TextAlignmentOptions.Center, Color.white, "Prompt");
            UiFactory.Fill(_prompt.rectTransform, 8f);
            _prompt.fontStyle = FontStyles.Bold;

            _sub = ArcadeOverlay.Text(_root, string.Empty, 26, TextAlignmentOptions.Center, ArcadeTheme.Text, "Sub");
            ArcadeOverlay.Anchor(_sub.rectTransform, new Vector2(0, 0.38f), new Vector2(1, 0.46f), Vector2.zero, Vector2.zero);
            _sub.richText = true;

            _results = ArcadeOverlay.Text(_root, string.Empty, 22, TextAlignmentOptions.Top,
                ArcadeTheme.Text, "Results");
            ArcadeOverlay.Anchor(_results.rectTransform, new Vector2(0.1f, 0), new Vector2(0.9f, 0.37f),
                Vector2.zero, Vector2.zero);
            _results.richText = true;

            // Large countdown number laid over the whole view; it is cleared once the match has
            // started.
            _big = ArcadeOverlay.Text(_root, string.Empty, 110, TextAlignmentOptions.Center,
                ArcadeTheme.Accent, "Countdown");
            UiFactory.Fill(_big.rectTransform);
            _big.fontStyle = FontStyles.Bold;
        }

        public bool Handles(GameId game) => game == GameId.QteDuel;
        public void SetActive(bool active) => _root.gameObject.SetActive(active);

        public void Reset()
        {
            _soundRound = null;
            _promptSounded = _answerSounded = false;
            _lastCountdown = -1;
            _countdownFor = null;
            _hMatch = _hRound = _hResult = _hRoster = null;
            ArcadeOverlay.SetText(_big, string.Empty);
        }

        /// <summary>
        /// When there is neither a practice session nor a match with duel data, nothing is written,
        /// so the last text stays on screen.
        /// </summary>
        public void Render(RenderState s, ArcadeOverlay overlay)
        {
            ArcadeClient c = s.Client;
            PracticeSession p = c.Practice;
            ClientMatch m = c.Match;

            if (p != null) { RenderPractice(p, s); return; }
            if (m != null && m.Qte != null) RenderDuel(c, m, m.Qte, s);
        }

        // ------------------------------------------------------------------
        // Multiplayer
        // ------------------------------------------------------------------

        private void RenderDuel(ArcadeClient c, ClientMatch m, QteClientView q, RenderState s)
        {
            QteClientRound current = q.Current;

            // Skips rebuilding the header string on frames where none of the four references has
            // changed.
            if (_hMatch != m || _hRound != current || _hResult != q.LastResult || _hRoster != c.Roster)
            {
                _hMatch = m;
                _hRound = current;
                _hResult = q.LastResult;
                _hRoster = c.Roster;

                _sb.Clear();
                // The round is shown 1-based, so internal round 2 of 5 reads "Round 3/5"; with no
                // current round it reads "Round 0/5".
                _sb.Append("Round ").Append(current != null ? current.Round + 1 : 0).Append('/')
                   .Append(q.TotalRounds).Append("     ");
                for (int i = 0; i < m.Participants.Count; i++)
                {
                    // The local player is always drawn in the Good colour, and everyone else takes
                    // a palette colour by slot index, wrapping around the palette.
                    Color col = i == m.LocalSlot ? ArcadeTheme.Good : ArcadeTheme.Slot[i % ArcadeTheme.Slot.Length];
                    _sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                       .Append(ArcadeOverlay.Trim(Names.Of(c, m.Participants[i]), 12)).Append(' ');
                    // Best-of-N needs (N+1)/2 wins to take the match.
                    AppendDots(_sb, q.Wins[i], (q.TotalRounds + 1) / 2);
                    _sb.Append("</color>   ");
                }
                if (!m.IsParticipant) _sb.Append("\n<size=20>Spectating - you are in the next match</size>");
                ArcadeOverlay.SetText(_header, _sb.ToString());
            }

            // A new match resets the last countdown number, so its first second ticks even if it
            // matches the previous match's last number.
            if (_countdownFor != m) { _countdownFor = m; _lastCountdown = -1; }

            // Time until start is measured on the server clock, so all players count down
            // together.
            long untilGo = m.Start.StartAtMs - s.ServerMs;
            if (untilGo > 0)
            {
                // Rounds up to whole seconds: 2500 ms left gives 2+1 = 3, and 1 ms gives 1, so the
                // countdown never shows 0.
                Countdown((int)(untilGo / 1000) + 1);
                ShowWaiting("GET READY");
                ArcadeOverlay.SetText(_sub, "Press the key shown in the box as fast as you can.\n"
                    + "Pressing early or the wrong key loses the round.");
                ArcadeOverlay.SetText(_results, string.Empty);
                return;
            }
            // The start time has passed, so the countdown number is removed.
            ArcadeOverlay.SetText(_big, string.Empty);

            if (current == null)
            {
                ShowWaiting("GET READY");
                ArcadeOverlay.SetText(_sub, string.Empty);
                return;
            }

            RenderRound(current, q.Config, s, m.IsParticipant);
            RenderDuelResults(c, m, q, current);
        }

        private void RenderDuelResults(ArcadeClient c, ClientMatch m, QteClientView q, QteClientRound current)
        {
            var r = q.LastResult;
            // A result is shown only while it belongs to the current round, so the previous
            // round's lines disappear as soon as the next round arrives.
            if (r == null || r.Round != current.Round) { ArcadeOverlay.SetText(_results, string.Empty); return; }

            _sb.Clear();
            _sb.Append("<b>Round ").Append(r.Round + 1).Append("</b>\n");
            // Stops at the shorter of the result lines and the participant list, so a mismatch in
            // length cannot index past either.
            for (int i = 0; i < r.Lines.Length && i < m.Participants.Count; i++)
            {
                var line = r.Lines[i];
                // Round winners are green, the local player's non-winning line uses normal text,
                // and other losers are dimmed.
                Color col = line.Won ? ArcadeTheme.Good
                    : i == m.LocalSlot ? ArcadeTheme.Text : ArcadeTheme.Dim;
                _sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                   .Append(ArcadeOverlay.Trim(Names.Of(c, m.Participants[i]), 16)).Append("  ")
                   .Append(Outcome(line.Outcome, line.ReactionMs))
                   .Append(line.Won ? "  WIN" : string.Empty).Append("</color>\n");
            }
            ArcadeOverlay.SetText(_results, _sb.ToString());
        }

        // ------------------------------------------------------------------
        // Single player
        // ------------------------------------------------------------------

        private void RenderPractice(PracticeSession p, RenderState s)
        {
            ArcadeOverlay.SetText(_big, string.Empty);
            // A round index below zero still displays as round 1; for example, a Round of -1 gives
            // Max(1, 0) = 1.
            ArcadeOverlay.SetText(_header, "Solo practice   round " + Mathf.Max(1, p.Round + 1) + "/" + p.TotalRounds);
            // The duel's header was written over, so a match watched after practice rebuilds it.
            _hMatch = null;

            _sb.Clear();
            for (int i = 0; i < p.Results.Count; i++)
            {
                var r = p.Results[i];
                Color col = r.Outcome == QteOutcome.Valid ? ArcadeTheme.Good : ArcadeTheme.Bad;
                _sb.Append("<color=#").Append(ArcadeTheme.Hex(col)).Append(">")
                   .Append(i + 1).Append(".  ").Append(Outcome(r.Outcome, r.ReactionMs)).Append("</color>   ");
            }
            // At the end, the round list and the summary move into the sub line and the results
            // area is emptied.
            if (p.IsFinished)
            {
                _sb.Append("\n\n");
                // An average of zero or less is taken to mean that no reaction counted as valid.
                if (p.AverageMs > 0)
                    _sb.Append("Average ").Append(p.AverageMs).Append(" ms, best ").Append(p.BestMs).Append(" ms");
                else _sb.Append("No valid reactions - wait for the prompt!");
                if (s.PracticeBestMs > 0)
                    _sb.Append("\n<size=20>Personal best: ").Append(s.PracticeBestMs).Append(" ms</size>");
                ArcadeOverlay.SetText(_results, string.Empty);
                ArcadeOverlay.SetText(_sub, _sb.ToString());
                ShowWaiting("DONE");
                return;
            }
            ArcadeOverlay.SetText(_results, _sb.ToString());

            QteClientRound current = p.Current;
            if (current == null)
            {
                ShowWaiting("GET READY");
                ArcadeOverlay.SetText(_sub, "Press the key shown in the box as fast as you can.");
                return;
            }
            // Practice always passes participant as true, so the timeout check and the hints
            // always apply.
            RenderRound(current, p.Config, s, true);
        }

        // ------------------------------------------------------------------
        // The prompt itself - shared by both modes.
        // ------------------------------------------------------------------

        private void RenderRound(QteClientRound round, QteConfig cfg, RenderState s, bool participant)
        {
            if (_soundRound != round)
            {
                _soundRound = round;
                _promptSounded = _answerSounded = false;
            }

            // An answered round takes precedence over the prompt state, so the box stays green or
            // red until the round changes.
            if (round.Answered)
            {
                bool good = round.LocalOutcome == QteOutcome.Valid;
                if (!_answerSounded)
                {
                    _answerSounded = true;
                    Sfx.Play(good ? SfxKind.Good : SfxKind.Bad);
                }
                _box.color = good ? new Color(0.12f, 0.45f, 0.15f, 0.95f) : new Color(0.5f, 0.1f, 0.08f, 0.95f);
                ArcadeOverlay.SetText(_prompt, Outcome(round.LocalOutcome, round.ReactionMs));
                // After a wrong key, the hint names the key that was asked for.
                ArcadeOverlay.SetText(_sub, round.LocalOutcome == QteOutcome.WrongKey
                    ? "It was " + KeyText(round.Key, s) : "Waiting for the others...");
                return;
            }

            if (round.PromptShown)
            {
                if (!_promptSounded)
                {
                    _promptSounded = true;
                    Sfx.Play(SfxKind.Prompt);
                }
                // Only participants are timed out, judged on the local clock; spectators keep
                // seeing the key.
                if (participant && round.TimedOut(s.LocalMs, cfg))
                {
                    _box.color = new Color(0.3f, 0.2f, 0.15f, 0.95f);
                    ArcadeOverlay.SetText(_prompt, "TOO SLOW");
                    ArcadeOverlay.SetText(_sub, string.Empty);
                    return;
                }
                _box.color = ArcadeTheme.Accent;
                ArcadeOverlay.SetText(_prompt, KeyText(round.Key, s));
                ArcadeOverlay.SetText(_sub, participant ? "NOW!" : string.Empty);
                return;
            }

            // The prompt has not appeared yet; pressing now would count as early.
            ShowWaiting("WAIT...");
            ArcadeOverlay.SetText(_sub, participant ? "Don't press yet." : string.Empty);
        }

        private void ShowWaiting(string text)
        {
            // Gently pulsing so "WAIT" does not read as "press it now".
            float pulse = 0.55f + 0.1f * Mathf.Sin(Time.realtimeSinceStartup * 3f);
            _box.color = new Color(0.12f, 0.1f, 0.09f, pulse + 0.3f);
            ArcadeOverlay.SetText(_prompt, text);
        }

        private void Countdown(int n)
        {
            if (n != _lastCountdown)
            {
                _lastCountdown = n;
                Sfx.Play(SfxKind.Tick);
            }
            // The number is written on every call, but the tick only plays when it changes.
            ArcadeOverlay.SetText(_big, ArcadeOverlay.Number(n));
        }

        private static string KeyText(QteKey key, RenderState s)
        {
            if (key == QteKey.Action)
            {
                // Use the player's real bind, because that is what gets read.
                return s.Input != null ? s.Input.ActionLabel.ToUpperInvariant() : "ACTION";
            }
            // Keys other than Action use the fixed label from the rules.
            return QteRules.Label(key);
        }

        private static string Outcome(QteOutcome o, int ms)
        {
            switch (o)
            {
                case QteOutcome.Valid: return ms + " ms";
                case QteOutcome.Early: return "TOO EARLY";
                case QteOutcome.WrongKey: return "WRONG KEY";
                case QteOutcome.Miss: return "MISS";
                case QteOutcome.Left: return "LEFT";
                // Any outcome not listed, such as a round still pending, shows as an ellipsis.
                default: return "...";
            }
        }

        private static void AppendDots(StringBuilder sb, int wins, int needed)
        {
            // Draws at least as many dots as wins needed, and more if wins exceed that. With 5
            // rounds, 3 are needed, so 1 win shows "o.." and 4 wins show "oooo".
            int dots = Mathf.Max(needed, wins);
            for (int i = 0; i < dots; i++) sb.Append(i < wins ? 'o' : '.');
        }
    }
}

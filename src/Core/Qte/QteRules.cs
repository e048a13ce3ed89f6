using System;

namespace AfterlifeArcade.Core.Qte
{
    public sealed class QteConfig
    {
        /// <summary>Length of the match in prompts.</summary>
        public int Rounds { get; set; } = 5;
        /// <summary>Smallest prompt delay; hides when the prompt appears.</summary>
        public int MinDelayMs { get; set; } = 1500;
        /// <summary>Largest prompt delay.</summary>
        public int MaxDelayMs { get; set; } = 4000;
        /// <summary>The window measured after the prompt is visible.</summary>
        public int WindowMs { get; set; } = 1500;
        /// <summary>Anything faster is an early press.</summary>
        public int EarlyMs { get; set; } = 120;
        /// <summary>Extra time for network and host frame cadence before a no answer is a miss.</summary>
        public int LatencySlackMs { get; set; } = 750;
        public int InterRoundMs { get; set; } = 2500;
        /// <summary>Time after the match starts before the first round.</summary>
        public int FirstRoundDelayMs { get; set; } = 1000;

        /// <summary>
        /// Every setting is an int, so the shallow MemberwiseClone is a full copy.
        /// </summary>
        public QteConfig Clone() { return (QteConfig)MemberwiseClone(); }

        public void Validate()
        {
            if (Rounds < 1 || Rounds > 15) throw new ArgumentException("Rounds must be 1..15");
            if (MinDelayMs < 0 || MaxDelayMs < MinDelayMs) throw new ArgumentException("bad prompt delay range");
            // WindowMs above EarlyMs guarantees a valid band. With the defaults, a correct press
            // from 120 through 1500 ms counts.
            if (EarlyMs < 0 || WindowMs <= EarlyMs || WindowMs > 30000) throw new ArgumentException("bad reaction window");
            if (LatencySlackMs < 0 || InterRoundMs < 0 || FirstRoundDelayMs < 0) throw new ArgumentException("negative delay");
        }
    }

    public static class QteRules
    {
        /// <summary>The keys a prompt can ask for.</summary>
        public static readonly QteKey[] PromptKeys =
        {
            QteKey.Up, QteKey.Down, QteKey.Left, QteKey.Right, QteKey.Action,
        };

        /// <summary>
        /// Only the raw values 1 through 5 pass, so any other byte decoded as a QteKey is rejected.
        /// </summary>
        public static bool IsKey(QteKey k) { return (byte)k >= 1 && (byte)k <= 5; }

        /// <summary>Early, wrong key, miss, or valid by the reaction clock.</summary>
        public static QteOutcome Classify(int reactionMs, QteKey pressed, QteKey expected, QteConfig cfg)
        {
            // The order of these checks decides mixed cases: an early press counts as Early even
            // with the wrong key, and a late one counts as Miss. A reaction of exactly EarlyMs is
            // not early, and one of exactly WindowMs is not a miss.
            if (reactionMs < cfg.EarlyMs) return QteOutcome.Early;
            if (reactionMs > cfg.WindowMs) return QteOutcome.Miss;
            if (pressed != expected) return QteOutcome.WrongKey;
            return QteOutcome.Valid;
        }

        public static string Label(QteKey k)
        {
            switch (k)
            {
                case QteKey.Up: return "UP";
                case QteKey.Down: return "DOWN";
                case QteKey.Left: return "LEFT";
                case QteKey.Right: return "RIGHT";
                case QteKey.Action: return "ACTION";
                default: return "?";
            }
        }
    }

    public readonly struct QteEvent
    {
        public QteEvent(QteEventKind kind, int round) { Kind = kind; Round = round; }
        public QteEventKind Kind { get; }
        public int Round { get; }
    }

    /// <summary>
    /// Host only QTE match: per-player reaction timing. Host-authoritative: the host alone chooses
    /// the prompt and stamps when it appears. The winner of a round is the player with the fastest
    /// valid reaction; everyone tied on the fastest time wins the round.
    /// </summary>
    public sealed class QteSim
    {
        readonly QteConfig _cfg;
        readonly Rng _rng;
        readonly ulong[] _ids;
        readonly bool[] _left;
        readonly int[] _wins;        // rounds won
        readonly long[] _validSum;   // ms; mean over valid reactions is the final tie-break
        readonly int[] _validCount;
        readonly int[] _best;        // best valid reaction, -1 none
        readonly QteAnswer[] _answers; // current round

        long _roundStartMs;
        bool _resolved;

        public QteSim(QteConfig config, ulong seed, System.Collections.Generic.IReadOnlyList<ulong> players, long startMs)
        {
            _cfg = (config ?? throw new ArgumentNullException(nameof(config))).Clone();
            _cfg.Validate();
            if (players == null || players.Count < 1 || players.Count > 8) throw new ArgumentException("1..8 players required");
            _rng = new Rng(seed);
            _ids = new ulong[players.Count];
            for (int i = 0; i < players.Count; ++i) _ids[i] = players[i];
            _left = new bool[_ids.Length];
            _wins = new int[_ids.Length];
            _validSum = new long[_ids.Length];
            _validCount = new int[_ids.Length];
            _best = new int[_ids.Length];
            for (int i = 0; i < _best.Length; ++i) _best[i] = -1;
            _answers = new QteAnswer[_ids.Length];
            Round = -1;
            // This is when the round begins; the prompt itself appears a random delay later.
            _roundStartMs = startMs + _cfg.FirstRoundDelayMs;
            _resolved = true;
        }

        public QteConfig Config { get { return _cfg; } }
        public int PlayerCount { get { return _ids.Length; } }
        public int Round { get; private set; }
        public int TotalRounds { get { return _cfg.Rounds; } }
        public long PromptAtMs { get; private set; }
        public QteKey Key { get; private set; }
        public bool IsRoundOpen { get { return Round >= 0 && !_resolved; } }
        public bool IsFinished { get; private set; }

        public ulong IdOf(int slot) { return _ids[slot]; }
        public int Wins(int slot) { return _wins[slot]; }
        public int BestMs(int slot) { return _best[slot]; }
        public QteAnswer Answer(int slot) { return _answers[slot]; }

        /// <summary>Latest moment the host leaves the round open when someone has not answered.</summary>
        public long DeadlineMs { get { return PromptAtMs + _cfg.WindowMs + _cfg.LatencySlackMs; } }

        public int SlotOf(ulong id)
        {
            for (int i = 0; i < _ids.Length; ++i) if (_ids[i] == id) return i;
            return -1;
        }

        /// <summary>
        /// Record a press with its reaction time. False when there is no open round, the round number or
        /// key is wrong, the player left, or the player already answered.
        /// </summary>
        public bool Submit(ulong playerId, int round, int reactionMs, QteKey key)
        {
            if (IsFinished || !IsRoundOpen || round != Round || !QteRules.IsKey(key)) return false;
            int slot = SlotOf(playerId);
            // Only a Pending answer can be filled, so a second press in the same round and a
            // player marked Left are both turned away.
            if (slot < 0 || _left[slot] || _answers[slot].Outcome != QteOutcome.Pending) return false;
            _answers[slot].Outcome = QteRules.Classify(reactionMs, key, Key, _cfg);
            _answers[slot].ReactionMs = reactionMs;
            return true;
        }

        /// <summary>A player left the lobby. Their line no longer counts toward anything.</summary>
        public void RemovePlayer(ulong playerId)
        {
            int slot = SlotOf(playerId);
            if (slot < 0 || _left[slot]) return;
            _left[slot] = true;
            // Marking the answer Left instead of leaving it Pending stops a player who leaves mid
            // round from holding the round open until the deadline.
            if (IsRoundOpen) _answers[slot].Outcome = QteOutcome.Left;
        }

        public int ActiveCount()
        {
            int n = 0;
            foreach (bool l in _left) if (!l) ++n;
            return n;
        }

        public void Update(long nowMs, System.Collections.Generic.List<QteEvent> events)
        {
            if (IsFinished) return;
            // A one player field wins by surviving to the end rather than by being faster.
            if (_ids.Length >= 2 && ActiveCount() <= 1)
            {
                // Judges the open round before finishing, so its presses still count toward wins.
                if (IsRoundOpen) Resolve(events);
                Finish(events);
                return;
            }
            // This is reached only by a solo match whose player left.
            if (ActiveCount() == 0)
            {
                Finish(events);
                return;
            }
            if (_resolved)
            {
                if (nowMs < _roundStartMs) return;
                Round++;
                _resolved = false;
                // The prompt appears a seeded random delay after the round start. With a start of
                // 5000 and a drawn delay of 2000, PromptAtMs is 7000.
                PromptAtMs = _roundStartMs + _rng.Range(_cfg.MinDelayMs, _cfg.MaxDelayMs);
                Key = QteRules.PromptKeys[_rng.Next(QteRules.PromptKeys.Length)];
                for (int i = 0; i < _answers.Length; ++i)
                {
                    // Players who already left start the round as Left, so they never count as
                    // pending.
                    _answers[i] = new QteAnswer { Outcome = _left[i] ? QteOutcome.Left : QteOutcome.Pending };
                }
                events.Add(new QteEvent(QteEventKind.RoundScheduled, Round));
                return;
            }
            // Resolve as soon as everyone has reacted, otherwise once the window has closed.
            bool all = true;
            for (int i = 0; i < _answers.Length; ++i) if (_answers[i].Outcome == QteOutcome.Pending) all = false;
            if (!all && nowMs < DeadlineMs) return;
            Resolve(events);
            _roundStartMs = nowMs + _cfg.InterRoundMs;
            // Round is zero based, so Round + 1 is the number of rounds played.
            if (Round + 1 >= _cfg.Rounds || Clinched()) Finish(events);
        }

        void Resolve(System.Collections.Generic.List<QteEvent> events)
        {
            int fastest = int.MaxValue;
            for (int i = 0; i < _answers.Length; ++i)
            {
                // Anyone still pending at resolution counts as a Miss.
                if (_answers[i].Outcome == QteOutcome.Pending) _answers[i].Outcome = QteOutcome.Miss;
                if (_answers[i].Outcome == QteOutcome.Valid && _answers[i].ReactionMs < fastest)
                {
                    fastest = _answers[i].ReactionMs;
                }
            }
            for (int i = 0; i < _answers.Length; ++i)
            {
                if (_answers[i].Outcome != QteOutcome.Valid) continue;
                int ms = _answers[i].ReactionMs;
                _validSum[i] += ms;
                _validCount[i]++;
                if (_best[i] < 0 || ms < _best[i]) _best[i] = ms;
                // Every valid reaction equal to the fastest wins. When no reaction is valid,
                // fastest stays int.MaxValue and nobody wins.
                if (ms == fastest)
                {
                    _answers[i].Won = true;
                    _wins[i]++;
                }
            }
            _resolved = true;
            events.Add(new QteEvent(QteEventKind.RoundResolved, Round));
        }

        /// <summary>True once the runner up can no longer catch the leader with the rounds that remain.</summary>
        bool Clinched()
        {
            // A solo match never clinches; it runs every round.
            if (_ids.Length < 2) return false;
            // Example: with 5 rounds, after round 2 two rounds remain. A leader on 3 wins has
            // clinched against a runner-up on 0 (3 > 2), but not against one on 1 (3 > 3 is
            // false).
            int remaining = _cfg.Rounds - (Round + 1);
            int first = -1, second = -1;
            for (int i = 0; i < _wins.Length; ++i)
            {
                if (_left[i]) continue;
                // A player tied with the leader lands in second, so a tie at the top never
                // clinches.
                if (_wins[i] > first) { second = first; first = _wins[i]; }
                else if (_wins[i] > second) second = _wins[i];
            }
            // second stays -1 when fewer than two players are still in.
            return second >= 0 && first > second + remaining;
        }

        void Finish(System.Collections.Generic.List<QteEvent> events)
        {
            if (IsFinished) return;
            IsFinished = true;
            events.Add(new QteEvent(QteEventKind.Finished, Round));
        }

        /// <summary>
        /// First to last: rounds won, then mean reaction over valid presses (faster wins a tie), then
        /// players who ended without a valid press, then players who left.
        /// </summary>
        public System.Collections.Generic.List<Placement> Ranking()
        {
            var slots = new System.Collections.Generic.List<int>();
            for (int i = 0; i < _ids.Length; ++i) slots.Add(i);
            return Core.Ranking.Compute(slots, s => _ids[s],
                (a, b) =>
                {
                    int byWins = _wins[b].CompareTo(_wins[a]);
                    if (byWins != 0) return byWins;
                    // A lower mean ranks first among equal wins. A player with no valid press sits
                    // at long.MaxValue, after everyone who has one.
                    return Mean(a).CompareTo(Mean(b));
                },
                s => _left[s]);
        }

        /// <summary>Mean over valid reactions; a player with none sorts as the slowest.</summary>
        long Mean(int slot)
        {
            // Integer division truncates: reactions of 300 and 301 give a mean of 300.
            return _validCount[slot] > 0 ? _validSum[slot] / _validCount[slot] : long.MaxValue;
        }
    }

    /// <summary>
    /// Client-side view of one prompt. The prompt is shown once the host clock reaches the host's
    /// prompt time, and the reaction is measured on the local clock from that moment.
    /// </summary>
    public sealed class QteClientRound
    {
        public QteClientRound(int round, long promptAtServerMs, QteKey key)
        {
            Round = round;
            PromptAtServerMs = promptAtServerMs;
            Key = key;
        }

        public int Round { get; }
        public long PromptAtServerMs { get; }
        public QteKey Key { get; }
        public bool PromptShown { get; private set; }
        public long ShownAtLocalMs { get; private set; }
        public bool PromptVisible { get; private set; }
        public long VisibleAtLocalMs { get; private set; }
        public bool Answered { get; private set; }
        public int ReactionMs { get; private set; }
        public QteKey Pressed { get; private set; }
        public QteOutcome LocalOutcome { get; private set; }
        /// <summary>
        /// Reactions are measured from the visible time once it exists, and from the shown time
        /// before that.
        /// </summary>
        public long ReactionOriginLocalMs { get { return PromptVisible ? VisibleAtLocalMs : ShownAtLocalMs; } }

        /// <summary>
        /// Show the prompt once the host time is reached; it counts as visible from the next later
        /// local time.
        /// </summary>
        public void Update(long serverNowMs, long localNowMs)
        {
            if (!PromptShown)
            {
                // Showing waits on the host clock, so the prompt appears at the same host moment
                // whatever the local clock says.
                if (serverNowMs < PromptAtServerMs) return;
                PromptShown = true;
                ShownAtLocalMs = localNowMs;
                return;
            }
            // Visible needs a strictly later local time than shown, so the origin moves to the
            // next Update after the one that showed the prompt.
            if (!PromptVisible && localNowMs > ShownAtLocalMs)
            {
                PromptVisible = true;
                VisibleAtLocalMs = localNowMs;
            }
        }

        /// <param name="pressLocalMs">
        /// Local time at which the key was actually pressed (see QteTiming), so the reaction is measured
        /// from the press, not from when it was processed.
        /// </param>
        public bool Press(QteKey key, long serverNowMs, long localNowMs, QteConfig cfg, long pressLocalMs = long.MinValue)
        {
            if (Answered || !QteRules.IsKey(key)) return false;
            // Brings the prompt state up to date first, so a press in the same call in which the
            // host time is reached sees the prompt as shown.
            Update(serverNowMs, localNowMs);
            Answered = true;
            Pressed = key;
            // Measure from the earlier of the press event and our processing.
            long at = pressLocalMs == long.MinValue ? localNowMs : Math.Min(localNowMs, pressLocalMs);
            // Before the prompt is shown, the reaction is the negative host time left until the
            // prompt, which Classify calls Early. The floor of short.MinValue matches the lowest
            // value QteAnswerMsg.ReactionMs can carry.
            ReactionMs = PromptShown
                ? (int)Math.Max(short.MinValue, Math.Min(int.MaxValue, at - ReactionOriginLocalMs))
                : (int)Math.Max(short.MinValue, serverNowMs - PromptAtServerMs);
            LocalOutcome = QteRules.Classify(ReactionMs, key, Key, cfg);
            return true;
        }

        /// <summary>True when the visible window passed with no press.</summary>
        public bool TimedOut(long localNowMs, QteConfig cfg)
        {
            // The test is strictly greater, matching Classify, where a reaction of exactly
            // WindowMs is not a miss.
            return !Answered && PromptShown && localNowMs - ReactionOriginLocalMs > cfg.WindowMs;
        }
    }

    /// <summary>
    /// Turns an input event timestamp into the press time: the stamp is used only when it falls inside
    /// the last frame, otherwise the frame time is used.
    /// </summary>
    public static class QteTiming
    {
        /// <summary>Sentinel for "no usable event stamp"; use the frame it arrived in.</summary>
        public const long Unknown = long.MinValue;

        public static long PressTime(long eventLocalMs, long previousFrameLocalMs, long frameLocalMs)
        {
            // A frame clock that did not advance gives no interval to test the stamp against.
            if (eventLocalMs == Unknown || previousFrameLocalMs >= frameLocalMs) return frameLocalMs;
            // Stamps on either bound count. With a previous frame of 1000 and a frame of 1016, a
            // stamp of 1010 is used, while 990 or 1020 falls back to 1016.
            if (eventLocalMs < previousFrameLocalMs || eventLocalMs > frameLocalMs) return frameLocalMs;
            return eventLocalMs;
        }
    }
}

using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Rounds
{
    /// <summary>
    /// Host-side authoritative rounds match. The host picks one prompt per round and judges it for
    /// every player.
    /// </summary>
    public sealed class RoundSim
    {
        readonly IRoundRules _rules;
        readonly RoundConfig _cfg;
        readonly Rng _rng;
        readonly ulong[] _ids;
        readonly RoundLine[] _lines;
        readonly RoundAnswer[] _answers;

        long _nextRoundAtMs;
        bool _resolved = true;

        public RoundSim(IRoundRules rules, RoundConfig config, ulong seed,
            IReadOnlyList<ulong> players, long startMs)
        {
            _rules = rules ?? throw new ArgumentNullException(nameof(rules));
            // The config is copied before it is validated, so later edits to the caller's object
            // cannot change this match or get past Validate.
            _cfg = (config ?? throw new ArgumentNullException(nameof(config))).Clone();
            _cfg.Validate();
            // Eight is also the most lines RoundResultMsg will write.
            if (players == null || players.Count < 1 || players.Count > 8)
            {
                throw new ArgumentException("1..8 players required");
            }
            _rng = new Rng(seed);
            _ids = new ulong[players.Count];
            for (int i = 0; i < players.Count; ++i) _ids[i] = players[i];
            _lines = new RoundLine[_ids.Length];
            for (int i = 0; i < _lines.Length; ++i)
            {
                // OutRound -1 marks a line that was never eliminated. Detail -1 is the blank
                // judgement, also given to lines that are not judged in a round.
                _lines[i] = new RoundLine { Alive = true, OutRound = -1, Last = new RoundJudgement { Detail = -1 } };
            }
            _answers = new RoundAnswer[_ids.Length];
            _nextRoundAtMs = startMs + _cfg.FirstRoundDelayMs;
            // Round starts at -1 so that the first Update that opens a round makes it round 0.
            Round = -1;
        }

        public IRoundRules Rules { get { return _rules; } }
        public GameId Game { get { return _rules.Game; } }
        public int PlayerCount { get { return _ids.Length; } }
        public int Round { get; private set; }
        public RoundPrompt Prompt { get; private set; }
        public bool IsRoundOpen { get { return Prompt != null && !_resolved; } }
        public bool IsFinished { get; private set; }
        /// <summary>Latest moment the host leaves the round open.</summary>
        public long DeadlineMs
        {
            // With AnswerClosesAtMs 10000 and LatencySlackMs 750, the round stays open until
            // 10750. The value is 0 while there is no prompt.
            get { return Prompt != null ? Prompt.AnswerClosesAtMs + _cfg.LatencySlackMs : 0; }
        }

        public ulong IdOf(int slot) { return _ids[slot]; }
        public RoundLine Line(int slot) { return _lines[slot]; }
        /// <summary>The truth of the current prompt; -1 when there is no prompt.</summary>
        public short Truth { get { return Prompt != null ? _rules.Truth(Prompt) : (short)-1; } }

        public int SlotOf(ulong id)
        {
            for (int i = 0; i < _ids.Length; ++i) if (_ids[i] == id) return i;
            return -1;
        }

        public int AliveCount()
        {
            int n = 0;
            foreach (RoundLine l in _lines) if (l.Alive && !l.Left) ++n;
            return n;
        }

        /// <summary>Record one answer. False when it is rejected: no open round, wrong round number, past
        /// the deadline, out of the game, already answered, or an oversized payload.</summary>
        public bool Submit(ulong playerId, int round, byte[] payload, int answerMs, long nowMs)
        {
            if (IsFinished || !IsRoundOpen || round != Round || payload == null || payload.Length > Net.RoundAnswerMsg.MaxPayload) return false;
            // An answer that arrives exactly at DeadlineMs is still accepted.
            if (nowMs > DeadlineMs) return false;
            int slot = SlotOf(playerId);
            if (slot < 0 || !_lines[slot].Alive || _lines[slot].Left || _answers[slot].Given) return false;
            // Negative client times are clamped to 0.
            _answers[slot] = new RoundAnswer { Given = true, Payload = payload, AnswerMs = Math.Max(0, answerMs) };
            return true;
        }

        /// <summary>A player left the lobby. Their line stops being judged and counted.</summary>
        public void RemovePlayer(ulong playerId)
        {
            int slot = SlotOf(playerId);
            if (slot < 0 || _lines[slot].Left) return;
            // Alive is left unchanged. Left alone takes the line out of counting, judging and the
            // upper part of the ranking.
            _lines[slot].Left = true;
        }

        /// <summary>Advance the match to its end: open the next round after the inter round pause, or,
        /// when every round is done or everyone is out, resolve the last round and finish.</summary>
        public void Update(long nowMs, List<RoundEvent> events)
        {
            if (IsFinished) return;
            int alive = AliveCount();
            // Solo wins by surviving; with two or more a one player field finishes instead.
            if ((_ids.Length >= 2 && alive <= 1) || alive == 0)
            {
                // The open round is judged only while someone is still in, so the last player
                // standing gets its points. With nobody left, the match finishes with the round
                // unjudged.
                if (IsRoundOpen && alive > 0) Resolve(nowMs, events);
                Finish(events);
                return;
            }
            if (_resolved)
            {
                if (nowMs < _nextRoundAtMs) return;
                Round++;
                _resolved = false;
                var prompt = new RoundPrompt { Round = Round, StartAtMs = nowMs + _cfg.LeadMs };
                _rules.MakePrompt(prompt, alive, _rng);
                // 200 is the payload cap of RoundPromptMsg. Throwing here stops an oversized
                // prompt before it becomes the current one.
                if (prompt.Payload.Length > RoundPrompt.MaxPayload)
                {
                    throw new InvalidOperationException("prompt payload too large");
                }
                Prompt = prompt;
                // Clears last round's answers; otherwise Given would reject every answer in the
                // new round.
                for (int i = 0; i < _answers.Length; ++i) _answers[i] = default(RoundAnswer);
                events.Add(new RoundEvent(RoundEventKind.Scheduled, Round));
                return;
            }
            // Resolve as soon as everyone still in has answered, otherwise at the deadline.
            bool all = true;
            for (int i = 0; i < _lines.Length; ++i)
            {
                if (_lines[i].Alive && !_lines[i].Left && !_answers[i].Given) all = false;
            }
            if (!all && nowMs < DeadlineMs) return;
            Resolve(nowMs, events);
            // Round is zero based, so with MaxRounds 5 the match finishes after round 4 is
            // resolved. AliveCount is read after Resolve, so this round's eliminations count.
            if (Round + 1 >= _rules.MaxRounds || (_rules.Eliminates && _ids.Length >= 2 && AliveCount() <= 1))
            {
                Finish(events);
            }
        }

        /// <summary>First to last: still standing lines by total, then eliminated lines by the round they
        /// fell (later first), then players who left.</summary>
        public List<Placement> Ranking()
        {
            var slots = new List<int>();
            for (int i = 0; i < _ids.Length; ++i) slots.Add(i);
            return Core.Ranking.Compute(slots, s => _ids[s],
                (a, b) =>
                {
                    if (_rules.Eliminates)
                    {
                        // Lines still standing compare as int.MaxValue, above any OutRound. Among
                        // the fallen, a later OutRound ranks higher.
                        int ra = _lines[a].Alive ? int.MaxValue : _lines[a].OutRound;
                        int rb = _lines[b].Alive ? int.MaxValue : _lines[b].OutRound;
                        int byElim = rb.CompareTo(ra);
                        if (byElim != 0) return byElim;
                    }
                    // A higher Total ranks first. For games that do not eliminate, this is the
                    // whole order.
                    return _lines[b].Total.CompareTo(_lines[a].Total);
                },
                s => _lines[s].Left);
        }

        void Resolve(long nowMs, List<RoundEvent> events)
        {
            RoundPrompt p = Prompt;
            int low = int.MaxValue, high = int.MinValue;
            for (int i = 0; i < _lines.Length; ++i)
            {
                if (!_lines[i].Alive || _lines[i].Left)
                {
                    // Lines out of play get the blank judgement, so the previous round's result is
                    // not shown for them again.
                    _lines[i].Last = new RoundJudgement { Detail = -1 };
                    continue;
                }
                RoundJudgement j = _rules.Judge(p, _answers[i]);
                _lines[i].Last = j;
                _lines[i].Total += j.Points;
                low = Math.Min(low, j.Points);
                high = Math.Max(high, j.Points);
            }
            // When every judged line scored the same, nobody falls, so a single round cannot empty
            // the field.
            if (_rules.Eliminates && low < high)
            {
                for (int i = 0; i < _lines.Length; ++i)
                {
                    // Everyone tied on the lowest score falls together. At least one line scored
                    // high, so at least one line survives.
                    if (_lines[i].Alive && !_lines[i].Left && _lines[i].Last.Points == low)
                    {
                        _lines[i].Alive = false;
                        _lines[i].OutRound = Round;
                    }
                }
            }
            _resolved = true;
            // The pause is timed from the moment of resolution, not from the deadline.
            _nextRoundAtMs = nowMs + _cfg.InterRoundMs;
            events.Add(new RoundEvent(RoundEventKind.Resolved, Round));
        }

        void Finish(List<RoundEvent> events)
        {
            // Update can reach Finish by more than one path; this guard keeps the Finished event
            // to one.
            if (IsFinished) return;
            IsFinished = true;
            events.Add(new RoundEvent(RoundEventKind.Finished, Round));
        }
    }

    public static class RoundGames
    {
        /// <summary>The rules for one round game. Host and clients build it from the GameId on the wire.</summary>
        public static IRoundRules Create(GameId game)
        {
            switch (game)
            {
                case GameId.CreatureCount: return new CountRules();
                case GameId.Memory: return new MemoryRules();
                case GameId.MonsterQuiz: return new QuizRules();
                default: throw new ArgumentException("not a round game: " + game);
            }
        }
    }
}

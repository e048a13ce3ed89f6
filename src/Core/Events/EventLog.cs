using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;

namespace AfterlifeArcade.Core.Events
{
    /// <summary>
    /// One logged event. Deaths carry (victim, killer tag, approx); the other kinds
    /// use subject and flags in their own meaning.
    /// </summary>
    public readonly struct GameEventRow
    {
        public GameEventRow(ushort seq, GameEventKind kind, byte subject, byte flags)
        {
            Seq = seq;
            Kind = kind;
            Subject = subject;
            Flags = flags;
        }

        public ushort Seq { get; }
        public GameEventKind Kind { get; }
        /// <summary>Slot of the victim, or the other/actor slot for context kinds.</summary>
        public byte Subject { get; }
        public byte Flags { get; }

        /// <summary>
        /// The low six bits hold the killer tag and bit 7 the approx mark. Example: flags 0x85
        /// gives tag 5, approx.
        /// </summary>
        public KillerTag Killer => (KillerTag)(Flags & GameEvents.KillerMask);
        public bool Approx => (Flags & GameEvents.ApproxFlag) != 0;
        /// <summary>
        /// Slot 255 means the row has no subject.
        /// </summary>
        public bool HasSubject => Subject != GameEvents.NoSubject;
        public override string ToString() => $"#{Seq} {Kind}{(HasSubject ? $" p{Subject}" : "")}{(Kind == GameEventKind.Death ? $" {Killer}{(Approx ? "~" : "")}" : "")}";
    }

    /// <summary>
    /// The host's per-round event log. Events are appended in order so clients can
    /// build their mirrors incrementally. Deaths close together add a double-kill row;
    /// the third death of the round adds a three-deaths row.
    /// </summary>
    public sealed class EventLog
    {
        /// <summary>
        /// Add refuses rows past this cap, so Seq never goes beyond 4000 and fits a ushort.
        /// </summary>
        public const int MaxRows = 4000;
        /// <summary>Deaths at most this far apart belong to one double-kill cluster.</summary>
        public const int DoubleKillWindowMs = 3000;

        private readonly List<GameEventRow> _rows = new();
        private readonly HashSet<long> _once = new();
        /// <summary>
        /// long.MinValue marks "no death yet this round".
        /// </summary>
        private long _lastDeathMs = long.MinValue;
        private bool _doubleKillInCluster;

        public byte RoundId { get; private set; }
        public IReadOnlyList<GameEventRow> Rows => _rows;
        public ushort LastSeq => _rows.Count == 0 ? (ushort)0 : _rows[_rows.Count - 1].Seq;
        public int Deaths { get; private set; }
        public bool Full => _rows.Count >= MaxRows;

        public void Reset(byte roundId)
        {
            // Everything is cleared, including the Once keys, so sequence numbers restart at 1 for
            // the new round.
            RoundId = roundId;
            _rows.Clear();
            _once.Clear();
            Deaths = 0;
            _lastDeathMs = long.MinValue;
            _doubleKillInCluster = false;
        }

        /// <summary>Edge dedupe: true only the first time a key is seen.</summary>
        public bool Once(long key) => _once.Add(key);

        /// <summary>
        /// Host-authoritative append. Deaths go through the coalescing path; everything
        /// else writes its kind directly with subject/flags meaning the kind's own.
        /// </summary>
        public void Append(GameEventKind kind, byte subject, byte flags, long nowMs, List<GameEventRow> added)
        {
            if (kind == GameEventKind.Death)
            {
                // Unpacked with the same bit layout as GameEventRow.Killer and Approx.
                AppendDeath(subject, (KillerTag)(flags & GameEvents.KillerMask), (flags & GameEvents.ApproxFlag) != 0, nowMs, added);
                return;
            }
            Add(kind, subject, flags, added);
        }

        /// <summary>Death plus any double-kill or three-deaths rows it completes, in causal order.</summary>
        public void AppendDeath(byte slot, KillerTag tag, bool approx, long nowMs, List<GameEventRow> added)
        {
            // When the log is full, the death is not counted and adds no cluster rows.
            if (!Add(GameEventKind.Death, slot, GameEvents.DeathFlags(tag, approx), added)) return;
            Deaths++;
            // Closeness is measured from the previous death, so a chain stays one cluster with a
            // single double-kill row. Example: deaths at 0, 2500 and 5000 give one row.
            if (_lastDeathMs != long.MinValue && nowMs - _lastDeathMs <= DoubleKillWindowMs) { if (!_doubleKillInCluster) { _doubleKillInCluster = true; Add(GameEventKind.DoubleKill, slot, 0, added); } }
            else _doubleKillInCluster = false;
            _lastDeathMs = nowMs;
            // Fires only on the third death, with that victim as subject. Deaths refused by a full
            // log never reach it.
            if (Deaths == 3) Add(GameEventKind.ThreeDeaths, slot, 0, added);
        }

        /// <summary>The newest n rows.</summary>
        public List<GameEventRow> Tail(int n)
        {
            int start = Math.Max(0, _rows.Count - n);
            return _rows.GetRange(start, _rows.Count - start);
        }

        private bool Add(GameEventKind kind, byte subject, byte flags, List<GameEventRow> added)
        {
            if (Full) return false;
            // Seq is one-based, so LastSeq 0 means an empty log.
            var row = new GameEventRow((ushort)(_rows.Count + 1), kind, subject, flags);
            _rows.Add(row);
            // Each appended row is also reported to the caller so it can forward just the new
            // rows.
            added.Add(row);
            return true;
        }
    }
}

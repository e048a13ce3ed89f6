/*
 * Keeps per-player career totals and turns each one into a single pipe-separated text line.
 * CareerBook caches one CareerRecord per PlayerKey. It creates the record on first use from the
 * string its Load callback returns, or starts an empty one when Load is missing or the line can't
 * be read. The On* event methods add to the cached record. Nothing is written back automatically:
 * Save passes the cached records for the given keys to the Changed callback, and replacing Load
 * drops the whole cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Economy;

namespace AfterlifeArcade.Core.Side
{
    public sealed class CareerRecord
    {
        /// <summary>
        /// Running totals. Decode rejects a line where any of these is negative, and OnRoundEnd
        /// never adds a negative amount.
        /// </summary>
        public int Rounds, Survived, Deaths, Revived, Scrap, GamesWon, BingoLines, EctoEarned;
        public string Name = "";
        /// <summary>
        /// Death count per killer. Decode keeps only tags that KillerTags.IsKnown accepts.
        /// </summary>
        public readonly Dictionary<KillerTag, int> Killers = new Dictionary<KillerTag, int>();

        /// <summary>
        /// Returns the tag with the highest count, with ties going to the lower enum value. With no
        /// entries it returns KillerTag.Unknown and count 0.
        /// </summary>
        public KillerTag TopKiller(out int count)
        {
            var best = KillerTag.Unknown; count = 0;
            foreach (var kv in Killers)
                if (kv.Value > count || (kv.Value == count && kv.Key < best)) { best = kv.Key; count = kv.Value; }
            return best;
        }

        public string Encode()
        {
            var sb = new StringBuilder(96);
            // Field order must match the indexes Decode reads. Pipes and commas in the name are
            // replaced because they are the field and killer separators, so a name like a|b comes
            // back as a/b.
            sb.Append("v1|").Append(Name.Replace('|', '/').Replace(',', ' ')).Append('|').Append(Rounds).Append('|')
              .Append(Survived).Append('|').Append(Deaths).Append('|').Append(Revived).Append('|').Append(Scrap).Append('|')
              .Append(GamesWon).Append('|').Append(BingoLines).Append('|').Append(EctoEarned).Append('|');
            var first = true;
            foreach (var kv in Killers)
            {
                if (!first) sb.Append(',');
                first = false;
                // Killers are written as tag:count pairs, such as 3:2,5:1, in the last field. An
                // empty map leaves that field empty.
                sb.Append((int)kv.Key).Append(':').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static CareerRecord Decode(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var p = line.Split('|');
            // Ten pipes give eleven parts: the version tag, the name, eight counters and the
            // killer list.
            if (p.Length != 11 || p[0] != "v1") return null;
            var r = new CareerRecord { Name = p[1] };
            // One bad counter makes the whole line invalid, so Get falls back to a fresh record.
            if (!Int(p[2], out r.Rounds) || !Int(p[3], out r.Survived) || !Int(p[4], out r.Deaths) || !Int(p[5], out r.Revived) ||
                !Int(p[6], out r.Scrap) || !Int(p[7], out r.GamesWon) || !Int(p[8], out r.BingoLines) || !Int(p[9], out r.EctoEarned))
                return null;
            foreach (var kill in p[10].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var q = kill.Split(':');
                // A malformed or unknown killer pair is skipped on its own without failing the
                // record.
                if (q.Length == 2 && Int(q[0], out var tag) && Int(q[1], out var n) && KillerTags.IsKnown((KillerTag)tag)) r.Killers[(KillerTag)tag] = n;
            }
            return r;
        }

        /// <summary>
        /// Invariant-culture integer parse that also refuses negative values.
        /// </summary>
        private static bool Int(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0;
    }

    public sealed class CareerBook
    {
        private readonly Dictionary<PlayerKey, CareerRecord> _records = new Dictionary<PlayerKey, CareerRecord>();
        private Func<PlayerKey, string> _load;

        /// <summary>
        /// Replacing the loader clears the cache, so later Get calls reload records through the new
        /// source and any cached changes are dropped.
        /// </summary>
        public Func<PlayerKey, string> Load
        {
            get => _load;
            set
            {
                _load = value;
                _records.Clear();
            }
        }

        public Action<IReadOnlyList<(PlayerKey Key, CareerRecord Record)>> Changed { get; set; }

        public CareerRecord Get(PlayerKey key, string name)
        {
            if (!_records.TryGetValue(key, out var r))
            {
                // A null Load, a null line or a line Decode rejects all give a zeroed record. It
                // is cached, so Load runs at most once per key until the cache is cleared.
                r = CareerRecord.Decode(Load?.Invoke(key)) ?? new CareerRecord();
                _records[key] = r;
            }
            // An empty name keeps the stored one, so callers without a name don't wipe it.
            if (!string.IsNullOrEmpty(name)) r.Name = name;
            return r;
        }

        public bool TryGet(PlayerKey key, out CareerRecord r) => _records.TryGetValue(key, out r);

        public void OnDeath(PlayerKey key, string name, KillerTag tag)
        {
            var r = Get(key, name);
            r.Deaths++;
            // A missing tag leaves n at 0, so the first death by a killer stores 1.
            r.Killers.TryGetValue(tag, out var n);
            r.Killers[tag] = n + 1;
        }

        public void OnRevived(PlayerKey key, string name) => Get(key, name).Revived++;

        public void OnGameWon(PlayerKey key, string name) => Get(key, name).GamesWon++;

        public void OnRoundEnd(PlayerKey key, string name, bool survived, int scrap, int bingoLines, int ectoEarned)
        {
            var r = Get(key, name);
            r.Rounds++;
            if (survived) r.Survived++;
            // Negative amounts are clamped to 0, so a round never lowers the totals.
            r.Scrap += Math.Max(0, scrap);
            r.BingoLines += Math.Max(0, bingoLines);
            r.EctoEarned += Math.Max(0, ectoEarned);
        }

        public void Save(IReadOnlyList<PlayerKey> keys)
        {
            var pending = new List<(PlayerKey, CareerRecord)>();
            // Keys never loaded through Get are skipped, and Changed is not raised when none of
            // the keys are cached. The list holds references to the cached records themselves.
            foreach (var k in keys)
                if (_records.TryGetValue(k, out var r)) pending.Add((k, r));
            if (pending.Count > 0) Changed?.Invoke(pending);
        }
    }
}

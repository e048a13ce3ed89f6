/*
 * Grid simulation for a tile-falling minigame with Normal, Dodge and Tag modes, advanced one tick
 * per Step call. Players send moves through QueueInput. Step spends those moves under a token
 * bucket, updates tile timers, runs the mode's hazards, eliminates players left on fallen tiles
 * and sets IsFinished. Every random choice goes through the Rng built from the seed. Snapshot and
 * Ranking read the outcome, and the Tag rules live in the other part of this partial class.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.TileFall
{
    public sealed partial class TileFallSim
    {
        private readonly TileFallConfig _cfg;
        /// <summary>
        /// Row-major tiles: cell (x, y) is at y * Width + x, and _timers holds each cell's
        /// countdown at the same index.
        /// </summary>
        private readonly TileState[] _tiles;
        private readonly byte[] _timers;
        private readonly Player[] _players;
        private readonly Rng _rng;
        /// <summary>
        /// Slots eliminated by falling during the latest Step. It is cleared at the start of every
        /// Step, and RemovePlayer never adds to it.
        /// </summary>
        private readonly List<int> _eliminatedThisTick = new List<int>();

        // 点它（仅 Mode:Tag）
        private int _it = -1;
        /// <summary>
        /// _lastIt is the previous holder, who can't be tagged until tick _lastItUntil. The current
        /// holder can't move or tag before _itFrozenUntil.
        /// </summary>
        private int _lastIt = -1;
        private int _itFrozenUntil;
        private int _lastItUntil;

        // 下一波预警（仅 Mode:Dodge）
        private int _nextWaveTick;

        public TileFallSim(TileFallConfig config, ulong seed, IReadOnlyList<ulong> playerIds)
        {
            _cfg = (config ?? throw new ArgumentNullException("config")).Clone();
            _cfg.Validate();
            if (playerIds == null || playerIds.Count < 1 || playerIds.Count > _cfg.MaxPlayers)
                throw new ArgumentException("1.." + _cfg.MaxPlayers + " players required");
            // Rejects duplicate ids, since SlotOf returns the first slot that matches an id.
            for (var i = 0; i < playerIds.Count; i++)
                for (var j = 0; j < i; j++)
                    if (playerIds[i] == playerIds[j]) throw new ArgumentException("duplicate player id " + playerIds[i]);
            _rng = new Rng(seed);
            _tiles = new TileState[_cfg.Width * _cfg.Height];
            _timers = new byte[_tiles.Length];
            _players = new Player[playerIds.Count];
            var spawns = SpawnPoints(_cfg.Width, _cfg.Height, playerIds.Count, _rng);
            for (var i = 0; i < _players.Length; i++)
                _players[i] = new Player(playerIds[i], spawns[i] % _cfg.Width, spawns[i] / _cfg.Width, _cfg.BucketCapacity);
            if (_cfg.Mode == GridMode.Tag) _it = _rng.Next(_players.Length);
            // The first Dodge wave fires once Tick reaches GraceTicks.
            _nextWaveTick = _cfg.GraceTicks;
        }

        public GridMode Mode => _cfg.Mode;
        public int ItSlot => _it;
        public int ItTicksOf(int slot) => _players[slot].ItTicks;

        public TileFallConfig Config => _cfg;
        public int Tick { get; private set; }
        public bool IsFinished { get; private set; }
        public int PlayerCount => _players.Length;
        public IReadOnlyList<int> EliminatedThisTick => _eliminatedThisTick;

        public int SlotOf(ulong id)
        {
            for (var i = 0; i < _players.Length; i++)
                if (_players[i].Id == id) return i;
            return -1;
        }

        public ulong IdOf(int slot) => _players[slot].Id;

        public TileState GetTile(int x, int y) => _tiles[y * _cfg.Width + x];
        public int GetTimer(int x, int y) => _timers[y * _cfg.Width + x];

        public TileFallPlayerState GetPlayer(int slot)
        {
            var p = _players[slot];
            return new TileFallPlayerState { X = (byte)p.X, Y = (byte)p.Y, Alive = p.Alive, LastSeq = p.LastSeq, HasSeq = p.HasSeq };
        }

        public int AliveCount()
        {
            var n = 0;
            foreach (var p in _players) if (p.Alive) n++;
            return n;
        }

        // 屏蔽序号回绕的“更新”比较：(ushort)(a-b) 在 (0, 32768) 视为更新
        public static bool SeqNewer(ushort a, ushort b) => (short)(unchecked((ushort)(a - b))) > 0;

        public bool QueueInput(ulong playerId, ushort seq, Dir dir)
        {
            if (IsFinished || !dir.IsMove()) return false;
            var slot = SlotOf(playerId);
            if (slot < 0) return false;
            var p = _players[slot];
            if (!p.Alive) return false;
            // Inputs not newer than the last accepted one are dropped.
            if (p.HasQueuedSeq && !SeqNewer(seq, p.LastQueuedSeq)) return false;
            p.HasQueuedSeq = true;
            p.LastQueuedSeq = seq;
            // When the queue is full, the oldest move is discarded to make room.
            if (p.Queue.Count >= _cfg.MaxQueuedInputs) p.Queue.Dequeue();
            p.Queue.Enqueue(new QueuedMove(seq, dir));
            return true;
        }

        public void RemovePlayer(ulong playerId)
        {
            var slot = SlotOf(playerId);
            if (slot < 0) return;
            var p = _players[slot];
            // Left stays set for Ranking. A living leaver is eliminated at the current tick but is
            // not reported in EliminatedThisTick.
            p.Left = true;
            if (p.Alive)
            {
                p.Alive = false;
                p.EliminatedAtTick = Tick;
                p.Queue.Clear();
            }
            if (_cfg.Mode == GridMode.Tag && slot == _it) PassItToRandom();
            CheckFinished();
        }

        // ------------ 一步 ------------

        public void Step()
        {
            _eliminatedThisTick.Clear();
            if (IsFinished) return;
            Tick++;
            var w = _cfg.Width;
            foreach (var p in _players)
            {
                if (!p.Alive) continue;
                // Token bucket: each tick adds MaxMovesPerSecond tokens, capped at BucketCapacity,
                // and each move costs TickRate tokens. With TickRate 20 and 5 moves per second,
                // one move fits every 4 ticks once the starting bucket is spent.
                p.Tokens = Math.Min(p.Tokens + _cfg.MaxMovesPerSecond, _cfg.BucketCapacity);
                if (p.Queue.Count == 0 || p.Tokens < _cfg.TickRate) continue;
                if (_cfg.Mode == GridMode.Tag && ReferenceEquals(p, ItPlayer) && Tick < _itFrozenUntil) continue; // 冻结期不耗令牌
                var q = p.Queue.Dequeue();
                p.Tokens -= _cfg.TickRate;
                // The input counts as applied even if the move below is blocked, so LastSeq still
                // advances.
                p.LastSeq = q.Seq; p.HasSeq = true;
                var nx = p.X + q.Dir.Dx();
                var ny = p.Y + q.Dir.Dy();
                // Moves off the grid or onto a fallen tile are used up without moving. Cracking
                // tiles can be entered.
                if (nx < 0 || ny < 0 || nx >= w || ny >= _cfg.Height) continue;
                if (_tiles[ny * w + nx] == TileState.Fallen) continue;
                p.X = nx; p.Y = ny;
            }

            for (var i = 0; i < _tiles.Length; i++)
            {
                // Only Dodge regrows fallen tiles, ZapTicks ticks after they fell. In the other
                // modes a fallen tile stays fallen.
                if (_tiles[i] == TileState.Fallen && _cfg.Mode == GridMode.Dodge)
                {
                    if (_timers[i] > 0 && --_timers[i] == 0) _tiles[i] = TileState.Intact; // 落陷后重新长好
                    continue;
                }
                if (_tiles[i] != TileState.Cracking) continue;
                // A cracking tile falls when its timer reaches zero.
                if (--_timers[i] == 0)
                {
                    _tiles[i] = TileState.Fallen;
                    if (_cfg.Mode == GridMode.Dodge) _timers[i] = (byte)_cfg.ZapTicks;
                }
            }

            if (_cfg.Mode == GridMode.Dodge) DodgeWaves();
            // Tag mode ends the tick here, so it never cracks tiles under players, never uses
            // sudden death and never eliminates anyone by falling.
            if (_cfg.Mode == GridMode.Tag) { TagStep(); CheckFinished(); if (!IsFinished && Tick >= _cfg.MaxDurationTicks) IsFinished = true; return; }

            // In Normal mode, once grace is over, every living player's cell starts cracking each
            // tick. Crack ignores cells that are already cracking or fallen.
            if (_cfg.Mode == GridMode.Normal && Tick > _cfg.GraceTicks)
                foreach (var p in _players) if (p.Alive) Crack(p.Y * w + p.X);

            // 每 suddenDeathEveryTicks 随机裂一个完好格
            if (_cfg.Mode == GridMode.Normal && Tick >= _cfg.SuddenDeathAfterTicks
                && (Tick - _cfg.SuddenDeathAfterTicks) % _cfg.SuddenDeathEveryTicks == 0)
            {
                // Picks a uniformly random intact tile by counting them, drawing an index, then
                // walking to that intact tile. Nothing happens when none are left.
                var intact = 0;
                for (var i = 0; i < _tiles.Length; i++) if (_tiles[i] == TileState.Intact) intact++;
                if (intact > 0)
                {
                    var pick = _rng.Next(intact);
                    for (var i = 0; i < _tiles.Length; i++)
                        if (_tiles[i] == TileState.Intact) { if (pick-- == 0) { Crack(i); break; } }
                }
            }

            for (var slot = 0; slot < _players.Length; slot++)
            {
                var p = _players[slot];
                if (!p.Alive) continue;
                // Standing on a tile that isn't fallen resets the fall timer.
                if (_tiles[p.Y * w + p.X] != TileState.Fallen) { p.FallingSinceTick = -1; continue; }
                if (p.FallingSinceTick < 0) p.FallingSinceTick = Tick;
                // Coyote grace: with CoyoteTicks 3, a player first found on a fallen tile at tick
                // 10 is eliminated at tick 13, unless they step off first or, in Dodge, the tile
                // regrows.
                if (Tick - p.FallingSinceTick >= _cfg.CoyoteTicks)
                {
                    p.Alive = false;
                    p.EliminatedAtTick = Tick;
                    p.Queue.Clear();
                    _eliminatedThisTick.Add(slot);
                }
            }
            CheckFinished();
            // MaxDurationTicks ends the match even when several players are still alive.
            if (!IsFinished && Tick >= _cfg.MaxDurationTicks) IsFinished = true;
        }

        public TileFallSnapshot Snapshot()
        {
            var snap = new TileFallSnapshot
            {
                Tick = Tick, Width = _cfg.Width, Height = _cfg.Height, Finished = IsFinished,
                Tiles = (TileState[])_tiles.Clone(), Timers = (byte[])_timers.Clone(),
                Players = new TileFallPlayerState[_players.Length],
            };
            for (var i = 0; i < _players.Length; i++) snap.Players[i] = GetPlayer(i);
            // Tag fields are filled only in Tag mode, and ItTicks is clamped to fit a ushort.
            if (_cfg.Mode == GridMode.Tag)
            {
                snap.ItSlot = _it;
                snap.ItTicks = new ushort[_players.Length];
                for (var i = 0; i < _players.Length; i++) snap.ItTicks[i] = (ushort)Math.Min(ushort.MaxValue, _players[i].ItTicks);
            }
            return snap;
        }

        public List<Placement> Ranking()
        {
            // Both comparators return a negative value when a has fewer ItTicks, or otherwise was
            // eliminated later. Living players count as eliminated at int.MaxValue.
            if (_cfg.Mode == GridMode.Tag)
                return Core.Ranking.Compute(_players, p => p.Id, (a, b) => a.ItTicks.CompareTo(b.ItTicks), p => p.Left);
            var tieBreakTick = int.MaxValue;
            return Core.Ranking.Compute(_players, p => p.Id,
                (a, b) => (b.Alive ? tieBreakTick : b.EliminatedAtTick).CompareTo(a.Alive ? tieBreakTick : a.EliminatedAtTick),
                p => p.Left);
        }

        // 打乱候选格后，贪心选取与已选点最小曼哈顿距离最大的格子
        public static int[] SpawnPoints(int width, int height, int count, Rng rng)
        {
            var cells = new List<int>();
            // Boards at least 6 by 6 keep spawns off the outer ring.
            var margin = height >= 6 && width >= 6 ? 1 : 0;
            for (var y = margin; y < height - margin; y++)
                for (var x = margin; x < width - margin; x++) cells.Add(y * width + x);
            rng.Shuffle(cells);
            // The first pick is whichever cell the shuffle put first.
            var chosen = new List<int> { cells[0] };
            while (chosen.Count < count)
            {
                var best = -1; var bestDist = -1;
                foreach (var cell in cells)
                {
                    if (chosen.Contains(cell)) continue;
                    var min = int.MaxValue;
                    foreach (var c in chosen)
                    {
                        var d = Math.Abs(cell % width - c % width) + Math.Abs(cell / width - c / width);
                        if (d < min) min = d;
                    }
                    // The strict comparison keeps the earliest cell in shuffled order among ties,
                    // so the seed decides ties.
                    if (min > bestDist) { bestDist = min; best = cell; }
                }
                chosen.Add(best);
            }
            return chosen.ToArray();
        }

        // 随时间加快出波频率、缩短预警，并增加每波的行列数
        private void DodgeWaves()
        {
            if (Tick < _nextWaveTick) return;
            // ramp grows from 0 at the end of grace to 1 after 45 seconds' worth of ticks. With
            // TickRate 20 and 360 ticks past grace it is 0.4, which gives two lines per wave.
            var ramp = Math.Min(1d, Math.Max(0, Tick - _cfg.GraceTicks) / (45d * _cfg.TickRate));
            // The interval and the warning time slide linearly from their first values to their
            // minimums as ramp rises. The interval is at least one tick.
            var every = (int)Math.Round(_cfg.DodgeFirstEveryTicks - (_cfg.DodgeFirstEveryTicks - _cfg.DodgeMinEveryTicks) * ramp);
            var warn = (int)Math.Round(_cfg.CrackTicks - (_cfg.CrackTicks - _cfg.DodgeMinWarnTicks) * ramp);
            _nextWaveTick = Tick + Math.Max(1, every);
            var lines = ramp < 0.35 ? 1 : ramp < 0.8 ? 2 : 3;
            for (var i = 0; i < lines; i++)
            {
                // Each line is a random full row or column. Lines may overlap, and WarnLine skips
                // cells that aren't intact.
                if (_rng.Next(2) == 0) WarnLine(true, _rng.Next(_cfg.Height), warn);
                else WarnLine(false, _rng.Next(_cfg.Width), warn);
            }
        }

        private void WarnLine(bool row, int index, int warn)
        {
            var length = row ? _cfg.Width : _cfg.Height;
            for (var i = 0; i < length; i++)
            {
                var cell = row ? index * _cfg.Width + i : i * _cfg.Width + index;
                if (_tiles[cell] != TileState.Intact) continue;
                _tiles[cell] = TileState.Cracking;
                // This Step's countdown has already run, so with warn w the cell falls w Steps
                // later.
                _timers[cell] = (byte)Math.Max(1, warn);
            }
        }

        private void Crack(int index)
        {
            if (_tiles[index] != TileState.Intact) return;
            _tiles[index] = TileState.Cracking;
            _timers[index] = (byte)_cfg.CrackTicks;
        }

        private void CheckFinished()
        {
            if (IsFinished) return;
            var alive = AliveCount();
            // With two or more players, the match ends at one survivor or none. A solo run ends
            // only when that player is gone.
            if (_players.Length >= 2 ? alive <= 1 : alive == 0) IsFinished = true;
        }

        private readonly struct QueuedMove
        {
            public QueuedMove(ushort seq, Dir dir)
            {
                Seq = seq;
                Dir = dir;
            }

            public ushort Seq { get; }
            public Dir Dir { get; }
        }

        private sealed class Player
        {
            public readonly ulong Id;
            public int X, Y;
            public bool Left;
            public int Tokens;
            public int ItTicks;
            public ushort LastSeq;
            public bool HasSeq;
            /// <summary>
            /// LastQueuedSeq guards QueueInput against old inputs, while LastSeq is the last input
            /// Step actually applied.
            /// </summary>
            public ushort LastQueuedSeq;
            public bool HasQueuedSeq;
            public readonly Queue<QueuedMove> Queue = new Queue<QueuedMove>();
            public bool Alive = true;
            /// <summary>
            /// EliminatedAtTick is -1 while alive, and FallingSinceTick is -1 while not on a fallen
            /// tile.
            /// </summary>
            public int EliminatedAtTick = -1;
            public int FallingSinceTick = -1;

            public Player(ulong id, int x, int y, int tokens)
            {
                Id = id;
                X = x;
                Y = y;
                Tokens = tokens;
            }
        }
    }
}

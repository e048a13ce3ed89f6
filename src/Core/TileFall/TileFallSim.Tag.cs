/*
 * Tag-mode logic for TileFallSim. After the grace period, one player is it, gains ItTicks every
 * tick, and passes the role to an adjacent living player. A newly tagged player is frozen for
 * TagFreezeTicks, and the previous holder can't be tagged back for TagBackTicks. If the holder
 * dies, the role goes to a random living player.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AfterlifeArcade.Core.TileFall
{
    public sealed partial class TileFallSim
    {
        private Player ItPlayer => _it < 0 ? null : _players[_it];

        // 碰到相邻的存活玩家即转手；刚被点过的人在 TagBackTicks 内不能立刻点回
        private void TagStep()
        {
            if (_it < 0 || Tick <= _cfg.GraceTicks) return;
            var it = _players[_it];
            if (!it.Alive)
            {
                PassItToRandom();
                return;
            }
            // Counted before the freeze check, so frozen ticks also add to ItTicks.
            it.ItTicks++;
            if (Tick < _itFrozenUntil) return;
            var next = -1;
            for (var i = 0; i < _players.Length; i++)
            {
                var p = _players[i];
                if (i == _it || !p.Alive) continue;
                if (i == _lastIt && Tick < _lastItUntil) continue;
                // Distance 0 counts too, so a player sharing the cell gets tagged.
                if (Math.Abs(p.X - it.X) + Math.Abs(p.Y - it.Y) > 1) continue;
                if (next < 0 || i < next) next = i;
            }
            if (next < 0) return;
            _lastIt = _it;
            _lastItUntil = Tick + _cfg.TagBackTicks;
            _it = next;
            _itFrozenUntil = Tick + _cfg.TagFreezeTicks;
        }

        private void PassItToRandom()
        {
            var live = new List<int>();
            for (var i = 0; i < _players.Length; i++)
                if (_players[i].Alive) live.Add(i);
            // With nobody alive the role is set to -1, which stops TagStep.
            _it = live.Count == 0 ? -1 : live[_rng.Next(live.Count)];
            _itFrozenUntil = Tick + _cfg.TagFreezeTicks;
        }
    }
}

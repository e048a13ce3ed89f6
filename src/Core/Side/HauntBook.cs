/*
 * Rules and bookkeeping for dead players haunting others. HauntConfig holds the per-kind Ecto
 * costs and cooldowns, Haunts supplies display text and the whisper phrase list, and HauntBook
 * tracks when each haunt was last used. A caller asks Check whether a haunt may go ahead and,
 * after acting on it, must call Used to start the cooldown, because Check records nothing. Whisper
 * and Knock cooldowns are kept per ghost slot, while Flicker has one cooldown shared by every
 * ghost.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Side
{
    public sealed class HauntConfig
    {
        public bool Enabled { get; set; } = true;
        public int WhisperCost { get; set; } = 10;
        public int KnockCost { get; set; } = 15;
        public int FlickerCost { get; set; } = 30;
        public int WhisperCooldownMs { get; set; } = 15000;
        public int KnockCooldownMs { get; set; } = 20000;
        public int FlickerCooldownMs { get; set; } = 60000;

        /// <summary>
        /// Any kind other than Knock or Whisper, including invalid values, is priced as Flicker.
        /// </summary>
        public int Cost(HauntKind k) => k == HauntKind.Knock ? KnockCost : k == HauntKind.Whisper ? WhisperCost : FlickerCost;

        /// <summary>
        /// Clamps costs into 0..1000 and cooldowns to at least 0. Cooldowns have no upper bound.
        /// </summary>
        public void Validate()
        {
            WhisperCost = Math.Max(0, Math.Min(1000, WhisperCost));
            KnockCost = Math.Max(0, Math.Min(1000, KnockCost));
            FlickerCost = Math.Max(0, Math.Min(1000, FlickerCost));
            WhisperCooldownMs = Math.Max(0, WhisperCooldownMs);
            KnockCooldownMs = Math.Max(0, KnockCooldownMs);
            FlickerCooldownMs = Math.Max(0, FlickerCooldownMs);
        }
    }

    public static class Haunts
    {
        /// <summary>
        /// Valid kinds are the enum values from Whisper through Flicker inclusive.
        /// </summary>
        public static bool IsKind(HauntKind k) => k >= HauntKind.Whisper && k <= HauntKind.Flicker;

        public static string Name(HauntKind k)
        {
            switch (k)
            {
                case HauntKind.Flicker: return "Flicker the lights";
                case HauntKind.Knock: return "Knock";
                case HauntKind.Whisper: return "Whisper";
                default: return "?";
            }
        }

        public static string ResultText(HauntResult r)
        {
            switch (r)
            {
                case HauntResult.TooPoor: return "Not enough Ecto.";
                case HauntResult.Cooldown: return "Not yet, wait a little.";
                case HauntResult.Off: return "Haunting is off in this lobby.";
                case HauntResult.Invalid: return "Nobody to haunt.";
                // Results not listed, such as Ok, give an empty string.
                default: return "";
            }
        }

        /// <summary>
        /// A Whisper's phrase argument indexes this array, so Check accepts only 0 through 7.
        /// </summary>
        public static readonly string[] Phrases = { "Behind you!", "Run!", "Don't go in there.", "Scrap over here.", "Get back to the ship.", "Turn around.", "It's coming.", "Trust no one." };
    }

    public sealed class HauntBook
    {
        private readonly Dictionary<(int Slot, HauntKind Kind), long> _last = new Dictionary<(int, HauntKind), long>();
        /// <summary>
        /// long.MinValue marks that no Flicker has happened since construction or Reset.
        /// </summary>
        private long _lastFlicker = long.MinValue;

        public HauntBook(HauntConfig cfg)
        {
            Config = cfg;
            // Validate runs on the passed config object itself, so the caller's instance is
            // clamped too.
            Config.Validate();
        }

        public HauntConfig Config { get; }

        /// <summary>
        /// Remaining time is the last use plus the cooldown minus now, floored at 0. For example, a
        /// Knock at 1000 ms with a 20000 ms cooldown leaves 16000 ms at 5000 ms, and 0 from 21000
        /// ms on.
        /// </summary>
        public long CooldownLeft(int ghostSlot, HauntKind kind, long nowMs)
        {
            if (kind == HauntKind.Flicker)
                return _lastFlicker == long.MinValue ? 0L : Math.Max(0L, _lastFlicker + Config.FlickerCooldownMs - nowMs);
            // A slot and kind that were never used have no cooldown.
            if (!_last.TryGetValue((ghostSlot, kind), out var last)) return 0L;
            var cd = kind == HauntKind.Whisper ? Config.WhisperCooldownMs : Config.KnockCooldownMs;
            return Math.Max(0L, last + cd - nowMs);
        }

        public HauntResult Check(int ghostSlot, HauntKind kind, bool ghostDead, bool targetAlive, int phrase, long nowMs)
        {
            if (!Config.Enabled) return HauntResult.Off;
            // Checks run in the order Off, Invalid, Cooldown, so a disabled lobby reports Off even
            // for a bad request. The ghost must be dead, and every kind except Flicker needs a
            // living target.
            if (!Haunts.IsKind(kind) || !ghostDead || (kind != HauntKind.Flicker && !targetAlive)) return HauntResult.Invalid;
            if (kind == HauntKind.Whisper && (phrase < 0 || phrase >= Haunts.Phrases.Length)) return HauntResult.Invalid;
            return CooldownLeft(ghostSlot, kind, nowMs) > 0 ? HauntResult.Cooldown : HauntResult.Ok;
        }

        /// <summary>
        /// Call this after a successful Check. Calling it again just moves the cooldown start to
        /// nowMs.
        /// </summary>
        public void Used(int ghostSlot, HauntKind kind, long nowMs)
        {
            if (kind == HauntKind.Flicker) _lastFlicker = nowMs;
            else _last[(ghostSlot, kind)] = nowMs;
        }

        /// <summary>
        /// Clears every cooldown, including the shared Flicker one.
        /// </summary>
        public void Reset()
        {
            _last.Clear();
            _lastFlicker = long.MinValue;
        }
    }
}

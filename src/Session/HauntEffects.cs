/*
 * Plays a received haunt on this machine, in one of three kinds. A whisper shows a tip to the
 * living target, a knock plays a synthesized sound beside the target, and a flicker makes the
 * lights flicker. When the local player is dead, each kind also yields a text line through the
 * ghostNotice callback.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using UnityEngine;

namespace AfterlifeArcade.Session
{
    internal static class HauntEffects
    {
        /// <summary>
        /// Sample rate in Hz, shared by the gap length and the clip so that both agree.
        /// </summary>
        private const int Rate = 44100;
        private static AudioClip _knock;

        internal static void Play(HauntFxMsg fx, int localSlot, bool localDead,
            System.Action<string> ghostNotice)
        {
            var target = GameBridge.PlayerAt(fx.Target);
            string from = GameBridge.NameOfSlot(fx.From);
            switch (fx.Haunt)
            {
                case HauntKind.Whisper:
                    // An out-of-range phrase index falls back to an ellipsis.
                    var phrase = fx.Phrase < Haunts.Phrases.Length ? Haunts.Phrases[fx.Phrase] : "...";
                    if (fx.Target == localSlot && !localDead)
                        HUDManager.Instance?.DisplayTip("Something whispers...", phrase, false, false, "LC_Tip1");
                    if (localDead)
                        ghostNotice(from + " whispered to " + GameBridge.NameOfSlot(fx.Target) + ": \"" + phrase + "\"");
                    break;
                case HauntKind.Knock:
                    // Taps beside the target, while the target is still there.
                    if (target != null)
                    {
                        // Random horizontal offset within 1.5 units; y is then fixed at 0.5 above
                        // the target's position.
                        var jitter = UnityEngine.Random.insideUnitSphere * 1.5f;
                        jitter.y = 0.5f;
                        AudioSource.PlayClipAtPoint(Knock(), target.transform.position + jitter, 1f);
                    }
                    if (localDead) ghostNotice(from + " knocked next to " + GameBridge.NameOfSlot(fx.Target));
                    break;
                case HauntKind.Flicker:
                    RoundManager.Instance?.FlickerLights(true, false);
                    if (localDead) ghostNotice(from + " flickered the lights");
                    break;
            }
        }

        private static AudioClip Knock()
        {
            // Built on the first call and reused afterwards.
            if (_knock != null) return _knock;
            // Three low dull taps with short gaps: a door knock through a wall.
            var gap = new float[(int)(Rate * 0.125f)];
            var tap = ToneSynth.Tone(Rate, 120, 55, 0.09f, 0.9f, Waveform.Triangle, 0.005f, 0.03f);
            // Each gap holds 44100 × 0.125 = 5512.5, truncated to 5512 samples of silence, about
            // 125 ms between taps.
            var data = ToneSynth.Concat(tap, gap, tap, gap, tap);
            _knock = AudioClip.Create("AfterlifeArcade_Knock", data.Length, 1, Rate, false);
            _knock.SetData(data, 0);
            // DontSave keeps Unity from saving the cached clip with a scene or unloading it as an
            // unused asset.
            _knock.hideFlags = HideFlags.DontSave;
            return _knock;
        }
    }
}

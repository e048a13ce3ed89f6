/*
 * Plays short synthesised cues through the HUD's UI audio source. Play checks the volume and the
 * HUD, then plays the clip from Get. Get builds each kind's clip from Samples on first use and
 * caches it for later calls.
 */
using System.Collections.Generic;
using AfterlifeArcade.Core;
using Lc.Common;
using UnityEngine;

namespace AfterlifeArcade.UI
{
    /// <summary>The cues the minigames use.</summary>
    internal enum SfxKind
    {
        Select,
        Tick,
        Go,
        Fall,
        Prompt,
        Good,
        Bad,
        Win,
        GameOver,
        Idle,
    }

    /// <summary>
    /// The cabinet's tones, synthesised by <see cref="ToneSynth"/> and played through the game's own
    /// HUD audio.
    /// </summary>
    internal static class Sfx
    {
        /// <summary>
        /// The same rate is passed to ToneSynth and to AudioClip.Create, so the samples play at the
        /// length and pitch they were built for.
        /// </summary>
        private const int Rate = 44100;
        private static readonly Dictionary<SfxKind, AudioClip> Clips = new Dictionary<SfxKind, AudioClip>();

        /// <summary>The player's own setting; 0 mutes entirely.</summary>
        internal static float Volume { get; set; } = 0.6f;

        /// <summary>Plays a tone. Best effort.</summary>
        internal static void Play(SfxKind kind)
        {
            ReflectionGuard.Run("Arcade.Sfx", () =>
            {
                // At zero volume Play returns before touching the HUD, so no clip is built or
                // played.
                if (Volume <= 0f) return;
                HUDManager? hud = HUDManager.Instance;
                // If there is no HUD or no UI audio source, the cue is dropped.
                if (hud == null || hud.UIAudio == null) return;
                hud.UIAudio.PlayOneShot(Get(kind), Volume);
            });
        }

        private static AudioClip Get(SfxKind kind)
        {
            // A cached clip that compares equal to null, as a destroyed Unity object does, is
            // built again.
            if (Clips.TryGetValue(kind, out AudioClip clip) && clip != null) return clip;
            float[] samples = Samples(kind);
            // The clip has one channel and is not streamed, so SetData fills the whole clip at
            // once.
            clip = AudioClip.Create("AfterlifeArcade_" + kind, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            // DontSave keeps the generated clip out of saved scenes.
            clip.hideFlags = HideFlags.DontSave;
            Clips[kind] = clip;
            return clip;
        }

        private static float[] Samples(SfxKind kind)
        {
            switch (kind)
            {
                case SfxKind.Select:
                    return ToneSynth.Tone(Rate, 900f, 900f, 0.04f, 0.35f, Waveform.Square);
                case SfxKind.Tick:
                    return ToneSynth.Tone(Rate, 660f, 660f, 0.12f, 0.5f, Waveform.Sine);
                case SfxKind.Go:
                    return ToneSynth.Tone(Rate, 990f, 1320f, 0.25f, 0.55f, Waveform.Triangle);
                case SfxKind.Fall:
                    return ToneSynth.Tone(Rate, 700f, 120f, 0.50f, 0.5f, Waveform.Triangle);
                case SfxKind.Prompt:
                    return ToneSynth.Tone(Rate, 1500f, 1500f, 0.09f, 0.5f, Waveform.Square);
                case SfxKind.Good:
                    return ToneSynth.Tone(Rate, 800f, 1200f, 0.12f, 0.45f, Waveform.Sine);
                case SfxKind.Bad:
                    return ToneSynth.Tone(Rate, 180f, 140f, 0.25f, 0.4f, Waveform.Square);
                // Win, GameOver and Idle all use this cue: four tones joined end to end by Concat.
                default:
                    return ToneSynth.Concat(
                        ToneSynth.Tone(Rate, 523f, 523f, 0.11f, 0.5f, Waveform.Sine),
                        ToneSynth.Tone(Rate, 659f, 659f, 0.11f, 0.5f, Waveform.Sine),
                        ToneSynth.Tone(Rate, 784f, 784f, 0.11f, 0.5f, Waveform.Sine),
                        ToneSynth.Tone(Rate, 1047f, 1047f, 0.30f, 0.5f, Waveform.Sine));
            }
        }
    }
}

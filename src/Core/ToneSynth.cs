/*
 * Renders short procedural sound effects as float sample arrays: Tone builds one enveloped
 * frequency sweep, and Concat joins several sweeps into a single buffer.
 */
using System;

namespace AfterlifeArcade.Core
{
    public static class ToneSynth
    {
        public static float[] Tone(int sampleRate, float startHz, float endHz, float seconds,
                                   float volume, Waveform wave = Waveform.Sine,
                                   float attackSec = 0.005f, float releaseSec = 0.03f)
        {
            if (sampleRate < 1000 || sampleRate > 192000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (seconds <= 0 || seconds > 5f) throw new ArgumentOutOfRangeException(nameof(seconds));
            // At least one sample; 44100 Hz for 0.1 s gives 4410 samples.
            var n = Math.Max(1, (int)(sampleRate * seconds));
            var output = new float[n];
            double phase = 0;
            volume = Math.Max(0f, Math.Min(1f, volume));
            var attackN = Math.Max(1, (int)(attackSec * sampleRate));
            var releaseN = Math.Max(1, (int)(releaseSec * sampleRate));
            for (var i = 0; i < n; i++)
            {
                var frac = (double)i / n;
                var freq = startHz + (endHz - startHz) * frac;
                // The frequency glides linearly from startHz toward endHz. Accumulating phase per
                // sample keeps the waveform continuous while the frequency changes.
                phase += 2 * Math.PI * freq / sampleRate;
                double sample;
                switch (wave)
                {
                    case Waveform.Square: sample = Math.Sin(phase) >= 0 ? 1.0 : -1.0; break;
                    case Waveform.Triangle: sample = (2 / Math.PI) * Math.Asin(Math.Sin(phase)); break;
                    default: sample = Math.Sin(phase); break;
                }
                // Fades in linearly over attackN samples and out over releaseN samples toward the
                // last sample, capped at 1. At 44100 Hz the defaults give 220 and 1323 samples,
                // and index 0 and the final sample are silent.
                double env = Math.Min(1.0, Math.Min((double)i / attackN, (double)(n - 1 - i) / releaseN));
                output[i] = (float)(sample * env * volume);
            }
            return output;
        }

        public static float[] Concat(params float[][] parts)
        {
            var total = 0;
            foreach (var p in parts) total += p.Length;
            var result = new float[total];
            var at = 0;
            foreach (var p in parts)
            {
                Array.Copy(p, 0, result, at, p.Length);
                at += p.Length;
            }
            return result;
        }
    }
}

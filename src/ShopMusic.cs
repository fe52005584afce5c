/*
 * Synthesizes one loop of music into an AudioClip that all ShopMusic instances share, and plays it
 * on a non-spatial looping AudioSource added to the given object. Update applies the volume on
 * each call, but it only starts, pauses or resumes when the requested play state differs from the
 * last one applied. The first start composes the clip if needed; later changes pause or unpause.
 * ReleaseClip destroys the shared clip.
 */
using System;
using UnityEngine;

namespace ZabkowySklep
{
    internal sealed class ShopMusic : IDisposable
    {
        // Sixteen bars of four beats at 108 BPM.
        private const int SampleRate = 24000;
        /// <summary>
        /// Seconds per beat, about 0.556. The whole loop is 64 beats, about 35.6 s, or 853,333
        /// samples at 24 kHz.
        /// </summary>
        private const double Beat = 60d / 108d;
        /// <summary>
        /// Each row is a root MIDI note followed by four upper voices. Bars pick rows by bar % 8,
        /// so the eight rows play twice over the sixteen bars.
        /// </summary>
        private static readonly int[,] Chords =
        {
            { 36, 52, 55, 59, 62 },
            { 33, 49, 55, 59, 64 },
            { 38, 53, 57, 60, 64 },
            { 31, 53, 57, 59, 64 },
            { 40, 55, 59, 62, 66 },
            { 33, 55, 58, 61, 64 },
            { 38, 53, 57, 60, 64 },
            { 31, 53, 57, 59, 62 }
        };
        /// <summary>
        /// Three melody MIDI notes per bar, one row per bar.
        /// </summary>
        private static readonly int[,] Melody =
        {
            {76, 74, 71}, {69, 71, 73}, {72, 76, 77}, {76, 74, 71},
            {74, 78, 76}, {73, 70, 69}, {72, 69, 65}, {67, 71, 74},
            {79, 76, 74}, {73, 76, 79}, {77, 76, 72}, {74, 71, 69},
            {71, 74, 78}, {76, 73, 70}, {69, 72, 77}, {74, 71, 67}
        };

        private readonly AudioSource speaker;
        private bool playing;

        internal ShopMusic(GameObject root)
        {
            speaker = root.AddComponent<AudioSource>();
            speaker.playOnAwake = false;
            speaker.loop = true;
            // A spatialBlend of 0 makes the sound 2D, so it is the same wherever the listener
            // stands.
            speaker.spatialBlend = 0f;
            speaker.bypassReverbZones = true;
        }

        internal void Update(bool inside, float volume)
        {
            // Unity's null check, which is also true once the component has been destroyed.
            if (!speaker)
            {
                return;
            }

            speaker.volume = volume;
            bool play = inside && volume > 0f;
            if (play == playing)
            {
                return;
            }

            if (play)
            {
                // A clip destroyed by ReleaseClip reads as missing here, so the next start
                // composes a new one.
                if (!speaker.clip)
                {
                    if (!sharedClip)
                    {
                        sharedClip = Compose();
                    }
                    speaker.clip = sharedClip;
                    speaker.Play();
                }
                else
                {
                    speaker.UnPause();
                }
            }
            else
            {
                speaker.Pause();
            }
            playing = play;
        }

        public void Dispose()
        {
            if (speaker)
            {
                // Stops playback only; the source and the shared clip remain.
                speaker.Stop();
            }
        }

        private static AudioClip sharedClip;

        internal static void ReleaseClip()
        {
            if (sharedClip)
            {
                UnityEngine.Object.Destroy(sharedClip);
            }
            sharedClip = null;
        }

        private static AudioClip Compose()
        {
            float[] buffer = new float[(int)Math.Round(Melody.GetLength(0) * 4 * Beat * SampleRate)];
            for (int bar = 0; bar < Melody.GetLength(0); bar++)
            {
                double beat = bar * 4;
                int chord = bar % Chords.GetLength(0);
                int root = Chords[chord, 0];

                // Each bar has three bass notes: the root on the downbeat, then 7 and 12 semitones
                // above it.
                Note(buffer, beat, 1.38, root, .19, .23);
                Note(buffer, beat + 1.7, .78, root + 7, .14, .23);
                Note(buffer, beat + 2.92, .93, root + 12, .12, .20);

                for (int voice = 1; voice < Chords.GetLength(1); voice++)
                {
                    Note(buffer, beat + .52, 1.16, Chords[chord, voice], .062, .36);
                    Note(buffer, beat + 2.45, 1.02, Chords[chord, voice], .050, .36);
                }

                Note(buffer, beat + .18, .71, Melody[bar, 0], .105, .27);
                Note(buffer, beat + 1.51, .68, Melody[bar, 1], .092, .27);
                Note(buffer, beat + 2.72, 1.08, Melody[bar, 2], .089, .25);
            }
            AudioClip clip = AudioClip.Create("Bummer Mart music", buffer.Length, 1, SampleRate, false);
            clip.SetData(buffer, 0);
            return clip;
        }

        // Sine oscillator with its second and third harmonics, a soft attack
        // and a fade-out.
        private static void Note(float[] samples, double beat, double duration, int midi, double gain, double brightness)
        {
            // Example: beat 4 starts at 4 × 0.556 × 24000 ≈ 53,333 samples. The count is clipped
            // to the buffer end; if the start lies past the end, the count is not positive and
            // nothing is written.
            int start = (int)Math.Round(beat * Beat * SampleRate);
            int count = Math.Min((int)(duration * Beat * SampleRate), samples.Length - start);
            // Radians per sample. MIDI 69 gives 440 Hz, which is about 0.115 rad per sample at 24
            // kHz.
            double frequency = 440d * Math.Pow(2d, (midi - 69) / 12d) * Math.PI * 2d / SampleRate;
            // Amplitude falls by e^-4.8, to under 1% of the gain, over the note's length.
            double decay = Math.Exp(-4.8 / count);
            double sin = Math.Sin(frequency), cos = Math.Cos(frequency);
            // value and velocity hold the sine and cosine of the phase, starting at phase 0. Each
            // step rotates them by the per-sample angle, which avoids calling Sin per sample.
            double value = 0d, velocity = 1d, amplitude = gain;
            for (int offset = 0; offset < count; offset++)
            {
                // The attack ramps over 160 samples (about 6.7 ms) and the release over the last
                // 360 (15 ms), preventing clicks.
                double envelope = Math.Min(1d, offset / 160d) * Math.Min(1d, (count - offset) / 360d);
                // 2·sin·cos is sin 2θ, and sin(3 - 4sin²) is sin 3θ; brightness scales how much of
                // them is mixed in.
                double third = 2d * value * velocity;
                double fifth = value * (3d - 4d * value * value);
                double sample = value + brightness * (third + .24 * fifth);
                // Notes are added into the buffer, so overlapping notes sum.
                samples[start + offset] += (float)(sample * amplitude * envelope);
                amplitude *= decay;
                double next = value * cos + velocity * sin;
                velocity = velocity * cos - value * sin;
                value = next;
            }
        }
    }
}

/*
 * Synthesizes every sound effect in memory as a 16-bit mono WAV at 22050 Hz and plays it through
 * one preloaded SoundPlayer per Sfx value. SetVolume rebuilds the whole bank: each effect is
 * described as a list of Voice tones, Render turns them into floats, and ToWav normalises them,
 * applies the volume gain and wraps them in a WAV stream. During a frame, callers report effects
 * with Play, which keeps only the highest-priority one. Flush then plays that one, subject to a
 * time latch that keeps high-priority effects from being cut off by weaker ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;

namespace GridFall.Audio
{
    // Sounds are tones built in memory and played through SoundPlayer. SoundPlayer
    // takes a stream rather than a byte array, one stream cannot serve two players,
    // and a stream must outlive its player, so each effect carries both.
    public sealed class SoundBank : IDisposable
    {
        /// <summary>
        /// Sample rate in Hz, shared by rendering, the WAV header and the length calculation, so
        /// all three stay consistent.
        /// </summary>
        const int Rate = 22050;

        enum Wave { Sine, Square, Triangle, Noise }

        // One tone inside an effect. Layering several tones is what gives the
        // longer fanfares more body than a single beep.
        sealed class Voice
        {
            public Wave Wave;
            /// <summary>
            /// Offset of the tone from the start of the effect, in milliseconds.
            /// </summary>
            public double StartMs;
            public double LengthMs;
            public double FreqA; // Hz at the start of the tone
            public double FreqB; // Hz at the end, so the pitch can slide
            public double Volume; // 0..1 before the gain
            /// <summary>
            /// Exponent k in exp(-k·t), where t runs from 0 to 1 across the tone; a value of 4 ends
            /// the tone at about 1.8% amplitude.
            /// </summary>
            public double Decay; // amplitude envelope strength
        }

        /// <summary>
        /// Set when building the bank or starting playback throws; Flush then plays nothing until a
        /// later SetVolume succeeds.
        /// </summary>
        bool broken;
        /// <summary>
        /// Clock time in milliseconds until which weaker effects are dropped; 0 means no latch is
        /// active.
        /// </summary>
        long busyUntilMs;

        /// <summary>
        /// Parallel to streams and indexed by (int)Sfx; slot i's stream backs player i, and
        /// DisposePlayers clears both together.
        /// </summary>
        readonly SoundPlayer[] players = new SoundPlayer[(int)Sfx.Total];
        readonly MemoryStream[] streams = new MemoryStream[(int)Sfx.Total];

        // Every effect is queued and only the most important one is played, so
        // a burst of simultaneous events cannot overlap into noise. A line clear
        // also blocks the weaker effects from cutting it off while it still runs.
        int queued = -1;
        /// <summary>
        /// Monotonic time base for the latch, started when the bank is created.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Shared by all banks; Play and Flush index it by (int)Sfx.
        /// </summary>
        static readonly int[] Priority = BuildPriorities();
        /// <summary>
        /// Rendered duration of each effect in whole milliseconds, rounded down, including Render's
        /// silent tail; it sizes the latch.
        /// </summary>
        readonly int[] lengthMs = new int[(int)Sfx.Total];
        /// <summary>
        /// Priority of the effect that set the current latch.
        /// </summary>
        int busyPriority;

        /// <summary>
        /// Checked only in Flush, so Play keeps queuing while this is off and Flush discards the
        /// queued effect.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// Builds and loads the entire bank immediately through SetVolume.
        /// </summary>
        public SoundBank(int volume)
        {
            SetVolume(volume);
        }

        /// <summary>
        /// Always 0..10, because SetVolume clamps it before storing.
        /// </summary>
        public int Volume { get; private set; }

        /// <summary>
        /// Effects not assigned here keep priority 0 and lose to every other effect. Flush latches
        /// at priority 6 and above, so Garbage, Count3, Go, the clears, Perfect, LevelUp, GameOver
        /// and Win shield themselves from weaker effects.
        /// </summary>
        static int[] BuildPriorities()
        {
            int[] p = new int[(int)Sfx.Total];
            p[(int)Sfx.Move] = 1;
            p[(int)Sfx.MenuMove] = 1;
            p[(int)Sfx.Rotate] = 2;
            p[(int)Sfx.Hold] = 4;
            p[(int)Sfx.Denied] = 3;
            p[(int)Sfx.Lock] = 3;
            p[(int)Sfx.HardDrop] = 5;
            p[(int)Sfx.MenuSelect] = 5;
            p[(int)Sfx.Spin] = 4;
            p[(int)Sfx.Clear1] = 8;
            p[(int)Sfx.Clear2] = 9;
            p[(int)Sfx.Clear3] = 10;
            p[(int)Sfx.Clear4] = 12;
            p[(int)Sfx.SpinClear] = 11;
            p[(int)Sfx.LevelUp] = 14;
            p[(int)Sfx.Perfect] = 13;
            p[(int)Sfx.Garbage] = 6;
            p[(int)Sfx.Count3] = 6;
            p[(int)Sfx.Go] = 7;
            p[(int)Sfx.GameOver] = 20;
            p[(int)Sfx.Win] = 20;
            return p;
        }

        public void SetVolume(int volume)
        {
            // Out-of-range input is clamped, e.g. 14 becomes 10 and -3 becomes 0.
            if (volume < 0) volume = 0;
            if (volume > 10) volume = 10;
            Volume = volume;
            // Old players and streams are released before the rebuild; at volume 0 the slots stay
            // null and nothing is synthesized.
            DisposePlayers();
            if (volume == 0) return;

            // A power curve so the stops at the low end sound meaningfully different.
            float gain = (float)Math.Pow(volume / 10.0, 1.6);
            // Gain examples: volume 10 gives 1.0, 5 gives 0.5^1.6 ≈ 0.33, and 1 gives about 0.025.
            // If any effect throws, the effects built before it stay loaded, the rest stay null,
            // and broken blocks all playback.
            try
            {
                for (int i = 0; i < (int)Sfx.Total; i++)
                {
                    float[] pcm = Synthesize((Sfx)i);
                    // Integer milliseconds from the sample count; e.g. MenuMove renders 1212
                    // samples, giving 1212000 / 22050 = 54 ms.
                    lengthMs[i] = pcm.Length * 1000 / Rate;
                    MemoryStream ms = ToWav(pcm, gain);
                    streams[i] = ms;
                    SoundPlayer pl = new SoundPlayer(ms);
                    // Load reads the WAV here, so Flush does not parse it at play time.
                    pl.Load();
                    players[i] = pl;
                }
                // Only a complete rebuild clears broken.
                broken = false;
            }
            catch (Exception)
            {
                broken = true;
            }
        }

        /// <summary>
        /// Only records the request; nothing sounds until Flush. Because of &gt;=, an
        /// equal-priority call made later replaces the earlier one.
        /// </summary>
        public void Play(Sfx sfx)
        {
            int id = (int)sfx;
            if (queued < 0 || Priority[id] >= Priority[queued]) queued = id;
        }

        public void Flush()
        {
            // The queue is emptied before any early return, so a skipped effect is discarded and
            // not retried on the next frame.
            int id = queued;
            queued = -1;
            if (id < 0 || !Enabled || broken || Volume == 0) return;
            SoundPlayer pl = players[id];
            if (pl == null) return;

            long now = clock.ElapsedMilliseconds;
            bool latched = now < busyUntilMs;
            // During a latch, an effect weaker than the latching one is dropped; an equal or
            // stronger one plays and may restart the latch.
            if (latched && Priority[id] < busyPriority) return;

            // Effects at priority 6 or more latch for their own length, capped at 420 ms. Example:
            // Clear4 renders 14773 samples, or 669 ms, so it latches for 420 ms, and a Move
            // (priority 1) in that window is dropped.
            if (Priority[id] >= 6)
            {
                busyPriority = Priority[id];
                busyUntilMs = now + Math.Min(lengthMs[id], 420);
            }
            else
            {
                // A weaker effect played outside a latch clears any leftover latch time.
                busyUntilMs = 0;
            }

            // A playback failure marks the bank broken, which silences it until the next
            // successful SetVolume.
            try { pl.Play(); }
            catch (Exception) { broken = true; }
        }

        /// <summary>
        /// Each player is stopped and disposed before its stream, because the stream must outlive
        /// the player. Exceptions from Stop are swallowed so that one failure doesn't leave later
        /// slots undisposed.
        /// </summary>
        void DisposePlayers()
        {
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null)
                {
                    try { players[i].Stop(); } catch (Exception) { }
                    players[i].Dispose();
                    players[i] = null;
                }
                if (streams[i] != null) { streams[i].Dispose(); streams[i] = null; }
            }
        }

        public void Dispose() { DisposePlayers(); }

        /// <summary>
        /// Positional shorthand whose argument order matches the Voice fields.
        /// </summary>
        static Voice V(Wave w, double start, double len, double fa, double fb, double vol, double decay)
        {
            return new Voice { Wave = w, StartMs = start, LengthMs = len, FreqA = fa, FreqB = fb, Volume = vol, Decay = decay };
        }

        /// <summary>
        /// Equal-tempered pitch relative to 440 Hz: Note(3) ≈ 523.25 Hz, Note(12) = 880 Hz,
        /// Note(-12) = 220 Hz.
        /// </summary>
        static double Note(int semitonesFromA4) { return 440.0 * Math.Pow(2.0, semitonesFromA4 / 12.0); }

        /// <summary>
        /// Each case lists voices with start and length in milliseconds and start and end
        /// frequencies. An Sfx without a case yields no voices and renders as 220 samples of
        /// silence.
        /// </summary>
        static float[] Synthesize(Sfx sfx)
        {
            List<Voice> v = new List<Voice>();
            switch (sfx)
            {
                case Sfx.MenuMove:
                    v.Add(V(Wave.Triangle, 0, 45, 660, 660, 0.45, 5));
                    break;
                case Sfx.MenuSelect:
                    v.Add(V(Wave.Triangle, 0, 70, Note(3), Note(3), 0.50, 3));
                    // Starts at 60 ms while the first note runs to 70 ms, so the two notes overlap
                    // by 10 ms.
                    v.Add(V(Wave.Triangle, 60, 140, Note(10), Note(10), 0.50, 4));
                    break;
                case Sfx.Move:
                    v.Add(V(Wave.Triangle, 0, 28, 520, 480, 0.35, 6));
                    break;
                case Sfx.Rotate:
                    v.Add(V(Wave.Triangle, 0, 55, 620, 880, 0.42, 4));
                    break;
                case Sfx.Spin:
                    v.Add(V(Wave.Square, 0, 60, 700, 1200, 0.22, 3));
                    v.Add(V(Wave.Triangle, 50, 90, 1400, 1400, 0.35, 4));
                    break;
                case Sfx.Lock:
                    v.Add(V(Wave.Triangle, 0, 60, 240, 150, 0.55, 5));
                    // Noise voices ignore the frequency arguments; Render's default branch never
                    // reads them.
                    v.Add(V(Wave.Noise, 0, 25, 0, 0, 0.12, 6));
                    break;
                case Sfx.HardDrop:
                    v.Add(V(Wave.Sine, 0, 130, 190, 55, 0.9, 4));
                    v.Add(V(Wave.Noise, 0, 60, 0, 0, 0.28, 6));
                    break;
                case Sfx.Hold:
                    v.Add(V(Wave.Triangle, 0, 60, Note(0), Note(0), 0.45, 4));
                    v.Add(V(Wave.Triangle, 55, 90, Note(7), Note(7), 0.45, 4));
                    break;
                case Sfx.Denied:
                    v.Add(V(Wave.Square, 0, 110, 150, 130, 0.25, 2));
                    break;
                case Sfx.Clear1:
                    // The clears grow with the arpeggio length: one note for Clear1, two for
                    // Clear2, three for Clear3 and five for Clear4.
                    Arp(v, 0.50, 70, 0, 4);
                    break;
                case Sfx.Clear2:
                    Arp(v, 0.50, 70, 0, 4, 7);
                    break;
                case Sfx.Clear3:
                    Arp(v, 0.50, 65, 0, 4, 7, 12);
                    break;
                case Sfx.Clear4:
                    Arp(v, 0.50, 60, 0, 4, 7, 12, 16);
                    // This closing chord starts at 300 ms, after the fifth arpeggio note has
                    // started at 240 ms.
                    v.Add(V(Wave.Square, 300, 320, Note(12), Note(12), 0.14, 3));
                    v.Add(V(Wave.Triangle, 300, 360, Note(19), Note(19), 0.40, 3));
                    v.Add(V(Wave.Sine, 0, 200, 160, 60, 0.50, 4));
                    break;
                case Sfx.SpinClear:
                    Arp(v, 0.50, 60, 2, 5, 9, 14);
                    v.Add(V(Wave.Square, 240, 260, Note(14), Note(21), 0.14, 3));
                    break;
                case Sfx.Perfect:
                    Arp(v, 0.50, 75, 0, 4, 7, 12, 16, 19, 24);
                    // Seven notes at 75 ms steps put the last one at 450 ms; the held chord enters
                    // at 525 ms.
                    v.Add(V(Wave.Triangle, 525, 500, Note(24), Note(24), 0.45, 3));
                    v.Add(V(Wave.Triangle, 525, 500, Note(16), Note(16), 0.35, 3));
                    break;
                case Sfx.LevelUp:
                    Arp(v, 0.50, 85, -5, 0, 4, 7);
                    v.Add(V(Wave.Triangle, 340, 300, Note(12), Note(12), 0.50, 3));
                    break;
                case Sfx.Garbage:
                    v.Add(V(Wave.Noise, 0, 160, 0, 0, 0.30, 3));
                    v.Add(V(Wave.Sine, 0, 180, 70, 110, 0.70, 3));
                    break;
                case Sfx.Count3:
                    v.Add(V(Wave.Triangle, 0, 110, Note(0), Note(0), 0.50, 3));
                    break;
                case Sfx.Go:
                    v.Add(V(Wave.Triangle, 0, 260, Note(12), Note(12), 0.55, 2.5));
                    v.Add(V(Wave.Square, 0, 260, Note(12), Note(12), 0.10, 2.5));
                    break;
                case Sfx.GameOver:
                    // Three 220 ms notes step downward 200 ms apart, so each overlaps the next by
                    // 20 ms.
                    v.Add(V(Wave.Triangle, 0, 220, Note(3), Note(3), 0.50, 2));
                    v.Add(V(Wave.Triangle, 200, 220, Note(0), Note(0), 0.50, 2));
                    v.Add(V(Wave.Triangle, 400, 220, Note(-4), Note(-4), 0.50, 2));
                    // A final 600 ms note slides down one semitone, doubled by a sine voice twelve
                    // semitones lower.
                    v.Add(V(Wave.Triangle, 600, 600, Note(-9), Note(-10), 0.55, 2));
                    v.Add(V(Wave.Sine, 600, 600, Note(-21), Note(-22), 0.50, 2));
                    break;
                case Sfx.Win:
                    // Seven notes at 110 ms steps put the last one at 660 ms; the three-voice
                    // chord enters at 770 ms.
                    Arp(v, 0.50, 110, 0, 4, 7, 12, 7, 12, 16);
                    v.Add(V(Wave.Triangle, 770, 650, Note(19), Note(19), 0.50, 2.5));
                    v.Add(V(Wave.Triangle, 770, 650, Note(12), Note(12), 0.40, 2.5));
                    v.Add(V(Wave.Square, 770, 650, Note(0), Note(0), 0.10, 2.5));
                    break;
            }
            return Render(v, sfx);
        }

        /// <summary>
        /// Each note is a triangle lasting 2.2 steps plus a square at 18% of vol lasting 1.2 steps,
        /// both starting at i·stepMs, so successive notes overlap. Offsets are shifted up 3
        /// semitones, so 0 plays Note(3) ≈ 523 Hz. Example: Clear2 with a 70 ms step starts notes
        /// at 0 and 70 ms, each triangle lasting 154 ms.
        /// </summary>
        static void Arp(List<Voice> v, double vol, double stepMs, params int[] semis)
        {
            for (int i = 0; i < semis.Length; i++)
            {
                double f = Note(semis[i] + 3);
                v.Add(V(Wave.Triangle, i * stepMs, stepMs * 2.2, f, f, vol, 3.5));
                v.Add(V(Wave.Square, i * stepMs, stepMs * 1.2, f, f, vol * 0.18, 4));
            }
        }

        // Render voices to a mono float buffer: oscillator + envelopes, no aliasing
        // smoothing beyond a light fade so the tones are not clipped at the edges.
        static float[] Render(List<Voice> voices, Sfx sfx)
        {
            double total = 0;
            foreach (Voice vv in voices) total = Math.Max(total, vv.StartMs + vv.LengthMs);
            // The buffer covers the latest voice end plus 220 samples, or 10 ms, of tail.
            int n = (int)(total * Rate / 1000.0) + 220;
            float[] buf = new float[n];
            // Seeded per effect so that noise voices come out identical every time the bank is
            // rebuilt.
            Random rnd = new Random(1234 + (int)sfx);

            foreach (Voice vv in voices)
            {
                int start = (int)(vv.StartMs * Rate / 1000.0);
                int len = (int)(vv.LengthMs * Rate / 1000.0);
                double phase = 0;
                double noiseHold = 0;

                // The start + i < n check keeps the truncated sample positions from writing past
                // the buffer.
                for (int i = 0; i < len && start + i < n; i++)
                {
                    double t = (double)i / len;
                    // Frequency slides linearly from FreqA to FreqB. Phase is accumulated per
                    // sample, so the waveform stays continuous while the pitch changes.
                    double freq = vv.FreqA + (vv.FreqB - vv.FreqA) * t;
                    phase += freq / Rate;
                    // Fractional phase in 0..1, shared by all the periodic shapes below.
                    double p = phase - Math.Floor(phase);
                    double s;
                    switch (vv.Wave)
                    {
                        case Wave.Sine:
                            s = Math.Sin(p * Math.PI * 2.0);
                            break;
                        case Wave.Square:
                            s = p < 0.5 ? 1.0 : -1.0;
                            break;
                        case Wave.Triangle:
                            // Maps p = 0 to -1, 0.25 to 0, 0.5 to 1 and 1 back to -1.
                            s = p < 0.5 ? 4.0 * p - 1.0 : 3.0 - 4.0 * p;
                            break;
                        default:
                            // One-pole low-pass filter on random values in -1..1: each sample
                            // moves 45% of the way toward a new random value, which softens the
                            // noise.
                            noiseHold += (rnd.NextDouble() * 2 - 1 - noiseHold) * 0.45;
                            s = noiseHold;
                            break;
                    }
                    // Ramps in over 66.15 samples (3 ms) and out over 132.3 samples (6 ms) at
                    // 22050 Hz, so voices start and stop without a hard edge.
                    double fade = Math.Min(1.0, i / 66.15) * Math.Min(1.0, (len - i) / 132.3);
                    double env = fade * Math.Exp(-vv.Decay * t);
                    // Voices add into the buffer, so overlapping tones can exceed 1; ToWav brings
                    // the peak back down.
                    buf[start + i] += (float)(s * env * vv.Volume);
                }
            }
            return buf;
        }

        // 16-bit mono PCM with the volume baked in, so SoundPlayer needs no control of
        // its own. Normalisation keeps loud effects from clipping.
        static MemoryStream ToWav(float[] samples, float gain)
        {
            float peak = 0;
            for (int i = 0; i < samples.Length; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
            // Only peaks above 0.95 are scaled, down to exactly 0.95; quieter effects keep their
            // level, and gain then sets loudness. Example: a peak of 1.9 gives scale 0.5.
            float scale = peak > 0.95f ? 0.95f / peak : 1f;

            int dataLen = samples.Length * 2;
            // The capacity is the 44-byte header plus 2 bytes per 16-bit sample.
            MemoryStream ms = new MemoryStream(44 + dataLen);
            // The writer is not disposed, because disposing it would also close ms, which is
            // returned open.
            BinaryWriter bw = new BinaryWriter(ms);

            // The writer's default UTF-8 encoding writes these ASCII chars as single bytes, and it
            // writes the ints and shorts little-endian, as RIFF requires.
            bw.Write(new char[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts everything after this field: the remaining 36 header bytes plus
            // the sample data.
            bw.Write(36 + dataLen);
            bw.Write(new char[] { 'W', 'A', 'V', 'E' });
            bw.Write(new char[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1);          // PCM
            bw.Write((short)1);          // mono
            bw.Write(Rate);
            // Byte rate is the sample rate times 2 bytes per mono 16-bit sample; the following
            // short is the matching 2-byte block align.
            bw.Write(Rate * 2);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(new char[] { 'd', 'a', 't', 'a' });
            bw.Write(dataLen);

            for (int i = 0; i < samples.Length; i++)
            {
                float f = samples[i] * scale * gain;
                if (f > 1f) f = 1f;
                if (f < -1f) f = -1f;
                // The clamp bounds the value before conversion, and full scale maps to ±32000,
                // which stays inside the 16-bit range.
                bw.Write((short)(f * 32000f));
            }

            bw.Flush();
            // Rewound so that SoundPlayer reads from the header rather than from the end.
            ms.Position = 0;
            return ms;
        }
    }
}

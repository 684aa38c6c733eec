/*
 * Converts the register state of a software-sampled tracker player, read from emulator RAM each
 * frame, into square-wave tone and noise settings for two three-voice chip frames. A selector then
 * folds those frames into one three-channel frame. Per-thread cancellation tokens let emulator
 * threads poll for a stop without throwing. A callback device forwards emulator interrupt or cycle
 * events to delegates. A winmm wrapper plays 20 ms stereo PCM blocks through three rotating
 * buffers from the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
namespace Sid2Cpc
{
    /// <summary>
    /// Each thread reads its own token because the field is thread-static; a thread that never
    /// assigned one sees the default token, which never reports cancellation.
    /// </summary>
    internal static class Cancellation
    {
        [ThreadStatic] public static CancellationToken Token;

        public static bool Check()
        {
            return Token.IsCancellationRequested; // non-throwing poll on emulator threads
        }

        public static void Throw()
        {
            Token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Each instance serves one role: only the delegate its constructor received is set, so only
    /// the matching overrides have a target.
    /// </summary>
    sealed class CallbackDevice : Device
    {
        readonly Action<bool> interrupt;
        readonly Action clock;
        public CallbackDevice(Action<bool> interrupt)
            : base("IRQ callback") { this.interrupt = interrupt; }
        public CallbackDevice(Action clock)
            : base("Cycle callback") { this.clock = clock; }
        /// <summary>
        /// The mask is ignored; any interrupt source raising or clearing is reported as a single
        /// true or false.
        /// </summary>
        public override void setInterrupt(int mask) { interrupt(true); }
        public override void clearInterrupt(int mask) { interrupt(false); }
        public override void cycle() { clock(); }
    }

    class TristarSoftSynth
    {
        /// <summary>
        /// Per-channel RAM addresses of the little-endian playback position word, indexed by
        /// channel 0 to 3.
        /// </summary>
        static readonly int[] POSITION = { 0x60, 0x66, 0x6F, 0x75 };
        Action<string> log;
        internal bool played;
        /// <summary>
        /// Cache of estimated instruments indexed by instrument number 1 to 31, filled on first use
        /// and kept for the object's lifetime, so each instrument is analysed and logged once.
        /// </summary>
        Instrument[] instruments = new Instrument[32];
        /// <summary>
        /// Automatic selection starting from voices 0, 1, 2, which reduces up to six generated
        /// voices to three output channels each frame.
        /// </summary>
        VoiceSelector reduction = new VoiceSelector(new[]{ 0, 1, 2 }, true);
        internal TristarSoftSynth(Action<string> log) { this.log = log; }

        internal static bool matches(SIDFile sid)
        {
            // All four byte sequences must match at fixed addresses in an RSID image for this
            // player to be recognised.
            return sid.isRSID()
                && signature(sid, 0x080D, new[]{0x78, 0xD8, 0xA2, 0xFF, 0x9A, 0xA9, 0x35, 0x85, 0x01})
                && signature(sid, 0x0FD9, new[]{0xA2, 0x03, 0xD6, 0x04, 0x30, 0x0E, 0x4C, 0x93, 0x10})
                && signature(sid, 0x0DAB, new[]{0x85, 0x7F, 0xA4, 0x1C, 0xB9, 0x00, 0xF2, 0x85, 0x5D})
                && signature(sid, 0x1084, new[]{0xC8, 0x94, 0x0C, 0xB1, 0x02, 0xC9, 0xFF});
        }

        static bool signature(SIDFile sid, int address, int[] bytes)
        {
            // Returns false rather than reading out of range when the signature would start before
            // the load address or run past the end of the data.
            int offset = address - sid.getLoadAddress();
            byte[] data = sid.getData();
            if (offset < 0 || offset + bytes.Length > data.Length) return false;
            for (int i = 0; i < bytes.Length; i++)
                if ((data[offset + i] & 0xFF) != bytes[i]) return false;
            return true;
        }

        internal static int word(byte[] ram, int address) { return (ram[address] & 0xFF) | ((ram[address + 1] & 0xFF) << 8); }

        internal bool stopped(RsidMachine machine)
        {
            // True once any frame has produced sound and the player's flag bit 7 is set; before
            // anything has played, the flag alone does not count as stopped.
            return played && (machine.ram[0xFC9] & 0x80) != 0;
        }

        /// <summary>Render one frame from the player's state; each sounding
        /// channel is converted to an AY tone period and volume.</summary>
        internal byte[] sample(RsidMachine machine)
        {
            // Two 11-byte frames give room for the four channels: channel ch goes to frame ch / 3,
            // voice ch % 3, so channel 3 becomes voice 0 of the second frame.
            byte[][] chips = { silence(), silence() };
            byte[] ram = machine.ram;
            if ((ram[0xFC9] & 0x80) == 0) for (int ch = 0; ch < 4; ch++)
            {
                int index = ram[0x1C + ch] & 0xFF;
                int instrument = ram[0x14 + ch] & 0xFF;
                // Skips a channel whose enable byte is zero, whose index falls outside the
                // 36-entry ratio tables, or whose instrument number is 0 or outside the cache.
                if ((ram[0x18 + ch] & 0xFF) == 0 || index >= 0x24 || instrument == 0 || instrument >= 32) continue;
                int start = ram[0x327D + instrument] & 0xFF | ((ram[0x329D + instrument] & 0xFF) << 8);
                int end = ram[0x32BD + instrument] & 0xFF | ((ram[0x32DD + instrument] & 0xFF) << 8);
                int position = word(ram, POSITION[ch]);
                // The sample must start at or above 0x200, have positive length, and the current
                // position must lie inside it; otherwise the channel stays silent.
                if (start < 0x200 || end <= start || position < start || position >= end) continue;
                Instrument sound = instruments[instrument];
                if (sound == null)
                {
                    sound = new Instrument(ram, start, end);
                    instruments[instrument] = sound;
                    log("Software instrument " + instrument + ": " + (sound.tonal
                        ? "tonal, sample period " + sound.period
                        : sound.percussionKind + " percussion") + " (estimated from waveform)");
                }
                // Loudness is the standard deviation of sample bytes in a window from 32 before to
                // 96 after the position, clipped to the instrument's bounds and scaled so a
                // deviation of 32 gives full level.
                double amplitude = rms(ram, Math.Max(start, position - 32),
                    Math.Min(end, position + 96)) / 32.0;
                amplitude = Math.Max(0, Math.Min(1, amplitude));
                int ratio = ram[0x109A + index] & 0xFF | ((ram[0x10BE + index] & 0xFF) << 8)
                    | ((ram[0x10E2 + index] & 0xFF) << 16);
                // Playback rate is the CIA timer rate times a 16.16 fixed-point step; for example
                // a 10000 Hz timer with ratio 0x8000 gives 5000 samples per second, and a period
                // of 20 samples then targets 250 Hz.
                double sampleRate = (double)machine.clock / (machine.cia2.getLatchA() + 1) * ratio / 65536.0;
                double targetHz = sampleRate / sound.period;
                // Elapsed and total sample duration in seconds drive the percussion envelopes; the
                // divisor is clamped to 1 so a zero rate cannot divide by zero.
                double elapsed = (position - start) / Math.Max(1, sampleRate);
                double decay = (end - start) / Math.Max(1, sampleRate);
                bool tone = sound.tonal;
                bool noise = false;
                int noisePeriod = 31;
                if (!sound.tonal)
                {
                    if (sound.percussionKind.Equals("kick"))
                    {
                        tone = true;
                        // Kick pitch sweeps from 1.8 times down to 0.4 times a base set by the
                        // crossing rate, with a 25 ms time constant.
                        targetHz = sampleRate * Math.Max(.008, sound.crossings * .5)
                            * (.4 + 1.4 * Math.Exp(-elapsed / .025));
                        // Kick decay time constant is half the sample length, clamped to 35 to 140
                        // ms.
                        amplitude *= Math.Exp(-elapsed / Math.Max(.035, Math.Min(.14, decay * .5)));
                    }
                    else
                    {
                        bool hat = sound.percussionKind.Equals("hat");
                        // A hat is pure noise; any other percussion gives tone for its first 45 ms
                        // and noise from 12 ms on, so both sound together between 12 and 45 ms.
                        tone = !hat && elapsed < .045;
                        noise = hat || elapsed >= .012;
                        targetHz = sampleRate / 64;
                        amplitude *= Math.Exp(-elapsed / Math.Max(.02, Math.Min(
                            hat ? .07 : .12, decay * (hat ? .35 : .55))));
                        // Noise period shrinks as the crossing rate rises, clamped to 1 to 31; for
                        // example a 10000 Hz rate with crossings 0.4 gives 62500 / 6000, rounded
                        // to 10.
                        noisePeriod = Math.Max(1, Math.Min(31, (int)JMath.Round(
                            62500 / Math.Max(300, sampleRate * sound.crossings * 1.5))));
                    }
                }
                amplitude = Math.Max(0, Math.Min(1, amplitude));
                if (amplitude < .005) continue;
                played = true;
                // Tone period is 62500 divided by the target frequency, clamped to 12 bits; 250 Hz
                // gives 250, and 400 Hz gives 156.
                int period = Math.Max(1, Math.Min(4095, (int)JMath.Round(62500 / Math.Max(1, targetHz))));
                int volume = machine.sidLike ? Conversion.ayVolume(amplitude)
                    : Math.Max(1, Math.Min(15, (int)JMath.Round(
                        15 + 2 * Math.Log(amplitude) / Math.Log(2))));
                byte[] f = chips[ch / 3]; int v = ch % 3;
                f[v * 2] = (byte)period; f[v * 2 + 1] = (byte)(period >> 8); f[8 + v] = (byte)volume;
                // Clearing a mixer bit enables that voice's tone; bits 3 to 5 do the same for
                // noise.
                if (tone) f[7] &= (byte)~(1 << v);
                if (noise)
                {
                    f[7] &= (byte)~(8 << v);
                    f[6] = (byte)noisePeriod;
                }
            }
            return reduction.select(chips[0], chips[1]);
        }

        static byte[] silence()
        {
            // Layout used throughout: bytes 0 to 5 are three little-endian tone periods, 6 is the
            // noise period, 7 the mixer, and 8 to 10 the volumes.
            byte[] f = new byte[11];
            // Setting the low six mixer bits starts every voice with both tone and noise disabled,
            // and the zero volumes keep it silent.
            f[7] = 0xBF;
            f[6] = 31;
            return f;
        }

        static double rms(byte[] data, int from, int to)
        {
            if (to <= from) return 0;
            double sum = 0, sumSquare = 0;
            for (int i = from; i < to; i++)
            {
                double value = data[i] & 0xFF;
                sum += value;
                sumSquare += value * value;
            }
            double mean = sum / (to - from);
            // Population standard deviation computed as the mean of squares minus the squared
            // mean, floored at zero against rounding.
            return Math.Sqrt(Math.Max(0, sumSquare / (to - from) - mean * mean));
        }

        internal class Instrument
        {
            internal bool tonal;
            internal double period;
            internal double crossings;
            internal string percussionKind;

            internal Instrument(byte[] data, int start, int end)
            {
                // The first 8 bytes of the sample are skipped and at most 1024 are analysed; fewer
                // than 32 usable bytes fall back to a default snare with period 16.
                int count = Math.Min(1024, end - start - 8);
                if (count < 32)
                {
                    tonal = false;
                    period = 16;
                    crossings = .30;
                    percussionKind = "snare";
                    return;
                }
                double[] samples = new double[count];
                double mean = 0;
                for (int i = 0; i < count; i++) mean += data[start + 8 + i] & 0xFF;
                mean /= count;
                for (int i = 0; i < count; i++) samples[i] = (data[start + 8 + i] & 0xFF) - mean;
                int changes = 0, window = Math.Min(512, count);
                for (int i = 1; i < window; i++)
                    if (samples[i] * samples[i - 1] < 0) changes++;
                // Zero-crossing rate of the mean-removed signal over up to 512 samples; below 0.12
                // it is treated as a kick, above 0.50 as a hat.
                crossings = (double)changes / (window - 1);
                percussionKind = crossings < .12 ? "kick" : crossings > .50 ? "hat" : "snare";
                int max = Math.Min(256, count / 2);
                double[] correlation = new double[max + 1];
                double best = -1;
                // Normalised autocorrelation for lags 4 up to half the sample count, capped at
                // 256; each value lies between -1 and 1.
                for (int lag = 4; lag <= max; lag++)
                {
                    double product = 0, first = 0, second = 0;
                    for (int i = 0; i < count - lag; i++)
                    {
                        product += samples[i] * samples[i + lag];
                        first += samples[i] * samples[i];
                        second += samples[i + lag] * samples[i + lag];
                    }
                    correlation[lag] = first * second == 0 ? 0 : product / Math.Sqrt(first * second);
                }
                // Best is the highest local peak from lag 6 on; it stays -1 when no peak exists.
                for (int lag = 6; lag < max; lag++)
                    if (correlation[lag] >= correlation[lag - 1] && correlation[lag] >= correlation[lag + 1])
                        best = Math.Max(best, correlation[lag]);
                int chosen = 16;
                bool found = false;
                // Picks the shortest lag whose peak reaches 93% of the best, which prefers the
                // fundamental over its multiples; for example peaks of 0.90 at lag 20 and 0.92 at
                // lag 40 choose 20.
                for (int lag = 6; lag < max; lag++)
                {
                    if (correlation[lag] >= best * .93 && correlation[lag] >= correlation[lag - 1]
                        && correlation[lag] >= correlation[lag + 1] && (found = true))
                    {
                        chosen = lag;
                        break;
                    }
                }
                // Tonal only when a peak was found and the best correlation reaches 0.65; period
                // keeps 16 when no peak qualified.
                tonal = found && best >= .65;
                period = chosen;
            }
        }
    }

    class VoiceSelector
    {
        internal int[] manual;
        internal bool automatic;
        /// <summary>
        /// Which source voice, 0 to 5, each output channel played last frame; -1 marks an empty
        /// channel. This state makes selection depend on the previous frame.
        /// </summary>
        internal int[] slots = { -1, -1, -1 };

        internal VoiceSelector(int[] voices, bool auto)
        {
            manual = (int[])voices.Clone();
            automatic = auto;
        }

        internal byte[] select(byte[] first, byte[] second)
        {
            byte[][] chips = { first, second };
            int[] use = manual;
            if (automatic)
            {
                // Only voices with nonzero volume compete, ordered by descending score so louder
                // or already held voices come first.
                JList<int> live = new JList<int>();
                for (int i = 0; i < 6; i++) if (volume(chips, i) > 0) live.add(i);
                Collections.Sort<int>(live, new Comparison<int>(delegate(int a, int b)
                {
                    return Comparer<double>.Default.Compare(score(chips, b), score(chips, a));
                }));
                JList<int> notes = new JList<int>();
                // Walks candidates in score order, dropping any that duplicates a kept note, until
                // three distinct notes are kept.
                foreach (int candidate in live)
                {
                    bool duplicate = false;
                    foreach (int chosen in notes)
                    {
                        if (sameNote(chips, candidate, chosen)) { duplicate = true; break; }
                    }
                    if (!duplicate) notes.add(candidate);
                    if (notes.size() == 3) break;
                }
                // Releases channels whose voice was not kept, then gives new voices the first free
                // channel, so a held voice stays on the same channel across frames.
                for (int i = 0; i < 3; i++)
                    if (!notes.contains(slots[i])) slots[i] = -1;
                foreach (int candidate in notes)
                {
                    bool held = false;
                    foreach (int slot in slots) if (slot == candidate) held = true;
                    if (held) continue;
                    for (int i = 0; i < 3; i++)
                        if (slots[i] < 0) { slots[i] = candidate; break; }
                }
                use = slots;
            }
            byte[] output = new byte[11];
            // Starts with noise disabled on all three channels and tone enabled; channels without
            // a source get their tone bit set.
            int mixer = 0xB8;
            int noise = 0x1F;
            int loudest = -1;
            for (int channel = 0; channel < 3; channel++)
            {
                int source = use[channel];
                if (source < 0) { mixer |= 1 << channel; continue; }
                byte[] f = chips[source / 3];
                int voice = source % 3;
                output[channel * 2] = f[voice * 2];
                output[channel * 2 + 1] = f[voice * 2 + 1];
                output[8 + channel] = f[8 + voice];
                if ((f[7] & (1 << voice)) != 0) mixer |= 1 << channel;
                if ((f[7] & (8 << voice)) == 0)
                {
                    mixer &= ~(8 << channel);
                    int volume = f[8 + voice] & 0xF;
                    // Of the channels that use noise, the loudest supplies the shared noise
                    // period; with no noise in use it stays 31.
                    if (volume > loudest) { loudest = volume; noise = f[6] & 0x1F; }
                }
            }
            output[6] = (byte)noise;
            output[7] = (byte)mixer;
            return output;
        }

        internal int volume(byte[][] f, int v) { return f[v / 3][8 + v % 3] & 0xF; }

        internal int period(byte[][] f, int v)
        {
            byte[] chip = f[v / 3]; int voice = v % 3;
            return (chip[voice * 2] & 0xFF) | ((chip[voice * 2 + 1] & 0xFF) << 8);
        }

        internal int mode(byte[][] f, int v)
        {
            int mixer = f[v / 3][7] & 0xFF, voice = v % 3;
            // Bit 0 is the voice's tone-disable flag and bit 1 its noise-disable flag, both read
            // from the mixer byte.
            return ((mixer >> voice) & 1) | (((mixer >> (voice + 3)) & 1) << 1);
        }

        internal double score(byte[][] f, int v)
        {
            double value = volume(f, v);
            // A voice already on an output channel gains 2, so a newcomer must be more than two
            // volume steps louder to push it out in sorting.
            foreach (int slot in slots) if (slot == v) value += 2;
            return value;
        }

        internal bool sameNote(byte[][] f, int a, int b)
        {
            int first = period(f, a), second = period(f, b);
            int kind = mode(f, a);
            if (kind != mode(f, b)) return false;
            // Voices that use noise count as the same note only if their frames share a noise
            // period.
            if ((kind & 2) == 0 && f[a / 3][6] != f[b / 3][6]) return false;
            // Periods match within 1%, or within 1 for small periods; for example 1000 and 1008
            // match, while 1000 and 1011 do not.
            return Math.Abs(first - second) <= Math.Max(1, Math.Min(first, second) / 100);
        }
    }

    /// <summary>Winmm three-buffer playback from the calling thread.</summary>
    sealed class WaveOutput : IDisposable
    {
        private readonly CancellationToken token;
        private IntPtr handle;
        private int next;
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, uint device, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);

        /// <summary>
        /// Laid out as the WAVEFORMATEX structure with 2-byte packing; Extra is its zero-length
        /// extension size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] private struct Format
        {
            internal ushort Tag, Channels;
            internal uint SampleRate, BytesPerSecond;
            internal ushort BlockAlign, Bits, Extra;
        }
        [StructLayout(LayoutKind.Sequential)] private struct Header
        {
            internal IntPtr Data; internal uint Length, Recorded; internal UIntPtr User; internal uint Flags, Loops; internal IntPtr Next; internal UIntPtr Reserved;
        }

        /// <summary>
        /// Three unmanaged headers and 3528-byte data blocks, reused round-robin; submitted marks
        /// buffers handed to the device at least once.
        /// </summary>
        private readonly IntPtr[] headers = new IntPtr[3];
        private readonly IntPtr[] data = new IntPtr[3];
        private readonly bool[] submitted = new bool[3];
        private readonly uint headerSize = (uint)Marshal.SizeOf(typeof(Header));

        internal WaveOutput(CancellationToken token)
        {
            this.token = token;
            // 16-bit stereo PCM at 44100 Hz is 4 bytes per frame, so one 3528-byte block is 882
            // frames, or 20 ms.
            Format format = new Format { Tag = 1, Channels = 2, SampleRate = 44100, BytesPerSecond = 176400, BlockAlign = 4, Bits = 16 };
            // Device uint.MaxValue asks winmm for its default mapper; no callback is used, so
            // completion is found by polling header flags.
            Check(waveOutOpen(out handle, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0));
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    data[i] = Marshal.AllocHGlobal(3528);
                    headers[i] = Marshal.AllocHGlobal((int)headerSize);
                    Marshal.StructureToPtr(new Header { Data = data[i], Length = 3528u }, headers[i], false);
                    Check(waveOutPrepareHeader(handle, headers[i], headerSize));
                }
            }
            catch { Dispose(); throw; }
        }

        private static void Check(uint result)
        {
            if (result != 0) throw new InvalidOperationException("Windows audio error " + result + ".");
        }

        internal void Write(byte[] pcm)
        {
            if (pcm.Length != 3528) throw new ArgumentException("Expected a 20-ms stereo block.");
            // Blocks until the next buffer is either unused or has its done flag set, polling each
            // millisecond so a cancellation still ends the wait.
            while (submitted[next] && (Marshal.PtrToStructure<Header>(headers[next]).Flags & 1) == 0)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(1);
            }
            token.ThrowIfCancellationRequested();
            Marshal.Copy(pcm, 0, data[next], pcm.Length);
            Check(waveOutWrite(handle, headers[next], headerSize));
            submitted[next] = true;
            // Buffers are submitted in strict rotation, so at most three blocks, 60 ms, are
            // queued.
            next = (next + 1) % 3;
        }

        public void Dispose()
        {
            // A zero handle makes repeated Dispose calls do nothing.
            if (handle == IntPtr.Zero) return;
            // Reset stops playback and marks queued buffers done, which must happen before their
            // headers can be unprepared and freed.
            waveOutReset(handle);
            for (int i = 0; i < 3; i++)
            {
                if (headers[i] != IntPtr.Zero)
                { waveOutUnprepareHeader(handle, headers[i], headerSize); Marshal.FreeHGlobal(headers[i]); headers[i] = IntPtr.Zero; }
                if (data[i] != IntPtr.Zero) { Marshal.FreeHGlobal(data[i]); data[i] = IntPtr.Zero; }
            }
            waveOutClose(handle); handle = IntPtr.Zero;
        }
    }
}

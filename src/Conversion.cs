/*
 * Captures a C64 tune by running its 6502 code against a 64 KB memory image whose SID writes drive
 * an emulated chip, and turns the chip's register state into 11-byte AY frames at 50 Hz. convert,
 * or convertRsid for RSID files, runs init once and then runs the play routine once per timer
 * interval through invoke. Meanwhile Memory clocks the chip and feeds millisecond samples into a
 * FrameWindow, which keeps each voice's loudest moment until the next 50 Hz frame is taken. A hash
 * of RAM, updated on every store, detects a repeated machine state; failing that, loop detectors
 * compare the frames themselves. The frames, optionally reshaped by metal, are split at the loop
 * point, and each part is delta-coded and then packed with an LZ-style coder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IOException = System.IO.IOException;

namespace Sid2Cpc
{
    /// <summary>
    /// Holds the static conversion pipeline. Every frame it produces is 11 bytes: three tone
    /// periods as low/high pairs in bytes 0 to 5, the noise period in byte 6, the mixer enable mask
    /// in byte 7 and three amplitudes in bytes 8 to 10.
    /// </summary>
    public class Conversion
    {
        /// <summary>Runs a PSID routine until its synthetic RTS at $FFF0.</summary>
        internal static long call(MC6502 cpu, Memory m, int address)
        {
            // Subroutine mode: the routine must end with RTS, which returns to $FFF0 through the
            // address that invoke pushes.
            return invoke(cpu, m, address, false);
        }

        /// <summary>
        /// Executes from address until PC reaches $FFF0 and returns the cycles spent. After each
        /// instruction it clocks the memory device, and so the SID, by the cycles used, keeping
        /// chip timing in step with CPU timing.
        /// </summary>
        internal static long invoke(MC6502 cpu, Memory m, int address, bool irq)
        {
            // The stack is primed so the routine's return lands on $FFF0. For RTS, SP is $FD and
            // $FFEF sits at $01FE/$01FF; RTS pops it and adds one. For RTI, SP is $FC with a
            // status byte at $01FD and $FFF0 exactly above it, because RTI adds nothing.
            cpu.setSP(irq ? 0xFC : 0xFD);
            m.ram[0x1FF] = 0xFF;
            m.ram[0x1FE] = (byte)(irq ? 0xF0 : 0xEF);
            if (irq)
            {
                // The pushed status has bit 5 set and the break bit 4 clear, as for a hardware
                // interrupt. The live flags then get value 4 (interrupt disable) set, so the
                // handler runs masked.
                m.ram[0x1FD] = (byte)((cpu.getFlags() | 0x20) & ~0x10);
                cpu.setFlags(cpu.getFlags() | 4);
            }
            cpu.setPC(address);
            long cycles = 0;
            int guard = 0;
            while (cpu.getPC() != 0xFFF0)
            {
                // The guard counts instructions, not cycles, so a routine that never reaches $FFF0
                // fails after about 200000 steps instead of hanging.
                if (guard++ > 200000) throw new IOException("SID routine does not return (IRQ/ROM-dependent tune unsupported).");
                if (Cancellation.Check()) throw new OperationCanceledException();
                long before = cpu.getCycles();
                cpu.step();
                int used = (int)(cpu.getCycles() - before);
                // Advancing per instruction keeps the 1 ms capture sampling and the chip's
                // envelopes in step with each register write.
                m.advance(used);
                cycles += used;
            }
            return cycles;
        }

        public static SIDFile inspect(Path path)
        {
            SIDFile s = new SIDFile();
            s.load(path.ToString());
            return s;
        }
        public static int chipCount(Path path)
        {
            // Two chips when the header names a second SID address.
            return secondAddress(path) != 0 ? 2 : 1;
        }

        /// <summary>
        /// Reads the PSID header bytes directly. The version is big-endian at bytes 4 and 5, the
        /// second-chip byte is at offset 122 (version 3 or later) and a third-chip byte at offset
        /// 123 (version 4 or later) is rejected. Returns 0 for no second chip. The byte supplies
        /// the middle nibbles of the address: 0x42 gives $D000 + $420 = $D420. Only even values in
        /// 66..126 ($D420..$D7E0) or 224..254 ($DE00..$DFE0) are accepted.
        /// </summary>
        internal static int secondAddress(Path path)
        {
            byte[] b = Files.readAllBytes(path);
            int version = b.Length > 5 ? (b[4] & 0xFF) << 8 | b[5] & 0xFF : 0;
            if (version >= 4 && b.Length >= 124 && b[123] != 0) throw new IOException("Triple-SID is not supported yet.");
            int value = version >= 3 && b.Length >= 124 ? b[122] & 0xFF : 0;
            if (value == 0) return 0;
            if ((value & 1) != 0 || (value < 66 || value > 126) && (value < 224 || value > 254))
                throw new IOException("Invalid second SID address in PSID header.");
            return 0xD000 + (value << 4);
        }

        /// <summary>
        /// Output of a conversion. frames holds the raw 11-byte frames, and packed holds the packed
        /// intro followed by the packed loop. introBytes marks where the loop part starts, and loop
        /// is the frame index that playback returns to.
        /// </summary>
        public class Result
        {
            public SIDFile sid;
            public byte[] frames, packed;
            public byte[] dac;
            public byte[] hq;
            public double sampleRate;
            public bool hqCentered;
            public int loop, introBytes;
            public string profile;
            public double sourceHz;
            public virtual int count()
            {
                // Counts whole frames only; trailing bytes are ignored.
                return frames.Length / 11;
            }
        }
        /// <summary>
        /// Relative output level for each AY volume step 0..15. ayVolume matches a linear amplitude
        /// against these values, with 127 as full scale.
        /// </summary>
        internal static int[] AY_LEVELS = { 0, 1, 2, 3, 4, 5, 7, 10, 13, 17, 21, 27, 37, 47, 65, 127 };

        /// <summary>
        /// Default overload: manual selection of the first chip's three voices in order.
        /// </summary>
        public static Result convert(Path path, int song, int maxSeconds, string profile,
            Action<string> log, Action<int> progress)
        {
            return convert(path, song, maxSeconds, profile, new int[] { 0, 1, 2 }, false, log, progress);
        }

        /// <summary>
        /// Main PSID path. DAC profiles and RSID files are routed elsewhere before any validation
        /// here. Otherwise the payload goes into a fresh Memory, init runs once, and play runs once
        /// per interval until the time limit is reached or a loop is confirmed.
        /// </summary>
        public static Result convert(Path path, int song, int maxSeconds, string profile, int[] selected,
            bool automatic, Action<string> log, Action<int> progress)
        {
            if (maxSeconds < 1)
                throw new IOException("Capture duration must be positive.");
            SIDFile s = inspect(path);
            if ("HQ DAC (4 MB, stereo)".Equals(profile))
            {
                return HqDac.capture(path, s, song, maxSeconds, log, progress);
            }
            if ("Sample DAC (8 kHz, mono)".Equals(profile) || "Sample DAC (8 kHz)".Equals(profile)
                    || "Sample DAC (6 kHz)".Equals(profile))
            {
                return SampleDac.capture(path, s, song, maxSeconds, log, progress);
            }
            if (s.isRSID()) return convertRsid(path, s, song, maxSeconds, profile, selected, automatic, log, progress);
            int second = secondAddress(path);
            // Voice indices must be three distinct values below 3, or below 6 when a second chip
            // exists.
            if (selected.Length != 3) throw new IOException("Select three SID voices.");
            HashSet<int> picked = new HashSet<int>();
            foreach (int v in selected)
                if (v < 0 || v >= (second == 0 ? 3 : 6) || !picked.Add(v)) throw new IOException("Select three different available SID voices.");
            if (song < 1 || song > s.getSongs()) throw new IOException("Invalid subtune.");
            // Header flag bits 2-3 equal to 2 select NTSC, whose interval is clock/60 rounded,
            // 17045 cycles. PAL uses 19705 cycles, so 985248 / 19705 gives about 50.0 Hz.
            bool ntsc = (s.getFlags() >> 2 & 3) == 2;
            int clock = ntsc ? SID.NTSC_CLOCK : SID.PAL_CLOCK;
            int vbiInterval = ntsc ? (int)JMath.Round(clock / 60.0) : 19705;
            // Flag bits 4-5 choose the chip model: any value except 1 builds the chip as an 8580.
            // The second chip reads bits 6-7 the same way.
            Memory m = new Memory(clock, (s.getFlags() >> 4 & 3) != 1);
            // The payload must end inside the 64 KB RAM before it is copied to its load address.
            if (s.getEndAddress() > 0x10000) throw new IOException("SID payload exceeds C64 memory.");
            Array.Copy(s.getData(), 0, m.ram, s.getLoadAddress(), s.getDataLength());
            // Automatic reduction is enabled only when two chips exist. The selector is rebuilt
            // below once the second chip is attached.
            m.selector = new VoiceSelector(selected, automatic && second != 0);
            if (second != 0)
            {
                m.second = new Memory(clock, (s.getFlags() >> 6 & 3) != 1);
                m.secondAddress = second;
                m.selector = new VoiceSelector(selected, automatic);
                log(JFormat.Format("Dual SID at $D400 / $%04X: %s", new object[] { second, automatic
                    ? "automatic 6-to-3 reduction" : Arrays.toString(selected) }));
            }
            MC6502 cpu = new MC6502(clock);
            cpu.setMemoryDevice(m);
            // Init convention: subtune number minus one in A, and status 0x34 so init starts with
            // interrupts disabled.
            cpu.setA(song - 1);
            cpu.setX(0);
            cpu.setY(0);
            cpu.setFlags(0x34);
            // A zero init address falls back to the load address.
            call(cpu, m, s.getInitAddress() == 0 ? s.getLoadAddress() : s.getInitAddress());
            int play = s.getPlayAddress();
            // A zero play address means init installed an interrupt handler. The vector at $FFFE
            // is tried first, then the one at $0314, and the handler is invoked in interrupt mode
            // so its RTI unwinds the prepared stack.
            bool irq = play == 0;
            if (irq)
            {
                play = m.ram[0xFFFE] & 0xFF | (m.ram[0xFFFF] & 0xFF) << 8;
                if (play == 0) play = m.ram[0x314] & 0xFF | (m.ram[0x315] & 0xFF) << 8;
                if (play == 0) throw new IOException("The PSID init routine did not install an IRQ handler.");
                log(JFormat.Format("Installed IRQ handler $%04X (RTI stack)", new object[] { play }));
            }
            // Speed flag bit song-1, capped at 31 for later subtunes, selects CIA timing. The
            // interval is then the timer latch at $DC04/$DC05 plus one. Memory seeds the latch to
            // clock/60 - 1, so on PAL a tune that never programs it runs every 16420 cycles, at
            // 60.0 Hz.
            bool cia = (s.getSpeedFlags() >> Math.Min(31, song - 1) & 1) != 0;
            // time counts emulated source seconds; nextSample walks the 50 Hz output grid in steps
            // of 0.02 s.
            double time = 0, nextSample = 0.02;
            int repeated = 0;
            bool loopVerified = false;
            FrameWindow window = new FrameWindow();
            // With capture set, Memory.advance adds a chip sample to this window every millisecond
            // of emulated time.
            m.capture = window;
            m.expressive = "SID Expressive".Equals(profile);
            m.noiseGate = "SID Noise Gate".Equals(profile);
            m.sidLike = "SID-like".Equals(profile) || m.expressive || m.noiseGate;
            if (m.second != null) { m.second.sidLike = m.sidLike; m.second.expressive = m.expressive; m.second.noiseGate = m.noiseGate; }
            // Hashing starts only after init, so the state left by init is the base and later
            // stores update it incrementally.
            m.startState();
            // Maps each RAM state hash to the output frame count at which it was first seen.
            Map<StateKey, int?> seen = new Map<StateKey, int?>();
            ByteBuffer data = new ByteBuffer();
            int firstInterval = cia ? ((m.ram[0xDC04] & 0xFF | (m.ram[0xDC05] & 0xFF) << 8) + 1) : vbiInterval;
            double sourceHz = (double)clock / firstInterval;
            MusicalLoopDetector loopDetector = new MusicalLoopDetector(sourceHz);
            int loopEnd = -1;
            log(JFormat.Format("JEMU 6502 + SID: %s, %.3f Hz; output 50 Hz", new object[] {
                cia ? "CIA timer" : (ntsc ? "NTSC VBI" : "PAL VBI"), sourceHz }));
            for (int count = 0; time < maxSeconds; count++)
            {
                // Re-read every call because the tune may reprogram the CIA timer while playing.
                int interval = cia ? ((m.ram[0xDC04] & 0xFF | (m.ram[0xDC05] & 0xFF) << 8) + 1) : vbiInterval;
                if (interval < 500) throw new IOException("Extreme CIA rate is outside this exporterâ€™s supported range.");
                long used = invoke(cpu, m, play, irq);
                // Pads the call to a full interval. A play routine longer than the interval adds
                // no idle time, so that interval stretches.
                m.advance((int)Math.Max(0, interval - used));
                StateKey key = new StateKey(m.stateA, m.stateB);
                int? previous = seen.get(key);
                // The same RAM hash seen more than 100 output frames earlier means the player is
                // back in an earlier state and everything after it would repeat. Shorter gaps are
                // ignored, and only first sightings are stored.
                if (previous != null && data.size() / 11 - previous > 100)
                {
                    repeated = previous.Value;
                    loopVerified = true;
                    break;
                }
                if (previous == null) seen.put(key, data.size() / 11);
                // This frame reflects the registers at the end of the interval, after play has
                // run, and is merged into the window as well.
                byte[] frame = m.sample();
                window.add(frame);
                time += interval / (double)clock;
                // Emits one output frame per elapsed 0.02 s. At 60 Hz some intervals emit none and
                // the window keeps merging. At slower rates an interval can emit two frames; the
                // second is a copy of this frame, because take empties the window.
                for (; nextSample <= time + 1e-9; nextSample += 0.02) data.write(window.take(frame));
                // The detector gets this interval's register event together with the current
                // output frame count; a match supplies start and end frame indices.
                MusicalLoopDetector.Match crossing = loopDetector.add(MusicalLoopDetector.traceEvent(m, interval), data.size() / 11);
                if (crossing != null)
                {
                    repeated = crossing.start;
                    loopEnd = crossing.end;
                    loopVerified = true;
                    log(JFormat.Format("Musical loop %.2f -> %.2f s, confirmed by two further complete SID-register periods",
                        new object[] { repeated / 50.0, loopEnd / 50.0 }));
                    break;
                }
                // Progress is reported every 100 calls and held at 99 until the end.
                if (count % 100 == 0) progress(Math.Min(99, (int)(time * 100 / maxSeconds)));
            }
            if (data.size() == 0) throw new IOException("No AY frames captured.");
            // With neither a state loop nor a musical loop, the captured AY bytes are searched for
            // a periodic section.
            if (!loopVerified)
            {
                MusicalLoopDetector.Match periodic = FrameLoopDetector.find(data.toByteArray());
                if (periodic != null) { repeated = periodic.start; loopEnd = periodic.end; loopVerified = true;
                    log(JFormat.Format("Musical AY loop %.2f -> %.2f s (three cycles, >=95%% agreement per voice, 40-ms tolerance)", new object[] { repeated / 50.0, loopEnd / 50.0 })); }
            }
            Result result = new Result();
            result.sid = s;
            result.frames = data.toByteArray();
            // Frames after the detected end are dropped, so playback jumps from the end back to
            // the loop frame.
            if (loopEnd > 0) result.frames = Arrays.copyOf(result.frames, loopEnd * 11);
            result.loop = repeated;
            result.profile = profile;
            result.sourceHz = sourceHz;
            if (!loopVerified) log("No confirmed state/register loop found within the limit; playback repeats the complete capture.");
            // metal rewrites the frames in place before encoding, so result.frames also carries
            // its changes.
            if ("Metal".Equals(profile)) metal(result.frames);
            // Intro and loop are delta-coded separately, so each part begins with a full frame and
            // the loop can be entered without the intro's last frame. With loop 0 the intro is
            // empty.
            byte[] intro = pack(delta(result.frames, 0, repeated));
            byte[] loop = pack(delta(result.frames, repeated, result.count()));
            result.introBytes = intro.Length;
            ByteBuffer packed = new ByteBuffer();
            packed.write(intro);
            packed.write(loop);
            result.packed = packed.toByteArray();
            progress(100);
            log(JFormat.Format("%.2f seconds, loop frame %d; %d -> %d bytes", new object[] {
                result.count() / 50.0, repeated, result.frames.Length, result.packed.Length }));
            return result;
        }

        /// <summary>
        /// RSID path. Instead of separate init and play calls, RsidMachine runs continuously with
        /// its own timers and interrupts and is sampled at 50 Hz cycle boundaries. Only one chip
        /// and voices 0..2 are accepted.
        /// </summary>
        internal static Result convertRsid(Path path, SIDFile s, int song, int seconds,
            string profile, int[] selected, bool automatic, Action<string> log, Action<int> progress)
        {
            if (song < 1 || song > s.getSongs()) throw new IOException("Invalid subtune.");
            if (secondAddress(path) != 0) throw new IOException("Dual-chip RSID execution is not supported yet.");
            if (selected.Length != 3 || selected[0] < 0 || selected[0] > 2 || selected[1] < 0 || selected[1] > 2
                    || selected[2] < 0 || selected[2] > 2 || selected[0] == selected[1] || selected[0] == selected[2]
                    || selected[1] == selected[2])
                throw new IOException("Select three different available SID voices.");
            int clock = (s.getFlags() >> 2 & 3) == 2 ? SID.NTSC_CLOCK : SID.PAL_CLOCK;
            RsidMachine rm = new RsidMachine(s, clock, song);
            // For a recognized software sample player, voices are taken from that player's own
            // state rather than from the chip.
            if (TristarSoftSynth.matches(s)) {
                rm.softwareVoices = new TristarSoftSynth(log);
                log("Recognized THCM four-channel sample player: original note/sample state -> three AY voices (automatic reduction), no DAC.");
            } rm.selector = new VoiceSelector(selected, false);
            rm.expressive = "SID Expressive".Equals(profile);
            rm.noiseGate = "SID Noise Gate".Equals(profile);
            rm.sidLike = "SID-like".Equals(profile) || rm.expressive || rm.noiseGate;
            rm.capture = new FrameWindow();
            ByteBuffer frames = new ByteBuffer();
            log("RSID sample/digital effects remain an approximation in the 50-Hz AY export; Original SID preview uses the native SID output.");
            log("RSID: continuous RAM execution with CIA timers/NMI and raster IRQ; no C64 ROM boot.");
            for (int j = 0; j < seconds * 50L; j++)
            {
                // Targets are computed from the frame index rather than accumulated, so the
                // fractional 19704.96 PAL cycles per frame never drift: frame 1 ends at 19704,
                // frame 2 at 39409.
                long target = (j + 1) * (long)clock / 50;
                while (rm.cycles < target) rm.step();
                frames.write(rm.capture.take(rm.sample()));
                if (rm.softwareVoices != null && rm.softwareVoices.stopped(rm)) { log("Original software player reached its stop command."); break; }
                if (j % 50 == 0) progress(Math.Min(99, (int)(j * 100 / (seconds * 50))));
            }
            // A capture that never wrote a chip register is treated as a failure.
            if (rm.sidWrites == 0) throw new IOException("RSID did not write SID registers within the capture limit.");
            Result r = new Result();
            r.sid = s;
            r.frames = frames.toByteArray();
            r.loop = 0;
            r.profile = profile;
            // The source rate is NMI edges per captured second when NMIs occurred; otherwise it is
            // the clock over one raster frame of lineCycles times lines.
            r.sourceHz = rm.nmiEdges > 0 ? rm.nmiEdges * 50.0 / r.count() : clock / (double)(rm.lineCycles * rm.lines);
            // This path tracks no RAM hash, so frame comparison is the only loop search.
            MusicalLoopDetector.Match loop = FrameLoopDetector.find(r.frames);
            if (loop != null) { r.loop = loop.start; r.frames = Arrays.copyOf(r.frames, loop.end * 11);
                log("RSID AY loop confirmed by frame comparison."); }
            else log("No confirmed RSID AY loop; playback repeats the complete capture.");
            if ("Metal".Equals(profile)) metal(r.frames);
            byte[] intro = pack(delta(r.frames, 0, r.loop));
            byte[] looped = pack(delta(r.frames, r.loop, r.count()));
            r.introBytes = intro.Length;
            ByteBuffer packed = new ByteBuffer();
            packed.write(intro);
            packed.write(looped);
            r.packed = packed.toByteArray();
            log(JFormat.Format("RSID: %d SID writes, %d NMI edges; %d frames, %d packed bytes", new object[] {
                rm.sidWrites, rm.nmiEdges, r.count(), r.packed.Length }));
            progress(100);
            return r;
        }

        /// <summary>
        /// Merges the chip samples taken between two output frames so that short peaks survive the
        /// 50 Hz reduction. Each voice keeps the period, amplitude and mixer bits of its loudest
        /// sample, with ties going to the later one. The noise period comes from the loudest voice
        /// that had noise on.
        /// </summary>
        internal class FrameWindow
        {
            internal byte[] selected;
            internal int[] peaks = { -1, -1, -1 };
            internal int noisePeak = -1;
            internal int noisePeriod = 31;
            internal void add(byte[] f)
            {
                // The first sample seeds every byte, and peaks start at -1 so that sample always
                // wins for each voice.
                if (selected == null) selected = f.Copy();
                for (int v = 0; v < 3; v++)
                {
                    int amp = f[8 + v] & 15;
                    if (amp >= peaks[v])
                    {
                        peaks[v] = amp;
                        selected[v * 2] = f[v * 2];
                        selected[v * 2 + 1] = f[v * 2 + 1];
                        selected[8 + v] = f[8 + v];
                        // Bit v is the voice's tone bit and bit 3+v its noise bit; only these two
                        // bits are copied from the winning sample.
                        int mask = 1 << v | 8 << v;
                        selected[7] = (byte)((selected[7] & ~mask) | (f[7] & mask));
                    }
                    // A clear noise bit means noise is on for this voice.
                    if ((f[7] & 8 << v) == 0 && amp >= noisePeak)
                    {
                        noisePeak = amp;
                        noisePeriod = f[6] & 0x1F;
                    }
                }
            }
            /// <summary>
            /// Returns the merged frame and resets the window. The array passes to the caller and
            /// is not reused, because selected is set to null. An empty window returns a copy of
            /// fallback.
            /// </summary>
            internal byte[] take(byte[] fallback)
            {
                if (selected == null) return fallback.Copy();
                byte[] result = selected;
                result[6] = (byte)noisePeriod;
                selected = null;
                Arrays.fill(peaks, -1);
                noisePeak = -1;
                noisePeriod = 31;
                return result;
            }
        }

        /// <summary>
        /// CPU-facing 64 KB address space with an attached SID model. RAM records every write, SID
        /// registers included, so map and mapSid read register values from RAM, while reads in the
        /// SID range come from the chip. It also keeps a running RAM hash for loop detection and
        /// clocks the chips on demand.
        /// </summary>
        internal class Memory : Device
        {
            internal byte[] ram = new byte[65536];
            internal NativeSID sid;
            internal int clock;
            internal FrameWindow capture;
            internal bool sidLike, expressive, noiseGate;
            internal int sampleCycles;
            internal Memory second;
            internal int secondAddress;
            internal VoiceSelector selector;

            internal Memory(int clock, bool model8580) : base("SID2CPC capture")
            {
                this.clock = clock;
                sid = new NativeSID(clock, model8580);
                // The chip's own sound output is disposed; only its state is used during capture.
                if (sid.getSoundPlayer() != null) sid.getSoundPlayer().dispose();
                // Preloads the CIA timer latch with clock/60 - 1, so a tune that relies on the
                // timer without programming it gets 60 Hz.
                int n = clock / 60 - 1;
                ram[0xdc04] = (byte)n;
                ram[0xdc05] = (byte)(n >> 8);
                ram[0] = 0x2F;
                ram[1] = 0x37;
            }

            /// <summary>
            /// Adds extra chips with different pan gains that receive the same writes; clockChips
            /// keeps them in step.
            /// </summary>
            internal void stereo(bool model8580)
            {
                stereoLeft = new NativeSID(clock, model8580, 1.0, 0.75, 0.0);
                stereoRight = new NativeSID(clock, model8580, 0.0, 0.75, 1.0);
            }
            /// <summary>
            /// Clocks the main chip, any stereo pair and the second chip by the same number of
            /// cycles.
            /// </summary>
            internal void clockChips(int n)
            {
                sid.clock(n);
                if (stereoLeft != null) { stereoLeft.clock(n); stereoRight.clock(n); }
                if (second != null) second.clockChips(n);
            }

            internal int envelope(int v)
            {
                return sid.Envelope(v);
            }

            /// <summary>
            /// Maps this chip to an AY frame using the active profile. With a selector, the second
            /// argument is the second chip's frame, or this same frame again when there is only one
            /// chip.
            /// </summary>
            internal virtual byte[] sample()
            {
                byte[] result = sidLike ? Conversion.mapSid(this) : Conversion.map(this);
                if (selector != null) return selector.select(result, second == null ? result
                    : sidLike ? Conversion.mapSid(second) : Conversion.map(second));
                return result;
            }

            internal double audioCycles;
            internal Action<Memory> audio;
            /// <summary>
            /// Runs in one of three modes. With an audio callback, chips are clocked in steps that
            /// end on 44.1 kHz sample times, and the fractional remainder (about 22.34 cycles per
            /// sample on PAL) is carried in audioCycles. Without capture, the chips simply run.
            /// Otherwise they run in 1 ms slices of clock/1000 cycles (985 on PAL), and a sample is
            /// added after each slice; sampleCycles persists, so slices continue across calls.
            /// </summary>
            internal void advance(int cycles)
            {
                if (audio != null)
                {
                    double audioPeriod = clock / 44100.0;
                    while (cycles > 0)
                    {
                        int step = Math.Min(cycles, Math.Max(1, (int)Math.Ceiling(audioPeriod - audioCycles)));
                        clockChips(step);
                        cycles -= step; audioCycles += step;
                        if (audioCycles >= audioPeriod) { audioCycles -= audioPeriod; audio(this); }
                    }
                    return;
                }
                if (capture == null)
                {
                    clockChips(cycles);
                    return;
                }
                int period = Math.Max(1, clock / 1000);
                while (cycles > 0)
                {
                    int step = Math.Min(cycles, period - sampleCycles);
                    clockChips(step);
                    cycles -= step;
                    sampleCycles += step;
                    if (sampleCycles >= period)
                    {
                        capture.add(sample());
                        sampleCycles = 0;
                    }
                }
            }

            public override int readByte(int a)
            {
                a &= 0xFFFF;
                // The second chip's 32-byte window is checked first because it may lie inside
                // $D400-$D7FF.
                if (second != null && a >= secondAddress && a < secondAddress + 32)
                    return second.sid.readPort(a - secondAddress);
                // The SID range mirrors every 32 bytes, and reads there come from the chip, not
                // from RAM.
                if (a >= 0xD400 && a < 0xD800)
                    return sid.readPort(a & 0x1F);
                return ram[a] & 0xFF;
            }
            internal bool trackState;
            internal long stateA, stateB;
            internal NativeSID stereoLeft, stereoRight;
            /// <summary>
            /// Stores into RAM. Once tracking is on, it updates both hashes by XOR-ing out the old
            /// cell and XOR-ing in the new one. The stack page $0100-$01FF is left out, so return
            /// addresses pushed by invoke do not change the state.
            /// </summary>
            internal void store(int a, int v)
            {
                int old = ram[a] & 0xFF;
                if (trackState && (a < 0x100 || a >= 0x200) && old != v)
                {
                    stateA ^= cell(a, old, 0) ^ cell(a, v, 0);
                    stateB ^= cell(a, old, 7146057691288625177L) ^ cell(a, v, 7146057691288625177L);
                }
                ram[a] = (byte)v;
            }
            /// <summary>
            /// Builds both hashes over all RAM except the stack page, then enables incremental
            /// updates in store.
            /// </summary>
            internal void startState()
            {
                stateA = stateB = 0;
                for (int a = 0; a < 0x10000; a++) if (a < 0x100 || a >= 0x200)
                {
                    stateA ^= cell(a, ram[a] & 0xFF, 0);
                    stateB ^= cell(a, ram[a] & 0xFF, 7146057691288625177L);
                }
                trackState = true;
            }
            /// <summary>
            /// Mixes an address, a value and a salt into 64 bits. XOR over all cells gives an
            /// order-independent RAM hash, and the two salts give two separate hashes for StateKey.
            /// </summary>
            internal static long cell(int a, int v, long salt)
            {
                long z = (((long)a << 8) | (uint)v) + unchecked((long)0x9E3779B97F4A7C15L) + salt;
                z = (z ^ (long)((ulong)z >> 30)) * unchecked((long)0xBF58476D1CE4E5B9L);
                z = (z ^ (long)((ulong)z >> 27)) * unchecked((long)0x94D049BB133111EBL);
                return z ^ (long)((ulong)z >> 31);
            }

            /// <summary>
            /// Every write lands in RAM first. Writes to the second chip's window go to the second
            /// Memory as the matching $D400 register. Writes anywhere in the main SID mirror are
            /// also stored at $D400 plus the register number, where map reads them, and are passed
            /// to the chip and any stereo pair.
            /// </summary>
            public override int writeByte(int a, int v)
            {
                a &= 0xFFFF;
                v &= 0xFF;
                store(a, v);
                if (second != null && a >= secondAddress && a < secondAddress + 32)
                    return second.writeByte(0xD400 + (a - secondAddress), v);
                if (a >= 0xD400 && a < 0xD800)
                {
                    store(0xD400 + (a & 0x1F), v);
                    sid.writePort(a & 0x1F, v);
                    if (stereoLeft != null) { stereoLeft.writePort(a & 0x1F, v); stereoRight.writePort(a & 0x1F, v); }
                }
                return v;
            }
        }

        /// <summary>
        /// Pairs the two RAM hashes; equality requires both to match, which lowers the chance that
        /// two different states collide.
        /// </summary>
        internal class StateKey
        {
            internal long a, b;
            internal StateKey(long a, long b) { this.a = a; this.b = b; }
            public override int GetHashCode()
            {
                return (int)(a ^ (long)((ulong)a >> 32) ^ b ^ (long)((ulong)b >> 32));
            }
            public override bool Equals(Object o)
            {
                return (o as StateKey) is StateKey k && k.a == a && k.b == b;
            }
        }

        /// <summary>
        /// Plain mapping of one chip to an AY frame. Frequency is the 16-bit register times clock /
        /// 2^24, and the AY period is 62500 / frequency clamped to 1..4095. For example, register
        /// 7382 at the PAL clock is about 433.5 Hz, giving period 144. Zero frequency gives 4095.
        /// </summary>
        internal static byte[] map(Memory m)
        {
            byte[] f = new byte[11];
            // The mixer starts with all noise bits and bit 7 set, meaning noise is off; tone bits
            // are set per voice below to turn tone off.
            int enable = 0xB8, noisePeriod = 0x1F, noisePeak = -1;
            for (int v = 0; v < 3; v++)
            {
                int base_ = 0xD400 + 7 * v;
                int control = m.ram[base_ + 4] & 0xFF;
                double frequency = (m.ram[base_] & 0xFF
                    | (m.ram[base_ + 1] & 0xFF) << 8) * (double)m.clock / 16777216.0;
                int period = frequency == 0 ? 0xFFF
                    : Math.Max(1, Math.Min(0xFFF, (int)JMath.Round(62500.0 / frequency)));
                // Envelope times the master volume in the low nibble of $D418, both scaled to
                // 0..1.
                double linear = m.envelope(v) / 255.0 * (m.ram[0xD418] & 15) / 15.0;
                // Two AY steps per halving of level: linear 0.5 gives 13, 0.25 gives 11, and
                // levels below roughly 0.0066 give 0.
                int amp = linear == 0 ? 0
                    : Math.Max(0, Math.Min(15, (int)JMath.Round(15 + 2 * Math.Log(linear) / Math.Log(2))));
                // No waveform selected, or the test bit (value 8) set, silences the voice.
                if ((control & 0xF0) == 0 || (control & 8) != 0) amp = 0;
                // No triangle, sawtooth or pulse bit means tone off for this voice.
                if ((control & 0x70) == 0) enable |= 1 << v;
                // The noise period follows the loudest noise voice, with the first one winning
                // ties, at 62500 / (16 × frequency) clamped to 1..31; 433.5 Hz gives 9.
                if ((control & 0x80) != 0)
                {
                    enable &= ~(8 << v);
                    if (amp > noisePeak)
                    {
                        noisePeak = amp;
                        noisePeriod = frequency == 0 ? 31
                            : Math.Max(1, Math.Min(31, (int)JMath.Round(62500.0 / (frequency * 16.0))));
                    }
                }
                f[v * 2] = (byte)period;
                f[v * 2 + 1] = (byte)(period >> 8);
                f[8 + v] = (byte)amp;
            }
            f[6] = (byte)noisePeriod;
            f[7] = (byte)enable;
            return f;
        }

        /// <summary>
        /// Picks the nearest AY step for a linear amplitude. Amplitude 0.1 targets 12.7, closest to
        /// level 13, which is step 8. Ties keep the lower step, and any positive amplitude gets at
        /// least step 1.
        /// </summary>
        internal static int ayVolume(double amplitude)
        {
            double target = Math.Max(0, Math.Min(1.0, amplitude)) * AY_LEVELS[15];
            int best = 0;
            double diff = double.MaxValue;
            for (int i = 0; i <= 15; i++)
            {
                double d = Math.Abs(AY_LEVELS[i] - target);
                if (d < diff) { diff = d; best = i; }
            }
            return amplitude > 0 ? Math.Max(1, best) : 0;
        }

        /// <summary>
        /// Relative loudness of the selected waveforms. Triangle or sawtooth gives 1/√3 ≈ 0.577;
        /// pulse gives 2√(d(1−d)) for duty d = pulse/4096, which is 1.0 at 2048 and 0.866 at 1024;
        /// noise gives 0.58. The lowest value wins, and combined waveforms are scaled by a further
        /// 0.8. The test bit or no waveform gives 0.
        /// </summary>
        internal static double waveGain(int control, int pulse)
        {
            int wave = control & 0xF0;
            if (wave == 0 || (control & 8) != 0) return 0;
            double g = 1;
            int count = 0;
            if ((wave & 0x30) != 0) { g = Math.Min(g, 1.0 / Math.Sqrt(3.0)); count += Bits.Count(wave & 0x30); }
            if ((wave & 0x40) != 0)
            {
                double d = Math.Max(0, Math.Min(1, pulse / 4096.0));
                g = Math.Min(g, 2.0 * Math.Sqrt(d * (1 - d))); count++;
            }
            if ((wave & 0x80) != 0) { g = Math.Min(g, 0.58); count++; }
            if (count > 1) g *= 0.8;
            return g;
        }

        /// <summary>
        /// Expressive variant: triangle 2/π ≈ 0.637, sawtooth 0.5, pulse sin(π·pulse/4096) (0.707
        /// at 1024), noise 0.58. The same minimum and ×0.8 rules apply.
        /// </summary>
        internal static double expressiveWaveGain(int control, int pulse)
        {
            if ((control & 8) != 0 || (control & 0xF0) == 0) return 0;
            double g = 1; int count = 0;
            if ((control & 0x10) != 0) { g = Math.Min(g, 2 / Math.PI); count++; }
            if ((control & 0x20) != 0) { g = Math.Min(g, .5); count++; }
            if ((control & 0x40) != 0) { g = Math.Min(g, Math.Sin(Math.PI * Math.Max(0, Math.Min(4096, pulse)) / 4096.0)); count++; }
            if ((control & 0x80) != 0) { g = Math.Min(g, .58); count++; }
            return g * (count > 1 ? .8 : 1);
        }

        /// <summary>
        /// Approximates a second-order filter response at hz. x is hz over the chip's cutoff, and q
        /// rises from 0.707 by 0.07 per step of $D417's high nibble. The low, band and high bits of
        /// $D418 add 1, x/q and x² over the common magnitude. At x = 1 with low pass and q 0.707
        /// the gain is 0.707. Results are clamped to 0.25..1.15, and selecting no band gives 0.
        /// </summary>
        internal static double expressiveFilterGain(Memory m, double hz, int mode)
        {
            int bands = mode >> 4 & 7;
            if (bands == 0) return 0;
            double cutoff = Math.Max(1, m.sid.filterFrequency()), x = Math.Max(0, hz) / cutoff;
            double q = .707 + ((m.ram[0xD417] & 255) >> 4) * .07;
            double magnitude = Math.Sqrt(Math.Pow(1 - x * x, 2) + Math.Pow(x / q, 2));
            double gain = 0;
            if ((bands & 1) != 0) gain += 1;
            if ((bands & 2) != 0) gain += x / q;
            if ((bands & 4) != 0) gain += x * x;
            return Math.Max(.25, Math.Min(1.15, gain / Math.Max(.001, magnitude)));
        }

        /// <summary>
        /// Maps a filter cutoff on a log scale from 180 Hz (period 31) to 4000 Hz (period 1) as
        /// 31^(1−x). The geometric middle, about 849 Hz, gives √31 ≈ 5.6, rounded to 6. Below 180
        /// Hz the period stays 31.
        /// </summary>
        internal static int filteredNoisePeriod(double filterHz)
        {
            double x = Math.Log(Math.Max(180.0, filterHz) / 180.0) / Math.Log(4000.0 / 180.0);
            return Math.Max(1, Math.Min(31, (int)JMath.Round(31.0 * Math.Exp(-Math.Max(0, x) * Math.Log(31.0)))));
        }

        /// <summary>
        /// SID-like mapping. It works like map, but amplitude also weighs waveform loudness, filter
        /// routing and, in Expressive, the filter response, and is quantised with ayVolume.
        /// </summary>
        internal static byte[] mapSid(Memory m)
        {
            byte[] f = new byte[11];
            int enable = 0xB8, noisePeriod = 0x1F, noisePeak = -1;
            // The low bits of $D417 route voices into the filter; $D418 holds the master volume,
            // the filter bands and bit 7, which turns voice 3 off.
            int filter = m.ram[0xD417] & 7, mode = m.ram[0xD418] & 255;
            for (int v = 0; v < 3; v++)
            {
                int base_ = 0xD400 + 7 * v, control = m.ram[base_ + 4] & 255;
                int pulse = (m.ram[base_ + 2] & 255) | ((m.ram[base_ + 3] & 15) << 8);
                double frequency = (m.ram[base_] & 255 | (m.ram[base_ + 1] & 255) << 8) * (double)m.clock / 16777216.0;
                int period = frequency == 0 ? 0xFFF : Math.Max(1, Math.Min(0xFFF, (int)JMath.Round(62500.0 / frequency)));
                int sidEnvelope = m.envelope(v);
                double wave = m.expressive ? expressiveWaveGain(control, pulse) : waveGain(control, pulse);
                // Filtered pure noise is judged at the cutoff frequency; other waveforms at their
                // own pitch.
                if (m.expressive && (filter & 1 << v) != 0 && wave > 0)
                    wave *= expressiveFilterGain(m, (control & 0xF0) == 0x80 ? m.sid.filterFrequency() : frequency, mode);
                // A routed voice with no band selected is silent; an unrouted voice 3 is silent
                // when bit 7 of $D418 is set.
                if ((filter & 1 << v) != 0) { if ((mode >> 4 & 7) == 0) wave = 0; }
                else if (v == 2 && (mode & 0x80) != 0) wave = 0;
                int amp = ayVolume(sidEnvelope / 255.0 * (mode & 15) / 15.0 * wave);
                // Pure noise through a low or band pass with a resonance nibble of at least 8 (6
                // in Expressive) counts as filtered noise and takes its noise period from the
                // cutoff.
                bool filteredNoise = (control & 0xF0) == 0x80 && (filter & 1 << v) != 0
                    && (mode & 0x30) != 0 && (m.ram[0xD417] & 0xff) >> 4 >= (m.expressive ? 6 : 8);
                // In Noise Gate such noise also keeps the tone on, pitched at the cutoff.
                bool liveNoise = filteredNoise && m.noiseGate;
                if (liveNoise) period = Math.Max(1, Math.Min(0xFFF, (int)JMath.Round(62500.0 / m.sid.filterFrequency())));
                if ((control & 0x70) == 0 && !liveNoise) enable |= 1 << v;
                if ((control & 0x80) != 0)
                {
                    enable &= ~(8 << v);
                    if (amp > noisePeak) {
                        noisePeak = amp;
                        // Unfiltered noise uses 62500 / (32 × frequency), half of map's period for
                        // the same frequency.
                        noisePeriod = filteredNoise ? filteredNoisePeriod(m.sid.filterFrequency())
                            : frequency == 0 ? 31 : Math.Max(1, Math.Min(31, (int)JMath.Round(62500.0 / (frequency * 32.0))));
                    }
                }
                f[v * 2] = (byte)period;
                f[v * 2 + 1] = (byte)(period >> 8);
                f[8 + v] = (byte)amp;
            }
            f[6] = (byte)noisePeriod;
            f[7] = (byte)enable;
            return f;
        }

        /// <summary>
        /// Reshapes frames in place for the Metal profile. A tone voice with period 80..1600 gets
        /// +3 volume for two frames after an attack and +1 for four more, then −2 for period 180 or
        /// more, otherwise −1, all within 1..15. An attack needs amplitude 4 or more after silence,
        /// or, once six frames into a note, a pitch move beyond max(4, period/12) or a rise of 3
        /// steps. Example: period 200 at 10 gives 13, 13, 11, 11, 11, 11, then 8.
        /// </summary>
        internal static void metal(byte[] f)
        {
            int[] held = new int[3], heldAmp = new int[3];
            // Ages start high so that nothing counts as a recent attack at the beginning.
            int[] age = { 100, 100, 100 };
            for (int p = 0; p < f.Length; p += 11)
            {
                int mixer = f[p + 7] & 255, noise = 0;
                for (int v = 0; v < 3; v++)
                {
                    int per = (f[p + v * 2] & 255) | ((f[p + v * 2 + 1] & 255) << 8), amp = f[p + 8 + v] & 255;
                    if ((mixer & 1 << v) == 0 && amp > 0 && per >= 80 && per <= 1600)
                    {
                        if (amp >= 4 && (heldAmp[v] == 0 || age[v] >= 6 && (Math.Abs(per - held[v]) > Math.Max(4, held[v] / 12) || amp - heldAmp[v] >= 3))) age[v] = 0;
                        int boost = age[v] < 2 ? 3 : age[v] < 6 ? 1 : per >= 180 ? -2 : -1;
                        f[p + 8 + v] = (byte)Math.Max(1, Math.Min(15, amp + boost));
                        // On an attack frame where all noise was off, noise with period 3 is
                        // switched on for that voice.
                        if (age[v] == 0 && (mixer & 0x38) == 0x38) noise |= 8 << v;
                    }
                    // The unboosted period and amplitude are remembered, so boosts do not feed
                    // back into attack detection.
                    held[v] = per;
                    heldAmp[v] = amp;
                    age[v]++;
                }
                if (noise != 0) { f[p + 6] = 3; f[p + 7] = (byte)(mixer & ~noise); }
            }
        }

        /// <summary>
        /// Encodes frames start..end-1. Each frame writes an 11-bit mask of the bytes that differ
        /// from the previous frame, low byte first, followed by those bytes in order. The first
        /// frame always has all bits set (0x7FF, 13 bytes), an unchanged frame costs 2 bytes, and
        /// an empty range produces nothing.
        /// </summary>
        internal static byte[] delta(byte[] f, int start, int end)
        {
            ByteBuffer o = new ByteBuffer();
            for (int p = start; p < end; p++)
            {
                int mask = 0;
                for (int i = 0; i < 11; i++) if (p == start || f[p * 11 + i] != f[(p - 1) * 11 + i]) mask |= 1 << i;
                o.write(mask);
                o.write(mask >> 8);
                for (int i = 0; i < 11; i++) if ((mask & 1 << i) != 0) o.write(f[p * 11 + i]);
            }
            return o.toByteArray();
        }
        /// <summary>
        /// LZ-style coder. Items come in groups of up to eight behind a flag byte. A set bit marks
        /// a literal byte; a clear bit marks a two-byte match, low byte first, holding (distance −
        /// 1) &lt;&lt; 4 | (length − 3). Lengths are 3..18 and distances 1..4096, so distance 5
        /// with length 10 gives 0x47, 0x00. The last group may hold fewer than eight items.
        /// </summary>
        public static byte[] pack(byte[] d)
        {
            Map<int?, IntDeque> positions = new Map<int?, IntDeque>();
            ByteBuffer compressed = new ByteBuffer();
            int p = 0;
            while (p < d.Length)
            {
                if (Cancellation.Check()) throw new OperationCanceledException();
                ByteBuffer group = new ByteBuffer();
                int flags = 0;
                for (int bit = 0; bit < 8 && p < d.Length; bit++)
                {
                    // Candidates share the key of the next three bytes and are tried newest first.
                    // The search stops at 4096 bytes back or at a full 18-byte match. A match may
                    // run past p into the bytes it is copying.
                    int best = 0, distance = 0, hash = key(d, p);
                    IntDeque q0 = positions.get(hash);
                    if (q0 != null)
                        foreach (int q in q0.Reverse())
                        {
                            if (p - q > 4096) break;
                            int n = 0;
                            while (n < 18 && p + n < d.Length && d[q + n] == d[p + n]) n++;
                            if (n > best) { best = n; distance = p - q; }
                            if (best == 18) break;
                        }
                    // Matches shorter than three bytes are emitted as a literal.
                    int length = best >= 3 ? best : 1;
                    if (length == 1) { flags |= 1 << bit; group.write(d[p]); }
                    else { int token = ((distance - 1) << 4) | (length - 3); group.write(token); group.write(token >> 8); }
                    // Every consumed position is indexed, and each chain is capped at 96 positions
                    // within 4096 bytes, which bounds the search time.
                    for (int i = p; i < p + length; i++)
                    {
                        int slot = key(d, i);
                        IntDeque q = positions.get(slot);
                        if (q == null) { q = new IntDeque(); positions.put(slot, q); }
                        q.add(i);
                        while (!q.isEmpty() && (i - q.peek() > 4096 || q.size() > 96))
                            q.remove();
                    }
                    p += length;
                }
                compressed.write(flags);
                byte[] gd = group.toByteArray();
                compressed.write(gd, 0, gd.Length);
            }
            return compressed.toByteArray();
        }

        /// <summary>
        /// Packs three bytes into a 24-bit key. The last two positions get a unique negative key,
        /// so they never find candidates.
        /// </summary>
        internal static int key(byte[] d, int p)
        {
            return p + 2 < d.Length ? (d[p] & 255) << 16 | (d[p + 1] & 255) << 8 | d[p + 2] & 255 : -p - 1;
        }
    }
}

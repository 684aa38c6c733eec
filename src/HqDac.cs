/*
 * Runs a SID tune through the 6502 and SID emulation, collects every stereo audio sample through a
 * callback and resamples it with a windowed-sinc filter to RATE. The capture is then centred if
 * only one side carries sound, and each sample pair is reduced to one byte of two 4-bit DAC level
 * indices. capture() returns this as a Conversion.Result with hq and packed set. export() writes
 * the bytes as 16 KB AMSDOS sample files, together with an assembled player, a BASIC loader that
 * pages banks in through the bankPort table, and a README.
 */
using System;
using System.Linq;
using System.Text;
using Sid2Cpc;

namespace Sid2Cpc {
    // Captures the SID as 44.1-kHz stereo PCM, resamples it, reduces it to
    // 4 bits per AY output in 16 KB banks and exports a self-contained
    // AMSDOS .BIN folder.
    internal class HqDac {
        internal const string PROFILE = "HQ DAC (4 MB, stereo)";

        /// <summary>
        /// Upper bound on stored bytes, since each output sample takes one byte.
        /// </summary>
        internal const int CAPACITY = 4194304;

        internal const double RATE = 13513.513513513513;

        /// <summary>
        /// Collects stereo input one sample at a time and writes filtered output into preallocated
        /// left and right arrays until they are full. The 128-entry ring keeps the recent input,
        /// next is the input position of the next output sample, and report records size at the
        /// last progress callback.
        /// </summary>
        internal class StereoResampler {
            internal double[] left;
            internal double[] right;
            internal double[][] ring = new double[][] { new double[128], new double[128] };
            internal long input;
            internal int size;
            internal int report;
            internal double next;

            internal StereoResampler(int count) { left = new double[count]; right = new double[count]; }
            internal bool full() { return size == left.Length; }
            internal void add(double l, double r) {
                // Once full, further input is dropped, so the capture loop ends exactly at
                // capacity.
                if (full()) return;
                ring[0][(int)(input & 127)] = l; ring[1][(int)(input & 127)] = r;
                long position = input++;
                // An output sample is produced only when 24 input samples beyond its position have
                // arrived, so the kernel's right half is present. One input can emit several
                // outputs while catching up.
                while (!full() && position >= next + 24) {
                    // Hann-windowed sinc low-pass over 24 input samples on
                    // either side of the output position.
                    double cut = 0.14095728381442668, sum = 0, sumLeft = 0, sumRight = 0;
                    int first = (int) Math.Floor(next);
                    for (int n = first - 24; n <= first + 24; n++) {
                        double x = n - next;
                        if (Math.Abs(x) > 24) continue;
                        double u = 2 * cut * x, h = (Math.Abs(u) < 1e-10 ? 1 : Math.Sin(Math.PI * u) / (Math.PI * u))
                            * (0.5 + 0.5 * Math.Cos(Math.PI * x / 24));
                        sum += h;
                        // Taps before the start or older than the ring's 128 entries add no data
                        // but still count in sum, so near the start the output is scaled down.
                        if (n >= 0 && position - n < 128) { sumLeft += ring[0][n & 127] * h; sumRight += ring[1][n & 127] * h; }
                    }
                    left[size] = sumLeft / sum; right[size] = sumRight / sum;
                    size++;
                    // next is recomputed from size rather than accumulated, so rounding errors do
                    // not build up.
                    next = size * 44100d / RATE;
                }
            }
            internal bool centerSingleSide(Action<string> log) {
                if (size < 2) return false;
                double sl = 0, sr = 0, pl = 0, pr = 0;
                for (int n = 0; n < size; n++) { if ((n & 4095) == 0 && Cancellation.Check()) throw new OperationCanceledException(); sl += left[n]; sr += right[n]; pl += left[n] * left[n]; pr += right[n] * right[n]; }
                // Sums and sums of squares give size × variance per side (pl − sl²/size). The
                // clamp at 0 absorbs rounding below zero.
                double vl = Math.Max(0, pl - sl * sl / size), vr = Math.Max(0, pr - sr * sr / size), hi = Math.Max(vl, vr), lo = Math.Min(vl, vr);
                // Only a capture whose quieter side is practically silent
                // compared to the louder side is routed to the center.
                if (hi < size || lo > hi * 1e-8) return false;
                bool useLeft = vl > vr;
                // The louder side is copied to both sides, so every packed byte has equal nibbles.
                for (int n = 0; n < size; n++) { if ((n & 4095) == 0 && Cancellation.Check()) throw new OperationCanceledException(); double centered = useLeft ? left[n] : right[n]; left[n] = right[n] = centered; }
                log("Only " + (useLeft ? "left (SID A)" : "right (SID C)") + " carries audio across this capture: routed to center / CPC AY B.");
                return true;
            }
            internal byte[] quantize() {
                // Peak normalisation starts from 1, so near-silent input is never scaled up past
                // unit amplitude.
                double scale = 1;
                for (int n = 0; n < size; n++) { if ((n & 4095) == 0) Cancellation.Throw(); scale = Math.Max(scale, Math.Max(Math.Abs(left[n]), Math.Abs(right[n]))); }
                byte[] value = new byte[size];
                // Left goes to the low nibble and right to the high nibble of each byte.
                for (int n = 0; n < size; n++) { if ((n & 4095) == 0) Cancellation.Throw(); value[n] = (byte) (level(left[n] / scale) | level(right[n] / scale) << 4); }
                return value;
            }
        }

        internal static Conversion.Result capture(Path path, SIDFile sid, int song,
            int limit, Action<string> log, Action<int> progress) {
            // Subtunes are numbered from 1.
            if (song < 1 || song > sid.getSongs()) throw new System.IO.IOException("Invalid subtune.");
            int second = Conversion.secondAddress(path);
            if (sid.isRSID() && second != 0) throw new System.IO.IOException("Dual-chip RSID is not supported.");
            // Flag bits 2–3 choose between two CPU clock rates; the same test later chooses 60 or
            // 50 calls per second for the play routine.
            int hz = (sid.getFlags() >> 2 & 3) == 2 ? SID.NTSC_CLOCK : SID.PAL_CLOCK;
            // RSID files run on their own machine. Other files get plain memory with the data
            // copied in and init called with A = song − 1.
            Conversion.Memory memory = sid.isRSID() ? new RsidMachine(sid, hz, song) : new Conversion.Memory(hz, (sid.getFlags() >> 4 & 3) != 1);
            memory.stereo((sid.getFlags() >> 4 & 3) != 1);
            if (!sid.isRSID()) System.Array.Copy(sid.getData(), 0, memory.ram, sid.getLoadAddress(), sid.getDataLength());
            if (second != 0) {
                memory.second = new Conversion.Memory(hz, (sid.getFlags() >> 6 & 3) != 1);
                memory.secondAddress = second;
                memory.second.stereo((sid.getFlags() >> 6 & 3) != 1);
            }
            MC6502 cpu = sid.isRSID() ? ((RsidMachine) memory).cpu : new MC6502(hz);
            if (!sid.isRSID()) { cpu.setMemoryDevice(memory); cpu.setA(song - 1); cpu.setFlags(0x34); Conversion.call(cpu, memory, sid.getInitAddress() == 0 ? sid.getLoadAddress() : sid.getInitAddress()); }
            int play = sid.getPlayAddress(); bool irq = !sid.isRSID() && play == 0;
            // Without a play address, the handler is taken from the IRQ vector at $FFFE/$FFFF,
            // then from the vector at 788/789. If both are 0, the capture fails.
            if (irq) { play = memory.ram[0xFFFE] & 255 | (memory.ram[0xFFFF] & 255) << 8; if (play == 0) play = memory.ram[788] & 255 | (memory.ram[789] & 255) << 8; if (play == 0) throw new System.IO.IOException("No IRQ handler installed."); }
            // Capacity is the smaller of limit seconds at RATE and the 4 MB limit.
            int capacity = (int) Math.Min(CAPACITY, Math.Floor(limit * RATE));
            StereoResampler sampler = new StereoResampler(capacity);
            memory.audio = (Conversion.Memory state) => {
                double l = state.stereoLeft.sample16(), r = state.stereoRight.sample16();
                // A second chip is averaged with the first on each side, which keeps the mix
                // within a single chip's range.
                if (state.second != null) { l = (l + state.second.stereoLeft.sample16()) * 0.5; r = (r + state.second.stereoRight.sample16()) * 0.5; }
                sampler.add(l, r);
            };
            log(JFormat.Format("HQ stereo %.3f Hz: A + 0.75 B left, 0.75 B + C right; 4-MB RAM folder export.", RATE));
            log("Each sample byte: low nibble left/AY A, high nibble right/AY C; Stereo uses A/C; single-sided captures are centered on B after analysis. Pure D418 digis retain their shared mono signal.");
            if (limit * RATE > CAPACITY) log(JFormat.Format("4-MB capacity limits capture to %.2f seconds.", CAPACITY / RATE));
            // The speed bit is taken per subtune, and subtunes beyond 32 share bit 31.
            bool ciaTiming = (sid.getSpeedFlags() >> System.Math.Min(31, song - 1) & 1) != 0; long clocks = 0;
            while (!sampler.full()) {
                if (Cancellation.Check()) throw new OperationCanceledException();
                if (memory is RsidMachine) ((RsidMachine) memory).step();
                else {
                    // With the speed bit set, the call interval is the CIA timer latch at
                    // $DC04/$DC05 plus 1 clock; otherwise it is the clock rate divided by 50 or
                    // 60. After each call, memory advances by the clocks the play call left
                    // unused, so calls stay one interval apart unless a call runs longer.
                    int interval = ciaTiming ? ((memory.ram[0xDC04] & 255 | (memory.ram[0xDC05] & 255) << 8) + 1) : (int) Math.Round(hz / ((sid.getFlags() >> 2 & 3) == 2 ? 60d : 50d));
                    if (interval < 500) throw new System.IO.IOException("Extreme CIA rate is not supported.");
                    long used = Conversion.invoke(cpu, memory, play, irq); memory.advance((int) Math.Max(0, interval - used)); clocks += Math.Max(interval, used);
                }
                // Progress is reported about once per second of output and scaled to 0–90, leaving
                // the rest for analysis and packing.
                if (sampler.size - sampler.report >= Math.Max(1, (int) RATE)) { sampler.report = sampler.size; progress((int) (Math.Min(90, (sampler.size * 90L / capacity)))); }
            }
            bool center = sampler.centerSingleSide(log);
            byte[] packed = sampler.quantize();
            // frames is left zeroed and sized as 11 register bytes per 50 Hz frame over the
            // capture length.
            Conversion.Result result = new Conversion.Result { sid = sid, profile = PROFILE, hq = packed, hqCentered = center, sampleRate = RATE, packed = packed, frames = new byte[(int) Math.Ceiling(packed.Length / RATE * 50d) * 11], sourceHz = RATE };
            log(JFormat.Format("HQ stereo: %.2f seconds, %d packed bytes / %d RAM banks.", packed.Length / RATE, packed.Length, (packed.Length + 0x3fff) / 0x4000));
            progress(100); return result;
        }

        internal static int level(double value) {
            // The value is mapped onto a target around 16383.5, with ±14745 at full scale, and the
            // index of the nearest of the 16 LEVELS is chosen.
            double target = 16383.5 + Math.Max(-1, Math.Min(1, value)) * 14745;
            int best = 0; double score = double.MaxValue;
            for (int n = 0; n < 16; n++) { double d = Math.Abs(SampleDac.LEVELS[n] - target); if (d < score) { score = d; best = n; } }
            return best;
        }

        /// <summary>
        /// Packs a bank index into a 16-bit port word: bits 0–1 of index stay in place, bits 2–4
        /// move up one place and combine with 0xC4, and index &gt;&gt; 5 is subtracted from 127 for
        /// the high byte. Index 0 gives #7FC4, index 5 gives #7FCD and index 32 gives #7EC4.
        /// </summary>
        internal static int bankPort(int index) {
            return (127 - (index >> 5)) << 8 | 0xC4 | ((index & 0x1C) << 1) | (index & 3);
        }

        internal static Path export(Conversion.Result result, Path folder, Action<string> log) {
            if (result.hq == null || result.hq.Length == 0 || result.hq.Length > CAPACITY) throw new System.IO.IOException("HQ sample must fit 4 MB.");
            Files.createDirectories(folder);
            // Example: 20000 bytes give banks = 2, last = 3616 and HQ_LAST_PAIRS = 1808; an odd
            // last count rounds up to a whole pair.
            int banks = (result.hq.Length + 0x3fff) / 0x4000;
            int last = result.hq.Length - (banks - 1) * 0x4000;
            String config = "HQ_BANKS equ " + banks + "\nHQ_LAST_PAIRS equ " + ((last + 1) / 2) + "\nHQ_CHANNELS equ #" + (result.hqCentered ? "0909" : "0a08") + "\n";
            // The assembler inputs go into _source: the player source, the generated constants and
            // a 256-entry table of bankPort words.
            Path scratch = folder.resolve("_source");
            Files.createDirectories(scratch);
            Files.write(scratch.resolve("hq.asm"), Exporter.resource("hq.asm"));
            Files.write(scratch.resolve("hq_config.asm"), TextExtensions.getBytes(config, "UTF-8"));
            StringBuilder ports = new StringBuilder();
            for (int n = 0; n < 256; n++) ports.Append(JFormat.Format("dw #%04x\n", bankPort(n)));
            Files.write(scratch.resolve("hq_banks.asm"), TextExtensions.getBytes(ports.ToString(), "UTF-8"));
            Exporter.assemble(null, scratch, "hq.asm", "program.raw", log);
            // The assembled player is saved with load address #9000, which matches the LOAD and
            // CALL addresses in the loader.
            Files.write(folder.resolve("CODE.BIN"), binary("CODE.BIN", Files.readAllBytes(scratch.resolve("program.raw")), 0x9000));
            for (int n = 0; n < banks; n++) {
                // Every bank file is a full 16384 bytes, and the tail of the last bank is filled
                // with #99. HQ_LAST_PAIRS gives the player the real length.
                byte[] data = new byte[0x4000]; Arrays.fill(data, (byte) 0x99);
                System.Array.Copy(result.hq, n * 0x4000, data, 0, System.Math.Min(0x4000, result.hq.Length - n * 0x4000));
                String name = JFormat.Format("SAMP%03d.BIN", n); Files.write(folder.resolve(name), binary(name, data, 0x4000));
            }
            // The loader calls #9003 with each bank number before loading that bank's file at
            // #4000. It then calls #9000 again and plays with #9006; Space replays without
            // reloading.
            String disc = "10 MEMORY &3FFF:MODE 1:PRINT\"SID2CPC HQ STEREO / 4MB RAM\"\r\n11 LOCATE 1,23:PRINT\"By BrivoTec\"\r\n12 LOCATE 1,24:PRINT\"For fenveLia Wild Compo\"\r\n13 LOCATE 1,2\r\n20 LOAD\"CODE.BIN\",&9000:CALL &9000\r\n30 FOR k=0 TO " + (banks - 1) + "\r\n40 CALL &9003,k\r\n50 a$=\"SAMP\"+RIGHT$(\"000\"+MID$(STR$(k),2),3)+\".BIN\"\r\n60 LOAD a$,&4000:LOCATE 1,2:PRINT\"Loaded bank\";k\r\n70 NEXT k:CALL &9000\r\n80 LOCATE 1,3:PRINT\"Playing - ESC stops between banks\":CALL &9006\r\n90 LOCATE 1,4:PRINT\"SPACE: replay / ESC: finish\"\r\n100 a$=INKEY$:IF a$=CHR$(27) THEN END\r\n110 IF a$=\" \" THEN GOTO 80 ELSE GOTO 100\r\n";
            Files.write(folder.resolve("DISC.BAS"), TextExtensions.getBytes(disc, "US-ASCII"));
            Files.write(folder.resolve("README.txt"), TextExtensions.getBytes("SID2CPC HQ stereo\n" + result.sid.getTitle() + " / " + result.sid.getAuthor() + "\nStart RUN\"DISC\" on a CPC/Plus with enough Dk'tronics-compatible expansion RAM (up to 4 MB + 64K base).\nKeep all files together on mass storage (e.g. M4/Symbiface/emu directory). This is not a 180K floppy image.\nRouting: " + (result.hqCentered ? "centered mono on AY B (A/C silent)" : "stereo on AY A/C (B silent)") + ".\nEach SAMP file: 128-byte AMSDOS header + 16384 RAM bytes. Low nibble: AY A/left. High nibble: AY C/right. Identical nibbles in centered mode feed AY B instead. FF is valid sample data, not an end marker.\nRate: " + RATE + " Hz, samples: " + result.hq.Length + ", banks: " + banks + ". Last bank is length-limited; no padded silence is played.\nEsc is checked between banks (about 1.22 seconds). Returns to BASIC; Space replays without loading again.\nSID panning: A + 0.75B / 0.75B + C, independently filtered. Pure D418 digis remain shared mono.\n4-bit AY levels; HQ means higher sample rate and anti-alias resampling, not 16-bit output.\n", "UTF-8")); log("Exported HQ RAM player folder: " + folder); return folder;
        }

        /// <summary>
        /// Word 26 is overwritten with the origin before the checksum is computed, so the sum of
        /// bytes 0–66, stored as a word at 67, includes the rewritten field.
        /// </summary>
        internal static byte[] binary(String name, byte[] data, int origin) {
            byte[] file = Exporter.amsdos(name, data, origin);
            Exporter.word(file, 26, origin); int checksum = 0;
            for (int n = 0; n < 67; n++) checksum += file[n] & 255;
            Exporter.word(file, 67, checksum); return file;
        }
    }
}

/*
 * Conversion.convert on tiny hand-assembled tunes: the AY profiles, RSID interrupts and the
 * recognised software sample player, dual SID voice choice, the three loop detectors, the error
 * messages, and the Sample DAC capture of a CIA-timed PSID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class ConversionTests
    {
        /// <summary>Concatenates bytes (ints) and byte arrays.</summary>
        static byte[] asm(params object[] parts) => parts.SelectMany(p => p is byte[] b ? b : new[] { (byte)(int)p }).ToArray();
        /// <summary>LDA #value; STA address.</summary>
        static byte[] sta(int value, int address) => asm(0xA9, value, 0x8D, address, address >> 8);
        static string save(byte[] sid)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "conv" + Guid.NewGuid().ToString("N") + ".sid");
            File.WriteAllBytes(path, sid);
            return path;
        }
        static byte[] rsid(byte[] psid) { psid[0] = (byte)'R'; return psid; }
        static Conversion.Result convert(byte[] sid, int seconds, string profile, List<string> log = null, int song = 1, int[] voices = null, bool automatic = false)
        {
            string path = save(sid);
            try { return Conversion.convert((Path)path, song, seconds, profile, voices ?? new[] { 0, 1, 2 }, automatic, s => log?.Add(s), _ => { }); }
            finally { File.Delete(path); }
        }
        static int period(byte[] f, int frame, int ch) => f[frame * 11 + ch * 2] | f[frame * 11 + ch * 2 + 1] << 8;
        static int amp(byte[] f, int frame, int ch) => f[frame * 11 + 8 + ch];
        static int ayPeriod(int register) => (int)Math.Round(62500 / (register * 985248.0 / 16777216));
        /// <summary>Sawtooth (or another control value) at full sustain on voice v of the chip.</summary>
        static byte[] voice(int v, int frequency, int control = 0x21, int chip = 0xD400)
            => asm(sta(frequency & 0xFF, chip + v * 7), sta(frequency >> 8, chip + v * 7 + 1), sta(0xF0, chip + v * 7 + 6), sta(control, chip + v * 7 + 4));


        [Fact]
        public void eachAyProfileHasItsOwnMapping()
        {
            // Pulse 1024 on voice 1, filtered resonant noise on voice 2, sawtooth on voice 3.
            byte[] init = asm(sta(0x1F, 0xD418), sta(0xF2, 0xD417), sta(0x40, 0xD416), sta(0x04, 0xD403),
                voice(0, 7382, 0x41), voice(1, 0x2000, 0x81), voice(2, 0x0E6B), 0x60);
            byte[] sid = TestSid.psid(0x1000, init, new byte[] { 0x60 });
            var frames = new[] { "SID-like", "SID Expressive", "SID Noise Gate", "Original", "Metal" }
                .Select(p => Convert.ToBase64String(convert(sid, 1, p).frames)).ToList();
            Assert.Equal(5, frames.Distinct().Count());
        }

        [Theory]
        [InlineData("cia1", "Original", 15, 50.1)]
        [InlineData("raster", "SID-like", 14, 50.1)]
        [InlineData("nmi", "SID Expressive", 14, 100.2)]
        public void rsidRunsItsOwnInterrupts(string source, string profile, int loudest, double hz)
        {
            // The handler acknowledges its source and raises voice 1's pitch by one step.
            int vector = source == "nmi" ? 0xFFFA : 0xFFFE;
            byte[] setup = source == "cia1" ? asm(sta(0xC7, 0xDC04), sta(0x4C, 0xDC05), sta(0x81, 0xDC0D), sta(0x11, 0xDC0E))
                : source == "nmi" ? asm(sta(0x66, 0xDD04), sta(0x26, 0xDD05), sta(0x81, 0xDD0D), sta(0x11, 0xDD0E))
                : asm(sta(0x1B, 0xD011), sta(0x80, 0xD012), sta(0x01, 0xD01A));
            byte[] ack = source == "cia1" ? asm(0xAD, 0x0D, 0xDC) : source == "nmi" ? asm(0xAD, 0x0D, 0xDD) : sta(0x01, 0xD019);
            byte[] head(int handler) => asm(0x78, 0xA9, 0x35, 0x85, 0x01, sta(handler & 0xFF, vector), sta(handler >> 8, vector + 1),
                sta(0x0F, 0xD418), voice(0, 0x100), setup, 0x58);
            int loop = 0x1000 + head(0).Length;
            byte[] code = asm(head(loop + 3), 0x4C, loop, loop >> 8, 0x48, ack, 0xE6, 0x02, 0xA5, 0x02, 0x8D, 0x01, 0xD4, 0x68, 0x40);
            var r = convert(rsid(TestSid.psid(0x1000, code, null)), 1, profile);
            var periods = Enumerable.Range(0, r.count()).Select(i => period(r.frames, i, 0)).Distinct().Count();
            Assert.True(periods >= 40, periods + " pitches");
            Assert.Equal(loudest, Enumerable.Range(0, r.count()).Max(i => amp(r.frames, i, 0)));
            Assert.InRange(r.sourceHz, hz - 1, hz + 1);
        }

        /// <summary>
        /// An RSID with the four signatures the software sample player is recognised by. Its init
        /// sets channel 1 to instrument 1 (a square wave of 20 bytes and depth 16 at $2000-$2400,
        /// played from $2100) at ratio $8000 of CIA 2's rate 985248 / 99, waits about a third of a
        /// second and sets the stop flag.
        /// </summary>
        [Theory]
        [InlineData("SID-like", 14)]
        [InlineData("Original", 13)]
        public void recognisedSoftwarePlayerGivesItsVoices(string profile, int volume)
        {
            byte[] image = new byte[0x3300 - 0x080D];
            void put(int address, params int[] values) { for (int i = 0; i < values.Length; i++) image[address - 0x080D + i] = (byte)values[i]; }
            byte[] init = asm(0x78, 0xD8, 0xA2, 0xFF, 0x9A, 0xA9, 0x35, 0x85, 0x01, sta(1, 0x18), sta(1, 0x14), sta(0x21, 0x61),
                sta(98, 0xDD04), sta(0, 0xDD05), sta(0x0F, 0xD418), 0xA2, 0x00, 0xA0, 0x00, 0xCA, 0xD0, 0xFD, 0x88, 0xD0, 0xFA,
                sta(0x80, 0x0FC9), 0x4C, 0x00, 0x10);
            init.CopyTo(image, 0);
            put(0x0FD9, 0xA2, 0x03, 0xD6, 0x04, 0x30, 0x0E, 0x4C, 0x93, 0x10);
            put(0x0DAB, 0x85, 0x7F, 0xA4, 0x1C, 0xB9, 0x00, 0xF2, 0x85, 0x5D);
            put(0x1084, 0xC8, 0x94, 0x0C, 0xB1, 0x02, 0xC9, 0xFF);
            put(0x1000, 0x4C, 0x00, 0x10);
            put(0x10BE, 0x80);
            put(0x329D + 1, 0x20); put(0x32DD + 1, 0x24);
            for (int i = 0; i < 0x400; i++) put(0x2000 + i, i % 20 < 10 ? 0x70 : 0x90);
            var r = convert(rsid(TestSid.psid(0x080D, image, null)), 2, profile);
            // Stopped by the flag after about 17 frames; 985248 / 99 / 2 / 20 Hz is AY period 251.
            Assert.InRange(r.count(), 10, 30);
            Assert.Equal(251, period(r.frames, 5, 0));
            Assert.Equal(volume, amp(r.frames, 5, 0));
        }

        [Fact]
        public void dualSidPicksVoicesOfEitherChip()
        {
            // Chip 1 sounds voice 1 only; chip 2 at $D420 sounds voices 4 and 5, voice 6 is silent.
            byte[] init = asm(sta(0x0F, 0xD418), sta(0x0F, 0xD438), voice(0, 0x1000), voice(0, 0x2000, 0x21, 0xD420),
                voice(1, 0x3000, 0x21, 0xD420), voice(2, 0x4000, 0x20, 0xD420), 0x60);
            byte[] sid = TestSid.psid(0x1000, init, new byte[] { 0x60 });
            sid[5] = 3; sid[122] = 0x42;
            byte[] manual = convert(sid, 1, "SID-like", voices: new[] { 3, 4, 5 }).frames;
            Assert.Equal(new[] { 0x2000, 0x3000, 0x4000 }.Select(ayPeriod), Enumerable.Range(0, 3).Select(c => period(manual, 40, c)));
            byte[] auto = convert(sid, 1, "SID-like", voices: new[] { 0, 1, 2 }, automatic: true).frames;
            Assert.Equal(new[] { 0x1000, 0x2000, 0x3000 }.Select(ayPeriod).OrderBy(p => p),
                Enumerable.Range(0, 3).Where(c => amp(auto, 40, c) > 0).Select(c => period(auto, 40, c)).OrderBy(p => p));
        }

        /// <summary>
        /// After 20 intro calls, play counts 1..period into $D401 (voice 1 pitch). A ticker byte, when
        /// on, is incremented every call and stored at ticker: in RAM it hides the state repeat, at
        /// $D402 (pulse, unused by the sawtooth) it also hides the register repeat.
        /// </summary>
        static byte[] looping(int period, int ticker)
        {
            byte[] init = asm(sta(0x0F, 0xD418), voice(0, 0), sta(20, 0xFE), 0x60);
            byte[] play = asm(0xA5, 0xFE, 0xF0, 0x03, 0xC6, 0xFE, 0x60,          // intro: DEC $FE, RTS
                ticker != 0 ? 0xE6 : 0x24, 0xFD, 0xA5, 0xFD, 0x8D, ticker, ticker >> 8, // INC (or BIT) $FD; STA ticker
                0xE6, 0xFB, 0xD0, 0x02, 0xE6, 0xFC, 0xA5, 0xFB, 0x8D, 0x01, 0xD4, // count $FB/$FC, STA $D401
                0xC9, period & 0xFF, 0xD0, 0x0C, 0xA5, 0xFC, 0xC9, period >> 8, 0xD0, 0x06, 0xA9, 0x00, 0x85, 0xFB, 0x85, 0xFC, 0x60);
            return TestSid.psid(0x1000, init, play);
        }

        [Theory]
        [InlineData(150, 0, 10, null)]
        [InlineData(810, 0x0302, 55, "Musical loop ")]
        [InlineData(810, 0xD402, 50, "Musical AY loop ")]
        public void loopIsFoundAndSplitsThePackedMusic(int period, int ticker, int seconds, string message)
        {
            var log = new List<string>();
            var r = convert(looping(period, ticker), seconds, "Original", log);
            // The loop starts after the intro and spans one period (the AY search allows 40 ms).
            Assert.InRange(r.loop, 20, 100);
            Assert.InRange(r.count() - r.loop, period - 2, period);
            if (message == null) Assert.DoesNotContain(log, l => l.StartsWith("Musical") || l.StartsWith("No confirmed"));
            else Assert.Contains(log, l => l.StartsWith(message));
            byte[] intro = Conversion.pack(Conversion.delta(r.frames, 0, r.loop)), loop = Conversion.pack(Conversion.delta(r.frames, r.loop, r.count()));
            Assert.Equal(intro.Length, r.introBytes);
            Assert.Equal(intro.Concat(loop), r.packed);
        }

        [Theory]
        [InlineData("text", "Expected a PSID or RSID file.")]
        [InlineData("song", "Invalid subtune.")]
        [InlineData("seconds", "Capture duration must be positive.")]
        [InlineData("voices", "Select three different available SID voices.")]
        [InlineData("basic", "BASIC RSID requires C64 BASIC/KERNAL ROM boot, which is not supported.")]
        [InlineData("dual rsid", "Dual-chip RSID execution is not supported yet.")]
        [InlineData("triple", "Triple-SID is not supported yet.")]
        public void unsupportedInputEndsWithItsMessage(string kind, string message)
        {
            byte[] sid = TestSid.psid(0x1000, new byte[] { 0x60 }, new byte[] { 0x60 }, flags: kind == "basic" ? 2 : 0);
            if (kind == "text") sid = System.Text.Encoding.ASCII.GetBytes(new string('x', 200));
            if (kind == "basic" || kind == "dual rsid") rsid(sid);
            if (kind == "dual rsid" || kind == "triple") { sid[5] = 4; sid[122] = 0x42; sid[123] = (byte)(kind == "triple" ? 0x44 : 0); }
            var e = Record.Exception(() => convert(sid, kind == "seconds" ? 0 : 1, "SID-like", song: kind == "song" ? 2 : 1,
                voices: kind == "voices" ? new[] { 1, 2, 3 } : null));
            Assert.Equal(message, e?.Message);
        }

        [Fact]
        public void commandLineExitsOneWithTheMessage()
        {
            byte[] sid = TestSid.psid(0x1000, new byte[] { 0x60 }, new byte[] { 0x60 });
            string exe = typeof(Conversion).Assembly.Location, path = save(sid);
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--convert \"" + path + "\" 2 1 SID-like \"" + path + ".cpr\"")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(start))
            {
                string error = p.StandardError.ReadToEnd(); p.WaitForExit(); File.Delete(path);
                Assert.Equal(1, p.ExitCode);
                Assert.Contains("Invalid subtune.", error);
            }
        }

        /// <summary>
        /// CIA-timed PSID (speed bit set) whose 30th play call gates a sawtooth on, so the sound
        /// starts 30 calls into the 8 kHz capture. The timer is programmed on CIA 1 only (100.2 Hz)
        /// or left at the preset latch (60 Hz).
        /// </summary>
        [Theory]
        [InlineData(true, 100.2)]
        [InlineData(false, 60.0)]
        public void sampleDacRunsCiaTimedPsidAtItsRate(bool programmed, double hz)
        {
            byte[] init = asm(programmed ? asm(sta(0x66, 0xDC04), sta(0x26, 0xDC05)) : new byte[0], sta(30, 0xFB), sta(0x0F, 0xD418),
                voice(0, 0x4000, 0x20), 0x60);
            byte[] play = asm(0xC6, 0xFB, 0xD0, 0x05, sta(0x21, 0xD404), 0x60);
            var r = convert(TestSid.psid(0x1000, init, play, speed: 1), 1, "Sample DAC (8 kHz, mono)");
            // The 30th call comes 29 intervals after the first (at 50 Hz it would be sample 4640).
            int start = Enumerable.Range(0, 8000).First(i => r.dac[i] != r.dac[0]);
            Assert.InRange(start, 8000 * 28.5 / hz, 8000 * 29.5 / hz);
        }
    }
}

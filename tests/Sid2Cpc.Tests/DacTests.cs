/*
 * The two sample players through a real capture of a one-voice PSID: the HQ DAC folder (assembled
 * hq.asm as CODE.BIN at #9000, SAMP files, DISC.BAS), the Sample DAC cartridge (sample.asm with both
 * of SampleDac's patches) and the Sample DAC's refusal of a disk image.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class DacTests : IDisposable
    {
        readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dactest-" + Guid.NewGuid().ToString("N"));

        public DacTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// A PSID at $1000 whose init starts a sawtooth on voice 1 and whose play raises its pitch.
        /// </summary>
        string psid()
        {
            byte[] init = { 0xA9, 0x0F, 0x8D, 0x18, 0xD4, 0xA9, 0xF0, 0x8D, 0x06, 0xD4, 0xA9, 0x21, 0x8D, 0x04, 0xD4, 0x60 };
            byte[] play = { 0xEE, 0x01, 0xD4, 0x60 };
            string file = System.IO.Path.Combine(dir, "tune.sid");
            File.WriteAllBytes(file, TestSid.psid(0x1000, init, play, flags: 0x14, title: "DAC TEST"));
            return file;
        }

        Conversion.Result capture(string profile) => Conversion.convert(psid(), 1, 1, profile, _ => { }, _ => { });

        [Fact]
        public void hqFolderHoldsTheAssembledPlayerTheBanksAndTheLoader()
        {
            string folder = System.IO.Path.Combine(dir, "hq");
            var result = capture(HqDac.PROFILE);
            Exporter.exportFiles(result, folder, _ => { });
            byte[] code = File.ReadAllBytes(System.IO.Path.Combine(folder, "CODE.BIN"));
            byte[] raw = File.ReadAllBytes(System.IO.Path.Combine(folder, "_source", "program.raw"));
            // AMSDOS header: load address #9000, then the player, which starts with its three jumps.
            Assert.Equal(0x9000, code[21] | code[22] << 8);
            Assert.Equal(raw, code.Skip(128).ToArray());
            Assert.Equal(new byte[] { 0xC3, 0xC3, 0xC3 }, new[] { raw[0], raw[3], raw[6] });
            int banks = (result.hq.Length + 16383) / 16384;
            for (int k = 0; k < banks; k++)
                Assert.Equal(128 + 16384, new FileInfo(System.IO.Path.Combine(folder, "SAMP" + k.ToString("000") + ".BIN")).Length);
            Assert.False(File.Exists(System.IO.Path.Combine(folder, "SAMP" + banks.ToString("000") + ".BIN")));
            Assert.Contains("CALL &9006", File.ReadAllText(System.IO.Path.Combine(folder, "DISC.BAS")));
        }

        [Fact]
        public void sampleCartridgeAssemblesThePatchedPlayer()
        {
            string cpr = System.IO.Path.Combine(dir, "s.cpr");
            var result = capture(SampleDac.PROFILE);
            Exporter.export(result, cpr, true, null, _ => { });
            string asm = File.ReadAllText(cpr + "_source/sample.asm");
            // One second is one 16 KB bank: the wrap compare becomes #82 + 1.
            Assert.Equal(16384, result.dac.Length);
            Assert.Contains(" cp #83\n", asm);
            Assert.DoesNotContain("cp #85", asm);
            Assert.Contains("sample:\n ld a,(hl)\n inc hl\n ld e,a\n ld a,9\n call ay\n" + string.Concat(Enumerable.Repeat(" nop\n", 60)) + "sample_end:\n", asm);
            Assert.Contains(" ld a,8\n ld e,0\n call ay\n ld a,10\n ld e,0\n", asm);
            Assert.True(File.Exists(cpr + "_source/program.raw"));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(cpr), 0, 4));
        }

        [Fact]
        public void sampleDacRefusesADisk()
        {
            var result = capture(SampleDac.PROFILE);
            var e = Assert.Throws<IOException>(() => Exporter.export(result, System.IO.Path.Combine(dir, "s.dsk"), false, null, _ => { }));
            Assert.Equal("Sample DAC needs a Plus/GX4000 CPR cartridge. Select CPR instead of DSK.", e.Message);
        }
    }
}

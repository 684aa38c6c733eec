/*
 * Exporter.export on a real conversion of a small PSID: both image kinds assemble, the disk's
 * directory and AMSDOS headers match what MUSIC.BAS loads, the cartridge's chunks hold boot and
 * program, screen and music, and every patch of the player template changed the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Sid2Cpc.Tests
{
    /// <summary>
    /// Every test converts the same small PSID into its own temporary folder and reads the image or
    /// the exported sources back byte by byte, so the checks follow the exact DSK, CPR and AMSDOS
    /// layouts.
    /// </summary>
    public class ExporterTests
    {
        /// <summary>
        /// Voice 1 sawtooth notes, one every 8 frames: 4 intro notes, then 8 notes repeated.
        /// </summary>
        internal static Conversion.Result convert(string dir)
        {
            // Sets volume 15 and voice 1's envelope, then seeds the frame counter at $FB with 1,
            // so the first play call already starts a note, and the note index at $FC with 0.
            byte[] init = { 0xA9, 0x0F, 0x8D, 0x18, 0xD4, 0xA9, 0x09, 0x8D, 0x05, 0xD4, 0xA9, 0x00, 0x8D, 0x06, 0xD4,
                0xA9, 0x01, 0x85, 0xFB, 0xA9, 0x00, 0x85, 0xFC, 0x60 };
            // Play is 42 bytes, and its two 12-byte tables follow it: low frequency bytes, then
            // high ones at table + 12. The address holds only if play sits right after init at
            // $1000.
            int table = 0x1000 + init.Length + 42;
            // Each call decrements $FB and returns until it reaches 0. Then it reloads 8, writes
            // the frequency for index X, regates the sawtooth ($20 then $21) and steps X, wrapping
            // 12 back to 4, so notes 0-3 play once and notes 4-11 repeat.
            byte[] play = { 0xC6, 0xFB, 0xD0, 0x25, 0xA9, 0x08, 0x85, 0xFB, 0xA6, 0xFC,
                0xBD, (byte)table, (byte)(table >> 8), 0x8D, 0x00, 0xD4, 0xBD, (byte)(table + 12), (byte)(table >> 8), 0x8D, 0x01, 0xD4,
                0xA9, 0x20, 0x8D, 0x04, 0xD4, 0xA9, 0x21, 0x8D, 0x04, 0xD4, 0xE8, 0xE0, 0x0C, 0xD0, 0x02, 0xA2, 0x04, 0x86, 0xFC, 0x60,
                0x00, 0x80, 0x00, 0x80, 0x00, 0x80, 0x00, 0x80, 0x00, 0x80, 0x00, 0x80,
                0x11, 0x13, 0x15, 0x16, 0x19, 0x1C, 0x1F, 0x22, 0x19, 0x16, 0x13, 0x11 };
            string sid = System.IO.Path.Combine(dir, "tune.sid");
            File.WriteAllBytes(sid, TestSid.psid(0x1000, init, play, title: "Exporter's Test Tune", author: "A. Tester"));
            return Conversion.convert((Path)sid, 1, 20, "SID-like", _ => { }, _ => { });
        }

        static string temp() { string d = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "exp" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Line ends become \n so that multi-line patterns match whatever line ends the files were
        /// written with.
        /// </summary>
        static string read(string path) => File.ReadAllText(path).Replace("\r\n", "\n");

        [Fact]
        public void diskHoldsTheFilesWhereMusicBasLoadsThem()
        {
            string dir = temp(), output = System.IO.Path.Combine(dir, "out.dsk");
            var r = convert(dir);
            Exporter.export(r, (Path)output, false, null, _ => { });
            Assert.True(File.Exists(output + "_source/program.raw"));
            // The DSK layout read here is a 256-byte disk header, then 40 tracks of 4864 bytes.
            // Each track is a 256-byte header, with 8 bytes per sector entry from offset 24, and
            // then 9 sectors of 512 bytes. IDs start at #C1, so ID #C3 on track 2 lands at
            // (2*9+2)*512 = 10240.
            byte[] dsk = File.ReadAllBytes(output), img = new byte[180 * 1024];
            // Undo the sector interleave: each stored sector goes to its logical place by ID.
            for (int t = 0; t < 40; t++)
                for (int k = 0; k < 9; k++)
                    Array.Copy(dsk, 256 + t * 4864 + 256 + k * 512, img, (t * 9 + dsk[256 + t * 4864 + 24 + k * 8 + 2] - 0xC1) * 512, 512);
            // Entries are 32 bytes from the start of the image, and #E5 ends the scan. Bytes 16-31
            // list 1 KB block numbers up to the first 0, and a repeated name appends its blocks,
            // so a file spread over several entries comes out whole but padded to full blocks.
            var files = new Dictionary<string, List<byte>>();
            for (int e = 0; e < 64 && img[e * 32] != 0xE5; e++)
            {
                string name = Encoding.ASCII.GetString(img, e * 32 + 1, 8) + "." + Encoding.ASCII.GetString(img.Skip(e * 32 + 9).Take(3).Select(b => (byte)(b & 0x7F)).ToArray());
                if (!files.ContainsKey(name)) files[name] = new List<byte>();
                for (int j = 16; j < 32 && img[e * 32 + j] != 0; j++) files[name].AddRange(img.Skip(img[e * 32 + j] * 1024).Take(1024));
            }
            string bas = Encoding.ASCII.GetString(files["MUSIC   .BAS"].ToArray());
            // Each file must exist under the address MUSIC.BAS loads it to, and a missing MUS file
            // makes the dictionary lookup throw.
            var loads = new[] { ("DEMO", 0x2000), ("SCREEN", 0xC000), ("MUS0", 0x4000), ("MUS1", 0x4000), ("MUS2", 0x4000), ("MUS3", 0x4000) };
            foreach (var (name, load) in loads)
            {
                byte[] f = files[name.PadRight(8) + ".BIN"].ToArray();
                Assert.Contains("LOAD\"" + name + ".BIN\",&" + load.ToString("X4"), bas);
                // The AMSDOS header holds the name and extension, without the dot, in bytes 1-11
                // and the little-endian load address in bytes 21-22.
                Assert.Equal(name.PadRight(8) + "BIN", Encoding.ASCII.GetString(f, 1, 11));
                Assert.Equal(load, f[21] | f[22] << 8);
            }
            Assert.Contains("CALL &2000", bas);
            // Past its 128-byte header, the first music file must hold the first 16 KB of the
            // packed music; block padding beyond the packed length is ignored.
            byte[] mus = files["MUS0    .BIN"].Skip(128).Take(r.packed.Length).ToArray();
            Assert.Equal(r.packed.Take(16384), mus);
        }

        [Fact]
        public void cartridgeChunksHoldBootProgramScreenAndMusic()
        {
            string dir = temp(), output = System.IO.Path.Combine(dir, "out.cpr");
            var r = convert(dir);
            Exporter.export(r, (Path)output, true, null, _ => { });
            byte[] cpr = File.ReadAllBytes(output), program = File.ReadAllBytes(output + "_source/program.raw");
            Assert.Equal("RIFF", Encoding.ASCII.GetString(cpr, 0, 4));
            Assert.Equal("AMS!", Encoding.ASCII.GetString(cpr, 8, 4));
            // There are two fixed banks (boot with program, and screen), plus one for each started
            // 16 KB of packed music, so 20000 packed bytes give 2 + 2 = 4.
            int banks = 2 + (r.packed.Length + 16383) / 16384;
            // The file is 12 bytes of RIFF header, then an 8-byte chunk header and 16384 data
            // bytes per bank, which gives the 16392 stride used by chunk().
            Assert.Equal(12 + banks * (8 + 16384), cpr.Length);
            byte[] chunk(int i) { Assert.Equal("cb" + i.ToString("D2"), Encoding.ASCII.GetString(cpr, 12 + i * 16392, 4)); return cpr.Skip(12 + i * 16392 + 8).Take(16384).ToArray(); }
            // Bank 0 opens with #F3, the Z80 DI, and carries the assembled program from offset
            // #1000.
            Assert.Equal(0xF3, chunk(0)[0]);
            Assert.Equal(program, chunk(0).Skip(0x1000).Take(program.Length));
            Assert.Equal(Exporter.screen(), chunk(1));
            // The last music bank is compared only up to the packed length, so its padding goes
            // unchecked.
            for (int i = 2; i < banks; i++) Assert.Equal(r.packed.Skip((i - 2) * 16384).Take(16384), chunk(i).Take(Math.Min(16384, r.packed.Length - (i - 2) * 16384)));
        }

        [Fact]
        public void everyPatchChangesTheTemplate()
        {
            string dir = temp(), template = Exporter.text(Exporter.resource("demo.asm")), decoder = Exporter.text(Exporter.resource("decoder.asm"));
            var r = convert(dir);
            foreach (bool cpr in new[] { false, true })
            {
                string output = System.IO.Path.Combine(dir, cpr ? "out.cpr" : "out.dsk");
                Exporter.export(r, (Path)output, cpr, null, _ => { });
                string demo = read(output + "_source/demo.asm"), dec = read(output + "_source/decoder.asm");
                // Each pair: template text, exported text.
                var patches = new List<(string, string)> {
                    ("title: db 'MASTER OF PUPPETS / METAL MIX',0", "title: db 'EXPORTER S TEST TUNE',0"),
                    ("credit: db 'VOLT RIDER - BRIVOTEC',0", "credit: db 'A. TESTER',0"),
                    ("message: db 'SID2CPC PLAYER    ',0", "message: db '    SID2CPC    ...    By BrivoTec"),
                };
                if (cpr) patches.AddRange(new[] {
                    ("ld hl,#4000\n ld (em_source)", "ld hl,#c000\n ld (em_source)"),
                    ("ld a,#c4\n ld (em_bank)", "ld a,#82\n ld (em_bank)"),
                    ("ld b,#7f\n ld c,a\n out (c),c\n call em_get", "ld b,#df\n ld c,a\n out (c),c\n ld bc,#7f85\n out (c),c\n call em_get"),
                    ("ld bc,#7fc0\n out (c),c\n ld hl,registers", "ld bc,#7f8d\n out (c),c\n ld hl,registers") });
                foreach (var (from, to) in patches) { Assert.Contains(from, template); Assert.DoesNotContain(from, demo); Assert.Contains(to, demo); }
                // The decoder is patched only for the cartridge; for the disk, the removal of the
                // old text or the presence of the new text must fail.
                foreach (var (from, to) in new[] { ("#4000", "#c000"), ("ld a,h\n cp #80", "ld a,h\n or l"), ("ld b,#7f", "ld b,#df") })
                {
                    Assert.Contains(from, decoder);
                    Assert.Equal(cpr, !dec.Contains(from) && dec.Contains(to));
                }
            }
        }

        [Fact]
        public void aStringBeforeACharsetKeepsItsOwnCharacters()
        {
            string dir = temp();
            // charset remaps A and B only for strings assembled after it, so the first db stays
            // AB.
            File.WriteAllText(System.IO.Path.Combine(dir, "text.asm"), " org #4000\n db \"AB\"\n charset \"AB\",\"ab\"\n db \"AB\"\n");
            Exporter.assemble(null, (Path)dir, "text.asm", "text.raw", _ => { });
            Assert.Equal("ABab", Encoding.ASCII.GetString(File.ReadAllBytes(System.IO.Path.Combine(dir, "text.raw"))));
        }
    }
}

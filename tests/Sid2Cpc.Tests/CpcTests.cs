/*
 * The exports run on the CPC stand-in in ../shared/cpc (built here with its build.sh): the disk
 * and the cartridge play the frames of music_ay.raw through the loop, the HQ folder and the
 * Sample DAC cartridge write their sample bytes to the AY volume registers at their rates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class CpcTests : IDisposable
    {
        static readonly Lazy<string> CPCRUN = new(() =>
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(System.IO.Path.Combine(root, "Sid2Cpc.csproj"))) root = Directory.GetParent(root).FullName;
            string output = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cpcrun-tests");
            Assert.Equal(0, run("sh", System.IO.Path.Combine(root, "..", "shared", "cpc", "build.sh") + " " + output).code);
            return output;
        });
        readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cpc" + Guid.NewGuid().ToString("N"));

        public CpcTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        static (int code, string text) run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(info);
            string text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, text);
        }

        /// <summary>The AY writes cpcrun logged to one register after the first CALL to the given address.</summary>
        static (long time, int value)[] writes(string log, string output, string call, int register)
        {
            long start = call == null ? 0 : long.Parse(output.Split('\n').First(l => l.StartsWith("CALL " + call)).Split(' ')[3]);
            return File.ReadAllLines(log).Select(l => l.Split(' ')).Where(f => int.Parse(f[1]) == register && long.Parse(f[0]) >= start)
                .Select(f => (long.Parse(f[0]), Convert.ToInt32(f[2], 16))).ToArray();
        }

        [Fact]
        public void diskAndCartridgePlayTheConvertedFramesAndTheirLoop()
        {
            var result = ExporterTests.convert(dir);
            foreach (var kind in new[] { "dsk", "cpr" })
            {
                string image = System.IO.Path.Combine(dir, "out." + kind);
                Exporter.export(result, image, kind == "cpr", null, _ => { });
                var (code, text) = run(CPCRUN.Value, kind + " " + image + " --frames 600 --expect " + image + "_source/music_ay.raw --loop " + result.loop);
                Assert.True(code == 0, text);
                Assert.Contains("frames matched: ", text);
            }
        }

        [Fact]
        public void hqFolderAndSampleCartridgeWriteEverySampleAtTheirRates()
        {
            ExporterTests.convert(dir);
            string sid = System.IO.Path.Combine(dir, "tune.sid"), folder = System.IO.Path.Combine(dir, "hq"), log = System.IO.Path.Combine(dir, "ay.log");
            var hq = Conversion.convert(sid, 1, 2, HqDac.PROFILE, _ => { }, _ => { });
            Exporter.exportFiles(hq, folder, _ => { });
            var (code, text) = run(CPCRUN.Value, "hq " + folder + " --ay-log " + log);
            Assert.True(code == 0 && text.Contains("returned to BASIC"), text);
            // A one-chip tune is centred: both nibbles of each byte go to register 9, low first, and
            // the last write silences it.
            var played = writes(log, text, "#9006", 9);
            int bytes = (played.Length - 1) / 2;
            var banks = Directory.GetFiles(folder, "SAMP*.BIN").OrderBy(f => f).SelectMany(f => File.ReadAllBytes(f).Skip(128));
            Assert.Equal(banks.Take(bytes).SelectMany(b => new[] { b & 15, b >> 4 }), played.Take(bytes * 2).Select(w => w.value));
            Assert.Equal(74, played[2].time - played[0].time);
            Assert.Equal(16384 + 2 * int.Parse(File.ReadAllText(folder + "/_source/hq_config.asm").Split('\n')[1].Split(' ')[2]), bytes);

            var dac = Conversion.convert(sid, 1, 1, SampleDac.PROFILE, _ => { }, _ => { });
            string cpr = System.IO.Path.Combine(dir, "s.cpr");
            Exporter.export(dac, cpr, true, null, _ => { });
            (code, text) = run(CPCRUN.Value, "cpr " + cpr + " --frames 60 --ay-log " + log);
            Assert.True(code == 0, text);
            byte[] sample = File.ReadAllBytes(cpr + "_source/sample.bin");
            var samples = writes(log, text, null, 9).SkipWhile(w => w.value != sample[0]).ToArray();
            // 60 frames hold more than the 8000 bytes of one second: the player wraps to the first bank.
            Assert.Equal(sample.Concat(sample).Take(samples.Length).Select(b => (int)b), samples.Select(w => w.value));
            Assert.Equal(125, samples[101].time - samples[100].time);
        }
    }
}

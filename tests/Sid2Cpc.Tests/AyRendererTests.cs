/*
 * The AY preview's sound: a converted frame played through AyRenderer and its AY_3_8910.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class AyRendererTests
    {
        /// <summary>Left-channel samples of one second of a result holding the single frame.</summary>
        static short[] play(params int[] frame)
        {
            var result = new Conversion.Result { frames = frame.Select(b => (byte)b).ToArray(), loop = 0 };
            var renderer = new AyRenderer(result); var samples = new List<short>();
            for (int n = 0; n < 50; n++) { byte[] pcm = renderer.Next(1f, null); for (int i = 0; i < pcm.Length; i += 4) samples.Add((short)(pcm[i] | pcm[i + 1] << 8)); }
            return samples.Skip(4410).ToArray();
        }

        static int rises(short[] s) { int n = 0; for (int i = 1; i < s.Length; i++) if (s[i - 1] < 0 && s[i] >= 0) n++; return n; }

        [Fact]
        public void tonePeriod142OnChannelASoundsAt440Hertz()
        {
            // 1 MHz / (16 x 142) = 440.1 Hz; the last 0.9 s of the second are counted.
            short[] s = play(142, 0, 0, 0, 0, 0, 0, 0x3e, 15, 0, 0);
            Assert.InRange(rises(s) / 0.9, 430, 450);
        }

        [Fact]
        public void noiseAloneIsNotPeriodic()
        {
            short[] s = play(0, 0, 0, 0, 0, 0, 1, 0x37, 15, 0, 0);
            Assert.True(rises(s) > 1000, "noise sounds");
            // A periodic signal repeats itself at some lag; noise correlates with no shifted copy.
            double best = 0, energy = s.Sum(v => (double)v * v);
            for (int lag = 20; lag < 2000; lag++) { double c = 0; for (int i = 0; i + lag < s.Length; i++) c += (double)s[i] * s[i + lag]; best = Math.Max(best, c / energy); }
            Assert.True(best < 0.5, "correlation " + best);
        }
    }
}

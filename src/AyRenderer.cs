/*
 * Produces one 50 Hz frame of 44.1 kHz 16-bit stereo PCM per Next() call from a conversion result.
 * Three sources are possible: packed HQ nibble samples, an 8 kHz DAC stream, or 11 AY registers
 * per frame clocked through the AY_3_8910 emulator. Every path passes through the same one-pole
 * DC-blocking filter, is clamped, is scaled by gain and reports levels to an optional scope.
 * Afterwards Frame advances and wraps to result.loop.
 */
using System;
using System.Linq;
using Sid2Cpc;

namespace Sid2Cpc {
    // Stateful generator that keeps the 50 Hz frame position explicit so
    // playback can stop/restart cleanly.
    internal sealed class AyRenderer {
        private readonly Conversion.Result result;

        /// <summary>
        /// Fractional AY clocks carried from one output sample to the next.
        /// </summary>
        private double clocks;

        private double lastInput;

        private double lastOutput;

        private double hqLastL;

        private double hqLastR;

        private double hqOutL;

        private double hqOutR;

        /// <summary>
        /// HQ read position counted in 44.1 kHz output samples; it runs independently of Frame.
        /// </summary>
        private long hqPosition;

        private readonly AY_3_8910 ay = new AY_3_8910();

        internal int Frame { get; private set; }

        internal AyRenderer(Conversion.Result result) {
            this.result = result;
        }

        internal byte[] Next(float gain, Action<float, float, float> scope) {
            // The buffer holds 882 samples (44100 / 50) × 2 channels × 2 little-endian bytes =
            // 3528.
            byte[] samples = new byte[3528];
            if (result.dac == null && result.hq == null) {
                for (int register = 0; register < 11; register++) {
                    ay.setRegister(register, result.frames[Frame * 11 + register]);
                }
            }

            for (int index = 0; index < 882; index++) {
                if (result.hq != null) {
                    long p = this.hqPosition++;
                    // The position scales output samples to the source rate without interpolation:
                    // p = 44100 maps to index floor(sampleRate), and indices wrap at the end of
                    // hq.
                    int pos = (int) (p * result.sampleRate / 44100d) % result.hq.Length, b = result.hq[pos];
                    double sl = SampleDac.LEVELS[b & 15], sr = SampleDac.LEVELS[b >> 4];
                    // The filter computes y = x − previous x + 0.995 × previous y, which removes
                    // the constant offset of the unipolar DAC levels, with separate state per
                    // side.
                    double l = sl - hqLastL + 0.995 * hqOutL, r = sr - hqLastR + 0.995 * hqOutR;
                    hqLastL = sl; hqLastR = sr; hqOutL = l; hqOutR = r;
                    if (result.hqCentered) { if (scope != null) scope(0f, (float) (l / 16384), 0f); }
                    else if (scope != null) scope((float) (l / 16384), 0f, (float) (r / 16384));
                    int ol = (int) (Math.Max(-32767, Math.Min(32767, l)) * gain), o = (int) (Math.Max(-32767, Math.Min(32767, r)) * gain);
                    samples[index * 4] = (byte) ol; samples[index * 4 + 1] = (byte) (ol >> 8);
                    samples[index * 4 + 2] = (byte) o; samples[index * 4 + 3] = (byte) (o >> 8);
                    continue;
                }
                // 1,000,000 / 44,100 ≈ 22.68 clocks per sample, so the emulator runs 22 or 23
                // cycles per sample and keeps the remainder in clocks.
                clocks += 1000000.0 / 44100;
                int steps = (int) clocks;
                clocks -= steps;
                for (int step = 0; step < steps; step++) {
                    ay.cycle();
                }
                double gross = (ay.outA + ay.outB + ay.outC) * 70d;
                if (result.dac != null) {
                    // DAC bytes are read at 8 kHz from the absolute sample count. For example,
                    // Frame 1, index 0 gives 882 × 8000 / 44100 = 160.
                    int p = (int) ((Frame * 882L + index) * 8000 / 44100) % result.dac.Length;
                    gross = SampleDac.LEVELS[result.dac[p] & 15];
                }
                double value = gross - lastInput + 0.995 * lastOutput;
                lastInput = gross;
                lastOutput = value;
                if (result.dac != null) {
                    // Match the HQ/emulator convention for digi meters: the
                    // filtered sample is a scope, not silence when B is disabled.
                    if (scope != null) scope(0f, (float) Math.Max(-1, Math.Min(1, value / 16384)), 0f);
                } else if (scope != null) {
                    scope(ay.outA * 70f / 32768f, ay.outB * 70f / 32768f, ay.outC * 70f / 32768f);
                }
                int sample = (int) (((Math.Max(-32767, Math.Min(32767, value)))) * gain);
                for (int channel = 0; channel < 2; channel++) {
                    int offset = index * 4 + channel * 2;
                    samples[offset] = (byte) sample;
                    samples[offset + 1] = (byte) (sample >> 8);
                }
            }

            int next = Frame + 1;
            // Past the last frame, playback resumes at the loop frame instead of stopping.
            Frame = next >= result.count() ? result.loop : next;
            return samples;
        }
    }
}

/*
 * The AY-3-8910 sound chip as the AY preview drives it: registers 0-10 written once per frame, one
 * cycle() per tick of the CPC's 1 MHz AY clock. Each tone channel is a square wave that flips every
 * 8 x period ticks (1 MHz / (16 x period)); the noise is a 17-bit shift register stepped every
 * 16 x noise period ticks. A channel's output is its amplitude's step on Conversion.AY_LEVELS while
 * its enabled sources are high, and 0 otherwise. The envelope generator is not modelled.
 */
namespace Jemu
{
    public class AY_3_8910
    {
        /// <summary>Current output levels of channels A, B and C (0..127).</summary>
        public int outA, outB, outC;
        readonly int[] registers = new int[16], counters = new int[3];
        readonly bool[] tone = new bool[3];
        int noiseCounter, shift = 1;

        public void setRegister(int register, int value)
        {
            registers[register & 15] = value & 0xff;
        }

        public void cycle()
        {
            for (int c = 0; c < 3; c++)
            {
                int period = registers[c * 2] | (registers[c * 2 + 1] & 15) << 8;
                if (++counters[c] >= 8 * System.Math.Max(1, period)) { counters[c] = 0; tone[c] = !tone[c]; }
            }
            if (++noiseCounter >= 16 * System.Math.Max(1, registers[6] & 31))
            {
                noiseCounter = 0;
                shift = shift >> 1 | ((shift ^ shift >> 3) & 1) << 16;
            }
            outA = output(0); outB = output(1); outC = output(2);
        }

        int output(int c)
        {
            int mixer = registers[7];
            bool high = (tone[c] || (mixer >> c & 1) != 0) && ((shift & 1) != 0 || (mixer >> (c + 3) & 1) != 0);
            return high ? Sid2Cpc.Conversion.AY_LEVELS[registers[8 + c] & 15] : 0;
        }
    }
}

/*
 * Looks up a measured 6581 output level for the whole mode/volume byte, so SID.cycle can reproduce
 * volume-register sample playback in the constant-input DAC setup. The four-argument output reads
 * the table only when every envelope is at 0xff. Otherwise it hands the byte and envelopes to
 * SID6581DigiEnvelope.output. All members used are static, so no instance state is involved.
 */
namespace Sid2Cpc
{
    /// <summary>
    /// Measured 6581 output levels for the $D418 mode/volume register,
    /// indexed by the full register byte.
    /// </summary>
    internal class SID6581DigiDac
    {
        /// <summary>
        /// 16 rows of 16: the upper nibble of the register picks the row and the volume nibble
        /// picks the column. Example: 0x1F reads row 1, column 15, giving -14089. Every row starts
        /// at -8469 for volume 0.
        /// </summary>
        internal static int[] LEVEL =
        {
            -8469, -7534, -6626, -5746, -4897, -4083, -3299, -2542, -1809, -1102, -419, 239, 872, 1483, 2071, 2638,
            -8469, -8948, -9411, -9857, -10287, -10701, -11096, -11475, -11843, -12196, -12538, -12869, -13187, -13498, -13798, -14089,
            -8469, -7374, -6307, -5273, -4277, -3320, -2392, -1494, -627, 211, 1020, 1800, 2552, 3275, 3970, 4638,
            -8469, -8699, -8922, -9137, -9345, -9547, -9741, -9930, -10112, -10289, -10459, -10623, -10784, -10938, -11087, -11234,
            -8469, -7643, -6840, -6064, -5313, -4591, -3902, -3237, -2594, -1973, -1374, -799, -241, 294, 812, 1310,
            -8469, -8917, -9348, -9766, -10168, -10555, -10926, -11282, -11627, -11959, -12278, -12587, -12888, -13178, -13458, -13733,
            -8469, -7517, -6593, -5697, -4833, -4005, -3206, -2435, -1688, -968, -273, 396, 1043, 1665, 2264, 2840,
            -8469, -8706, -8933, -9154, -9367, -9572, -9771, -9966, -10151, -10333, -10507, -10677, -10839, -10998, -11150, -11299,
            -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469, -8469,
            -8469, -10026, -11496, -12878, -14185, -15429, -16617, -17758, -18857, -19932, -20978, -21987, -22950, -23862, -24701, -25417,
            -8469, -8204, -7947, -7700, -7461, -7232, -7010, -6797, -6591, -6392, -6202, -6016, -5839, -5668, -5501, -5343,
            -8469, -9512, -10514, -11462, -12362, -13222, -14043, -14833, -15591, -16324, -17030, -17715, -18378, -19026, -19664, -20290,
            -8469, -8523, -8573, -8622, -8669, -8714, -8758, -8802, -8843, -8883, -8922, -8959, -8995, -9031, -9065, -9098,
            -8469, -9739, -10947, -12087, -13168, -14198, -15184, -16128, -17037, -17915, -18765, -19597, -20411, -21203, -21971, -22709,
            -8469, -8284, -8105, -7933, -7766, -7606, -7452, -7303, -7159, -7021, -6888, -6758, -6635, -6514, -6398, -6286,
            -8469, -9387, -10270, -11109, -11906, -12669, -13399, -14099, -14772, -15422, -16049, -16656, -17244, -17814, -18370, -18912
        };

        internal SID6581DigiDac()
        {
        }

        /// <summary>
        /// Masking to one byte keeps any int within the 256 entries.
        /// </summary>
        internal static int output(int modeVolume)
        {
            return LEVEL[modeVolume & 0xff];
        }

        /// <summary>Uses the measured table when all three envelopes are at maximum;
        /// otherwise defers to the envelope-dependent model.</summary>
        internal static int output(int modeVolume, int e1, int e2, int e3)
        {
            // All three envelopes must be exactly 0xff; a single voice below full sends the call
            // elsewhere.
            if (e1 == 0xff && e2 == 0xff && e3 == 0xff)
                return output(modeVolume);
            return SID6581DigiEnvelope.output(modeVolume, e1, e2, e3);
        }
    }
}

namespace Sid2Cpc
{
    /// <summary>
    /// The constant-input DAC level when not every envelope is full. The three voices feed the
    /// level in proportion to their envelopes, so it runs from the measured table level at three
    /// full envelopes to the level of the volume nibble alone (mode bits clear, row 0 of the table)
    /// when all three are 0. Example: volume 15 with filter mode 1 and envelopes 0xff, 0xff, 0
    /// gives -14089 + (2638 + 14089) / 3 = -8513.
    /// </summary>
    internal static class SID6581DigiEnvelope
    {
        internal static int output(int modeVolume, int e1, int e2, int e3)
        {
            int full = SID6581DigiDac.LEVEL[modeVolume & 0xff], alone = SID6581DigiDac.LEVEL[modeVolume & 0x0f];
            return alone + (full - alone) * ((e1 & 0xff) + (e2 & 0xff) + (e3 & 0xff)) / 765;
        }
    }
}

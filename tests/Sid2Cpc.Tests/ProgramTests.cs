/*
 * The command line's argument check and the 6581 constant-input DAC level with one envelope below
 * full, through the program's own entry point and SID.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class ProgramTests
    {
        static int main(params string[] args) => (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        [Fact]
        public void wrongArgumentsPrintUsageAndExitOne()
        {
            var error = new StringWriter(); var old = Console.Error; Console.SetError(error);
            try { Assert.Equal(1, main("--convert", "x.sid")); } finally { Console.SetError(old); }
            Assert.Contains("Usage: SID2CPC.exe --convert input.sid song seconds", error.ToString());
        }

        /// <summary>
        /// Three 6581 voices held in test mode with pulse on, voices 1 and 2 through a fully open
        /// filter: the constant-input DAC. Gated voices reach envelope 0xff, ungated ones stay at 0.
        /// </summary>
        static int dacLevel(bool g1, bool g2, bool g3)
        {
            var sid = new NativeSID(SID.PAL_CLOCK, false);
            sid.writePort(0x15, 7); sid.writePort(0x16, 0xff); sid.writePort(0x17, 0x03); sid.writePort(0x18, 0x1f);
            bool[] gates = { g1, g2, g3 };
            for (int v = 0; v < 3; v++) { sid.writePort(v * 7 + 5, 0); sid.writePort(v * 7 + 6, 0xf0); sid.writePort(v * 7 + 4, gates[v] ? 0x49 : 0x48); }
            sid.clock(4000); sid.sample16();
            sid.clock(985); return sid.sample16();
        }

        [Fact]
        public void constantInputDacFollowsTheEnvelopes()
        {
            int full = dacLevel(true, true, true), partial = dacLevel(true, true, false), none = dacLevel(false, false, false);
            // The table level -14089 at full envelopes, the volume alone 2638 at none, and a third
            // of the way back from full with one of three envelopes at 0.
            Assert.True(full < partial && partial < none, full + " " + partial + " " + none);
            Assert.InRange((partial - full) / (double)(none - full), 0.28, 0.38);
        }
    }
}

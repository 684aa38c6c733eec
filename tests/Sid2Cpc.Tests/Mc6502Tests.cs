/*
 * The 6502 core through the program's own callers: short routines placed in RAM and run by
 * Conversion.invoke (cycle counts, decimal arithmetic, the RTS and RTI returns) or by RsidMachine
 * (CIA interrupts, an NMI edge and a JAM opcode).
 */
using System;
using System.IO;
using Jemu;
using Xunit;

namespace Sid2Cpc.Tests
{
    public class Mc6502Tests
    {
        /// <summary>Places code at $1000, runs it through invoke and returns the cycles it used.</summary>
        static long invoke(Conversion.Memory m, MC6502 cpu, bool irq, params int[] code)
        {
            for (int i = 0; i < code.Length; i++) m.ram[0x1000 + i] = (byte)code[i];
            return Conversion.invoke(cpu, m, 0x1000, irq);
        }

        static MC6502 cpu(Conversion.Memory m, int flags)
        {
            var c = new MC6502(985248); c.setMemoryDevice(m); c.setFlags(flags); return c;
        }

        [Fact]
        public void pageCrossingReadAndBranchTakeTheirExtraCycles()
        {
            var m = new Conversion.Memory(985248, false);
            m.ram[0x2100] = 1;
            // At $10F8: LDX #$FF (2), LDA $2001,X reading $2100 (4+1), BNE from $10FF to $1100
            // (2+1+1), a skipped byte, then RTS at $1100 (6).
            for (int i = 0; i < 8; i++) m.ram[0x10f8 + i] = (byte)new[] { 0xa2, 0xff, 0xbd, 0x01, 0x20, 0xd0, 0x01, 0x00 }[i];
            m.ram[0x1100] = 0x60;
            Assert.Equal(17, Conversion.invoke(cpu(m, 0x34), m, 0x10f8, false));
        }

        /// <summary>With D and the given carry set, runs LDA #a and ADC or SBC #b; returns A and NV-ZC.</summary>
        static (int, int) bcd(int opcode, int a, int b, bool carry)
        {
            var m = new Conversion.Memory(985248, false);
            var c = cpu(m, carry ? 0x39 : 0x38);
            invoke(m, c, false, 0xa9, a, opcode, b, 0x85, 0x02, 0x60);
            return (m.ram[2], c.getFlags() & 0xc3);
        }

        [Fact]
        public void decimalModeFollowsTheNmosFlags()
        {
            Assert.Equal((0x46, 0x00), bcd(0x69, 0x12, 0x34, false));
            // C set out; Z from the binary sum $9A and N from the unadjusted high digit.
            Assert.Equal((0x00, 0x81), bcd(0x69, 0x99, 0x01, false));
            Assert.Equal((0x05, 0xc1), bcd(0x69, 0x58, 0x46, true));
            Assert.Equal((0x34, 0x01), bcd(0xe9, 0x46, 0x12, true));
            // A borrow clears C; N and Z come from the binary difference $F1.
            Assert.Equal((0x91, 0x80), bcd(0xe9, 0x12, 0x21, true));
            Assert.Equal((0x99, 0x80), bcd(0xe9, 0x00, 0x00, false));
        }

        [Fact]
        public void invokeReturnsThroughRtsAndRti()
        {
            var m = new Conversion.Memory(985248, false);
            var c = cpu(m, 0x30);
            // LDA #1 (2), STA $20 (3), then RTS (6) or RTI (6); RTI restores the status that
            // invoke stacked, so the I flag it set for the handler is clear again.
            Assert.Equal(11, invoke(m, c, false, 0xa9, 0x01, 0x85, 0x20, 0x60));
            Assert.Equal(11, invoke(m, c, true, 0xa9, 0x02, 0x85, 0x20, 0x40));
            Assert.Equal(2, m.ram[0x20]);
            Assert.Equal(0, c.getFlags() & 4);
        }

        /// <summary>An RSID image loaded at $1000 whose init is the code; ROM is banked out.</summary>
        static RsidMachine rsid(params int[] code)
        {
            byte[] b = new byte[0x7c + 2 + code.Length];
            System.Text.Encoding.ASCII.GetBytes("RSID").CopyTo(b, 0);
            b[5] = 2; b[7] = 0x7c; b[10] = 0x10; b[15] = 1; b[17] = 1;
            b[0x7d] = 0x10;
            for (int i = 0; i < code.Length; i++) b[0x7e + i] = (byte)code[i];
            string path = System.IO.Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, b);
                var file = new SIDFile(); file.load(path);
                var machine = new RsidMachine(file, 985248, 1);
                machine.ram[1] = 0x35;
                return machine;
            }
            finally { File.Delete(path); }
        }

        static void run(RsidMachine machine, long cycles) { while (machine.cycles < cycles) machine.step(); }

        [Fact]
        public void ciaIrqWaitsForTheIFlagAndNmiTakesOneEdge()
        {
            // SEI; IRQ vector $1100, NMI vector $1200; CIA 1 and CIA 2 timer A every 65 cycles
            // with both interrupts enabled; DEX/BNE for about 1300 cycles; copy the IRQ count
            // from $21 to $22; CLI; loop. The IRQ handler counts and acknowledges; the NMI handler
            // counts without acknowledging, so CIA 2's line stays high.
            var m = rsid(0x78,
                0xa9, 0x00, 0x8d, 0xfe, 0xff, 0x8d, 0xfa, 0xff, 0xa9, 0x11, 0x8d, 0xff, 0xff, 0xa9, 0x12, 0x8d, 0xfb, 0xff,
                0xa9, 0x40, 0x8d, 0x04, 0xdc, 0x8d, 0x04, 0xdd, 0xa9, 0x00, 0x8d, 0x05, 0xdc, 0x8d, 0x05, 0xdd,
                0xa9, 0x81, 0x8d, 0x0d, 0xdc, 0x8d, 0x0d, 0xdd, 0xa9, 0x11, 0x8d, 0x0e, 0xdc, 0x8d, 0x0e, 0xdd,
                0xa2, 0x00, 0xca, 0xd0, 0xfd, 0xa5, 0x21, 0x85, 0x22, 0x58, 0x4c, 0x3d, 0x10);
            int[] irq = { 0xe6, 0x21, 0xad, 0x0d, 0xdc, 0x40 }, nmi = { 0xe6, 0x23, 0x40 };
            for (int i = 0; i < irq.Length; i++) m.ram[0x1100 + i] = (byte)irq[i];
            for (int i = 0; i < nmi.Length; i++) m.ram[0x1200 + i] = (byte)nmi[i];
            run(m, 10000);
            Assert.Equal(0, m.ram[0x22]);
            Assert.InRange(m.ram[0x21], 100, 140);
            Assert.Equal(1, m.ram[0x23]);
            Assert.Equal(1, m.nmiEdges);
        }

        [Fact]
        public void jamStopsTheCpu()
        {
            var m = rsid(0xea, 0x02, 0xea);
            m.step();
            var e = Assert.Throws<InvalidOperationException>(() => m.step());
            Assert.Equal("RSID CPU stopped making progress.", e.Message);
            Assert.Throws<InvalidOperationException>(() => m.step());
        }
    }
}

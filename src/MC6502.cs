/*
 * The NMOS 6510 that runs a tune's own player code: every documented opcode with its cycle count,
 * decimal-mode ADC and SBC with the NMOS flags, the undocumented opcodes that C64 players use, and
 * the JAM opcodes, which stop it for good. Every opcode, operand, data, stack and vector access
 * goes through the memory device; a cycle device, when set, is clocked once per cycle spent. IRQ
 * is a level input with several sources and NMI an edge, and both are taken between instructions.
 */
using System;

namespace Jemu
{
    /// <summary>
    /// A 6502 core that executes one whole instruction per step and then clocks the cycle device
    /// once for each of its cycles, so an interrupt raised during them is seen by the next step.
    /// </summary>
    public class MC6502
    {
        enum Op
        {
            ADC, AND, ASL, BCC, BCS, BEQ, BIT, BMI, BNE, BPL, BRK, BVC, BVS, CLC, CLD, CLI, CLV, CMP,
            CPX, CPY, DEC, DEX, DEY, EOR, INC, INX, INY, JMP, JSR, LDA, LDX, LDY, LSR, NOP, ORA, PHA,
            PHP, PLA, PLP, ROL, ROR, RTI, RTS, SBC, SEC, SED, SEI, STA, STX, STY, TAX, TAY, TSX, TXA,
            TXS, TYA, ALR, ANC, ANE, ARR, DCP, ISC, JAM, LAS, LAX, LXA, RLA, RRA, SAX, SBX, SHA, SHX,
            SHY, SLO, SRE, TAS
        }
        const int IMP = 0, ACC = 1, IMM = 2, ZP = 3, ZPX = 4, ZPY = 5, ABS = 6, ABX = 7, ABY = 8, IZX = 9, IZY = 10, IND = 11, REL = 12;
        static readonly string[] MODES = { "imp", "acc", "imm", "zp", "zpx", "zpy", "abs", "abx", "aby", "izx", "izy", "ind", "rel" };
        // One row per high nibble: mnemonic, addressing mode and cycles, where + marks an indexed
        // read that takes one more cycle when the index carries into the next page. Branches add
        // their own cycles when taken.
        static readonly string[] TABLE = {
            "BRK imp 7,ORA izx 6,JAM imp 0,SLO izx 8,NOP zp 3,ORA zp 3,ASL zp 5,SLO zp 5,PHP imp 3,ORA imm 2,ASL acc 2,ANC imm 2,NOP abs 4,ORA abs 4,ASL abs 6,SLO abs 6",
            "BPL rel 2,ORA izy 5+,JAM imp 0,SLO izy 8,NOP zpx 4,ORA zpx 4,ASL zpx 6,SLO zpx 6,CLC imp 2,ORA aby 4+,NOP imp 2,SLO aby 7,NOP abx 4+,ORA abx 4+,ASL abx 7,SLO abx 7",
            "JSR abs 6,AND izx 6,JAM imp 0,RLA izx 8,BIT zp 3,AND zp 3,ROL zp 5,RLA zp 5,PLP imp 4,AND imm 2,ROL acc 2,ANC imm 2,BIT abs 4,AND abs 4,ROL abs 6,RLA abs 6",
            "BMI rel 2,AND izy 5+,JAM imp 0,RLA izy 8,NOP zpx 4,AND zpx 4,ROL zpx 6,RLA zpx 6,SEC imp 2,AND aby 4+,NOP imp 2,RLA aby 7,NOP abx 4+,AND abx 4+,ROL abx 7,RLA abx 7",
            "RTI imp 6,EOR izx 6,JAM imp 0,SRE izx 8,NOP zp 3,EOR zp 3,LSR zp 5,SRE zp 5,PHA imp 3,EOR imm 2,LSR acc 2,ALR imm 2,JMP abs 3,EOR abs 4,LSR abs 6,SRE abs 6",
            "BVC rel 2,EOR izy 5+,JAM imp 0,SRE izy 8,NOP zpx 4,EOR zpx 4,LSR zpx 6,SRE zpx 6,CLI imp 2,EOR aby 4+,NOP imp 2,SRE aby 7,NOP abx 4+,EOR abx 4+,LSR abx 7,SRE abx 7",
            "RTS imp 6,ADC izx 6,JAM imp 0,RRA izx 8,NOP zp 3,ADC zp 3,ROR zp 5,RRA zp 5,PLA imp 4,ADC imm 2,ROR acc 2,ARR imm 2,JMP ind 5,ADC abs 4,ROR abs 6,RRA abs 6",
            "BVS rel 2,ADC izy 5+,JAM imp 0,RRA izy 8,NOP zpx 4,ADC zpx 4,ROR zpx 6,RRA zpx 6,SEI imp 2,ADC aby 4+,NOP imp 2,RRA aby 7,NOP abx 4+,ADC abx 4+,ROR abx 7,RRA abx 7",
            "NOP imm 2,STA izx 6,NOP imm 2,SAX izx 6,STY zp 3,STA zp 3,STX zp 3,SAX zp 3,DEY imp 2,NOP imm 2,TXA imp 2,ANE imm 2,STY abs 4,STA abs 4,STX abs 4,SAX abs 4",
            "BCC rel 2,STA izy 6,JAM imp 0,SHA izy 6,STY zpx 4,STA zpx 4,STX zpy 4,SAX zpy 4,TYA imp 2,STA aby 5,TXS imp 2,TAS aby 5,SHY abx 5,STA abx 5,SHX aby 5,SHA aby 5",
            "LDY imm 2,LDA izx 6,LDX imm 2,LAX izx 6,LDY zp 3,LDA zp 3,LDX zp 3,LAX zp 3,TAY imp 2,LDA imm 2,TAX imp 2,LXA imm 2,LDY abs 4,LDA abs 4,LDX abs 4,LAX abs 4",
            "BCS rel 2,LDA izy 5+,JAM imp 0,LAX izy 5+,LDY zpx 4,LDA zpx 4,LDX zpy 4,LAX zpy 4,CLV imp 2,LDA aby 4+,TSX imp 2,LAS aby 4+,LDY abx 4+,LDA abx 4+,LDX aby 4+,LAX aby 4+",
            "CPY imm 2,CMP izx 6,NOP imm 2,DCP izx 8,CPY zp 3,CMP zp 3,DEC zp 5,DCP zp 5,INY imp 2,CMP imm 2,DEX imp 2,SBX imm 2,CPY abs 4,CMP abs 4,DEC abs 6,DCP abs 6",
            "BNE rel 2,CMP izy 5+,JAM imp 0,DCP izy 8,NOP zpx 4,CMP zpx 4,DEC zpx 6,DCP zpx 6,CLD imp 2,CMP aby 4+,NOP imp 2,DCP aby 7,NOP abx 4+,CMP abx 4+,DEC abx 7,DCP abx 7",
            "CPX imm 2,SBC izx 6,NOP imm 2,ISC izx 8,CPX zp 3,SBC zp 3,INC zp 5,ISC zp 5,INX imp 2,SBC imm 2,NOP imp 2,SBC imm 2,CPX abs 4,SBC abs 4,INC abs 6,ISC abs 6",
            "BEQ rel 2,SBC izy 5+,JAM imp 0,ISC izy 8,NOP zpx 4,SBC zpx 4,INC zpx 6,ISC zpx 6,SED imp 2,SBC aby 4+,NOP imp 2,ISC aby 7,NOP abx 4+,SBC abx 4+,INC abx 7,ISC abx 7",
        };
        static readonly Op[] OPS = new Op[256];
        static readonly int[] MODE = new int[256], CYCLES = new int[256];
        static readonly bool[] CROSS = new bool[256];
        static MC6502()
        {
            for (int row = 0; row < 16; row++)
            {
                string[] entries = TABLE[row].Split(',');
                for (int col = 0; col < 16; col++)
                {
                    string[] f = entries[col].Split(' ');
                    int op = row << 4 | col;
                    OPS[op] = (Op)Enum.Parse(typeof(Op), f[0]);
                    MODE[op] = Array.IndexOf(MODES, f[1]);
                    CYCLES[op] = int.Parse(f[2].TrimEnd('+'));
                    CROSS[op] = f[2].EndsWith("+");
                }
            }
        }

        Device memory, clocked;
        int a, x, y, sp, pc, irq, ea, mode;
        bool carry, zero, irqOff, bcd, overflow, negative, nmiLine, nmiPending, jammed;
        long cycles;

        /// <summary>The clock rate is not needed: the core counts cycles and its devices keep time.</summary>
        public MC6502(int clock) { }
        public void setMemoryDevice(Device device) { memory = device; }
        public void setCycleDevice(Device device) { clocked = device; }
        public void setA(int value) { a = value & 255; }
        public void setX(int value) { x = value & 255; }
        public void setY(int value) { y = value & 255; }
        public void setSP(int value) { sp = value & 255; }
        public void setPC(int value) { pc = value & 0xffff; }
        public int getPC() { return pc; }
        public long getCycles() { return cycles; }
        /// <summary>Bits 4 and 5 are not stored; getFlags reports both set, as PHP pushes them.</summary>
        public void setFlags(int p)
        {
            negative = (p & 128) != 0; overflow = (p & 64) != 0; bcd = (p & 8) != 0;
            irqOff = (p & 4) != 0; zero = (p & 2) != 0; carry = (p & 1) != 0;
        }
        public int getFlags()
        {
            return (negative ? 128 : 0) | (overflow ? 64 : 0) | 0x30 | (bcd ? 8 : 0) | (irqOff ? 4 : 0) | (zero ? 2 : 0) | (carry ? 1 : 0);
        }
        /// <summary>The IRQ line is low while any source bit is set.</summary>
        public void setIRQ(int mask) { irq |= mask; }
        public void clearIRQ(int mask) { irq &= ~mask; }
        /// <summary>Only a rising edge requests an NMI; the line must be released before the next.</summary>
        public void triggerNMI() { if (!nmiLine) nmiPending = true; nmiLine = true; }
        public void releaseNMI() { nmiLine = false; }

        /// <summary>
        /// Enters a pending NMI, else a pending unmasked IRQ, else executes one instruction, and
        /// then clocks the cycle device once per cycle used. A jammed CPU does nothing.
        /// </summary>
        public void step()
        {
            if (jammed) return;
            int n;
            if (nmiPending) { nmiPending = false; n = interrupt(0xfffa, false); }
            else if (irq != 0 && !irqOff) n = interrupt(0xfffe, false);
            else n = execute();
            cycles += n;
            if (clocked != null) for (int i = 0; i < n; i++) clocked.cycle();
        }

        int read(int address) { return memory.readByte(address) & 255; }
        void write(int address, int value) { memory.writeByte(address, value & 255); }
        int fetch() { int v = read(pc); pc = (pc + 1) & 0xffff; return v; }
        int fetchWord() { int lo = fetch(); return lo | fetch() << 8; }
        int zeroPageWord(int p) { return read(p) | read((p + 1) & 255) << 8; }
        void push(int value) { write(0x100 | sp, value); sp = (sp - 1) & 255; }
        int pull() { sp = (sp + 1) & 255; return read(0x100 | sp); }
        void nz(int v) { zero = (v & 255) == 0; negative = (v & 128) != 0; }

        /// <summary>Pushes PC and the status (B set only for BRK), sets I and jumps through the vector.</summary>
        int interrupt(int vector, bool brk)
        {
            push(pc >> 8); push(pc & 255); push(brk ? getFlags() : getFlags() & ~0x10);
            irqOff = true;
            pc = read(vector) | read(vector + 1) << 8;
            return 7;
        }

        int execute()
        {
            int op = fetch(), n = CYCLES[op];
            mode = MODE[op];
            switch (mode)
            {
                case IMM: ea = pc; pc = (pc + 1) & 0xffff; break;
                case ZP: ea = fetch(); break;
                case ZPX: ea = (fetch() + x) & 255; break;
                case ZPY: ea = (fetch() + y) & 255; break;
                case ABS: ea = fetchWord(); break;
                case IZX: ea = zeroPageWord((fetch() + x) & 255); break;
                case ABX: case ABY: case IZY:
                    {
                        int b = mode == IZY ? zeroPageWord(fetch()) : fetchWord();
                        ea = (b + (mode == ABX ? x : y)) & 0xffff;
                        if (CROSS[op] && ((b ^ ea) & 0xff00) != 0) n++;
                        break;
                    }
                // The pointer's high byte is read from the start of the same page when it ends at $xxFF.
                case IND: { int p = fetchWord(); ea = read(p) | read(p & 0xff00 | (p + 1) & 255) << 8; break; }
                case REL: { int o = fetch(); ea = (pc + (o < 128 ? o : o - 256)) & 0xffff; break; }
            }
            int v, r;
            switch (OPS[op])
            {
                case Op.ADC: adc(read(ea)); break;
                case Op.SBC: sbc(read(ea)); break;
                case Op.AND: a &= read(ea); nz(a); break;
                case Op.ORA: a |= read(ea); nz(a); break;
                case Op.EOR: a ^= read(ea); nz(a); break;
                case Op.CMP: compare(a, read(ea)); break;
                case Op.CPX: compare(x, read(ea)); break;
                case Op.CPY: compare(y, read(ea)); break;
                case Op.BIT: v = read(ea); zero = (a & v) == 0; negative = (v & 128) != 0; overflow = (v & 64) != 0; break;
                case Op.LDA: a = read(ea); nz(a); break;
                case Op.LDX: x = read(ea); nz(x); break;
                case Op.LDY: y = read(ea); nz(y); break;
                case Op.STA: write(ea, a); break;
                case Op.STX: write(ea, x); break;
                case Op.STY: write(ea, y); break;
                case Op.ASL: v = load(); carry = v >= 128; nz(modify(v, v << 1 & 255)); break;
                case Op.LSR: v = load(); carry = (v & 1) != 0; nz(modify(v, v >> 1)); break;
                case Op.ROL: v = load(); r = (v << 1 | (carry ? 1 : 0)) & 255; carry = v >= 128; nz(modify(v, r)); break;
                case Op.ROR: v = load(); r = v >> 1 | (carry ? 128 : 0); carry = (v & 1) != 0; nz(modify(v, r)); break;
                case Op.INC: v = read(ea); nz(modify(v, (v + 1) & 255)); break;
                case Op.DEC: v = read(ea); nz(modify(v, (v - 1) & 255)); break;
                case Op.INX: x = (x + 1) & 255; nz(x); break;
                case Op.INY: y = (y + 1) & 255; nz(y); break;
                case Op.DEX: x = (x - 1) & 255; nz(x); break;
                case Op.DEY: y = (y - 1) & 255; nz(y); break;
                case Op.TAX: x = a; nz(x); break;
                case Op.TAY: y = a; nz(y); break;
                case Op.TXA: a = x; nz(a); break;
                case Op.TYA: a = y; nz(a); break;
                case Op.TSX: x = sp; nz(x); break;
                case Op.TXS: sp = x; break;
                case Op.PHA: push(a); break;
                case Op.PHP: push(getFlags()); break;
                case Op.PLA: a = pull(); nz(a); break;
                case Op.PLP: setFlags(pull()); break;
                case Op.CLC: carry = false; break;
                case Op.SEC: carry = true; break;
                case Op.CLI: irqOff = false; break;
                case Op.SEI: irqOff = true; break;
                case Op.CLD: bcd = false; break;
                case Op.SED: bcd = true; break;
                case Op.CLV: overflow = false; break;
                case Op.BPL: n += branch(!negative); break;
                case Op.BMI: n += branch(negative); break;
                case Op.BVC: n += branch(!overflow); break;
                case Op.BVS: n += branch(overflow); break;
                case Op.BCC: n += branch(!carry); break;
                case Op.BCS: n += branch(carry); break;
                case Op.BNE: n += branch(!zero); break;
                case Op.BEQ: n += branch(zero); break;
                case Op.JMP: pc = ea; break;
                case Op.JSR: r = (pc - 1) & 0xffff; push(r >> 8); push(r & 255); pc = ea; break;
                case Op.RTS: r = pull(); pc = ((r | pull() << 8) + 1) & 0xffff; break;
                case Op.RTI: setFlags(pull()); r = pull(); pc = r | pull() << 8; break;
                // BRK skips the padding byte after it, so the handler's RTI resumes two bytes on.
                case Op.BRK: pc = (pc + 1) & 0xffff; interrupt(0xfffe, true); break;
                case Op.NOP: if (mode != IMP) read(ea); break;
                // Undocumented: a read-modify-write combined with an ALU operation, and the rest.
                case Op.SLO: v = read(ea); carry = v >= 128; a |= modify(v, v << 1 & 255); nz(a); break;
                case Op.RLA: v = read(ea); r = (v << 1 | (carry ? 1 : 0)) & 255; carry = v >= 128; a &= modify(v, r); nz(a); break;
                case Op.SRE: v = read(ea); carry = (v & 1) != 0; a ^= modify(v, v >> 1); nz(a); break;
                case Op.RRA: v = read(ea); r = v >> 1 | (carry ? 128 : 0); carry = (v & 1) != 0; adc(modify(v, r)); break;
                case Op.DCP: v = read(ea); compare(a, modify(v, (v - 1) & 255)); break;
                case Op.ISC: v = read(ea); sbc(modify(v, (v + 1) & 255)); break;
                case Op.LAX: a = x = read(ea); nz(a); break;
                case Op.SAX: write(ea, a & x); break;
                case Op.ANC: a &= read(ea); nz(a); carry = negative; break;
                case Op.ALR: a &= read(ea); carry = (a & 1) != 0; a >>= 1; nz(a); break;
                case Op.ARR: arr(a & read(ea)); break;
                case Op.SBX: r = (a & x) - read(ea); carry = r >= 0; x = r & 255; nz(x); break;
                // The unstable ones, as a C64's NMOS part commonly behaves ($EE is its usual magic constant).
                case Op.LXA: a = x = (a | 0xee) & read(ea); nz(a); break;
                case Op.ANE: a = (a | 0xee) & x & read(ea); nz(a); break;
                case Op.LAS: a = x = sp = read(ea) & sp; nz(a); break;
                case Op.SHA: storeHigh(a & x, y); break;
                case Op.SHX: storeHigh(x, y); break;
                case Op.SHY: storeHigh(y, x); break;
                case Op.TAS: sp = a & x; storeHigh(sp, y); break;
                // The CPU stops on the opcode and never steps again.
                case Op.JAM: jammed = true; pc = (pc - 1) & 0xffff; return 0;
            }
            return n;
        }

        /// <summary>The operand of a shift: A in accumulator mode, else the byte at ea.</summary>
        int load() { return mode == ACC ? a : read(ea); }

        /// <summary>
        /// Stores a read-modify-write result; in memory the NMOS part first writes the unmodified
        /// value back, which acknowledges a VIC interrupt on INC $D019, for example.
        /// </summary>
        int modify(int old, int value)
        {
            if (mode == ACC) a = value;
            else { write(ea, old); write(ea, value); }
            return value;
        }

        int branch(bool taken)
        {
            if (!taken) return 0;
            int extra = ((pc ^ ea) & 0xff00) != 0 ? 2 : 1;
            pc = ea;
            return extra;
        }

        void compare(int register, int value) { int t = register - value; carry = t >= 0; nz(t); }

        /// <summary>
        /// Decimal mode adjusts each nibble; Z comes from the binary sum, and N and V from the high
        /// nibble before its adjustment, as on the NMOS part.
        /// </summary>
        void adc(int value)
        {
            int c = carry ? 1 : 0, t = a + value + c;
            if (!bcd) { overflow = ((a ^ t) & (value ^ t) & 128) != 0; carry = t > 255; a = t & 255; nz(a); return; }
            int lo = (a & 15) + (value & 15) + c;
            if (lo > 9) lo += 6;
            int hi = (a >> 4) + (value >> 4) + (lo > 15 ? 1 : 0);
            zero = (t & 255) == 0; negative = (hi & 8) != 0;
            overflow = ((a ^ hi << 4) & ~(a ^ value) & 128) != 0;
            if (hi > 9) hi += 6;
            carry = hi > 15;
            a = (hi << 4 | lo & 15) & 255;
        }

        /// <summary>Every flag comes from the binary difference; decimal mode adjusts only A.</summary>
        void sbc(int value)
        {
            int b = carry ? 0 : 1, t = a - value - b, result = t & 255;
            if (bcd)
            {
                int lo = (a & 15) - (value & 15) - b, hi = (a >> 4) - (value >> 4);
                if ((lo & 16) != 0) { lo -= 6; hi--; }
                if ((hi & 16) != 0) hi -= 6;
                result = (hi << 4 | lo & 15) & 255;
            }
            carry = t >= 0; overflow = ((a ^ t) & (a ^ value) & 128) != 0; nz(t);
            a = result;
        }

        /// <summary>AND then ROR; in decimal mode the NMOS part also adjusts each nibble and C.</summary>
        void arr(int t)
        {
            int r = t >> 1 | (carry ? 128 : 0);
            nz(r);
            if (!bcd) { carry = (r & 64) != 0; overflow = ((r >> 6 ^ r >> 5) & 1) != 0; a = r; return; }
            overflow = ((t ^ r) & 64) != 0;
            if ((t & 15) + (t & 1) > 5) r = r & 0xf0 | (r + 6) & 15;
            carry = (t >> 4) + (t >> 4 & 1) > 5;
            a = carry ? (r + 0x60) & 255 : r;
        }

        /// <summary>
        /// SHA, SHX, SHY and TAS store the value ANDed with the base address's high byte plus one;
        /// when the index crosses a page, that value also replaces the high byte of the address.
        /// </summary>
        void storeHigh(int value, int index)
        {
            int b = (ea - index) & 0xffff;
            value &= (b >> 8) + 1;
            if (((b ^ ea) & 0xff00) != 0) ea = ea & 255 | value << 8;
            write(ea, value);
        }
    }
}

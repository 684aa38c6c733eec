/*
 * Assembles one Z80 source file into a flat binary plus a symbol file. Includes are spliced into a
 * single line list up front. That list is then run through twice with the same state: the first
 * pass records label addresses, and the second re-emits everything and checks that each label
 * landed at the same address. Every line goes through `line`, which handles labels, constants and
 * directives itself and hands instruction encoding to `ld`, `cb` and the operand classifiers. All
 * bytes funnel through `emit` into a sparse address-to-byte map, which is packed into a contiguous
 * array at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Sid2Cpc
{
    /// <summary>
    /// One instance holds all mutable assembly state for a single `assemble` call; the fields below
    /// are reset per pass, except `symbols`, which carries label addresses from pass 0 into pass 1.
    /// </summary>
    class Z80Assembler
    {
        /// <summary>
        /// Records which file the line being assembled came from, so `incbin` can resolve its path
        /// relative to that file rather than the top-level directory.
        /// </summary>
        internal class SourceLine
        {
            internal Path file;
        }
        /// <summary>
        /// Keys are lowercased, qualified names (see `qualify`). Labels are inserted only in pass
        /// 0, while `equ` and `=` constants are reassigned on every pass without a duplicate check.
        /// </summary>
        internal Dictionary<string, int?> symbols = new Dictionary<string, int?>();
        /// <summary>
        /// Sorted by address, so `First` and `Last` give the lowest and highest bytes written,
        /// whatever order the `org` directives placed them in.
        /// </summary>
        internal SortedDictionary<int, byte> image = new SortedDictionary<int, byte>();
        /// <summary>
        /// `emit` stores bytes at `pc`; `physical` is changed only by `org`, `confine` and `align`.
        /// `origin` keeps the first `org` address, `entry` the `run` address, and `pass` is 0 or 1.
        /// </summary>
        internal int pc, physical, origin = -1, entry = -1, pass;
        /// <summary>
        /// Becomes true once any `org` gives a second (physical) address different from its logical
        /// one, and is never reset.
        /// </summary>
        internal bool relocated;
        /// <summary>
        /// `scope` is the qualified name of the most recent non-local label, prepended to names
        /// starting with '.'; `module` is prepended to every other name.
        /// </summary>
        internal string scope = "", module = "";
        internal SourceLine current;
        /// <summary>
        /// Starts as the identity map 0..255. Quoted `db` strings are translated through it, and
        /// `charset` rewrites entries.
        /// </summary>
        internal int[] charset = Enumerable.ToArray<int>(Enumerable.Range(0, 256));

        /// <summary>
        /// Runs both passes over the flattened lines, then packs the image from its lowest to
        /// highest address. Gaps stay zero because a new byte array is zero-filled: bytes at 0x4000
        /// and 0x4002 give a 3-byte file whose middle byte is 0. Any exception from a line is
        /// rewrapped with that line's file and text.
        /// </summary>
        internal static void assemble(Path directory, string source, string output, Action<string> log)
        {
            Z80Assembler assembler = new Z80Assembler();
            List<Tuple<Path, string>> lines = new List<Tuple<Path, string>>();
            // The empty set starts include-cycle detection with nothing open yet.
            assembler.Load(directory.resolve(source), lines, new HashSet<string>());
            assembler.pass = 0;
            while (assembler.pass < 2)
            {
                // Addresses must be recomputed from scratch so pass 1 lays out code exactly as
                // pass 0 did. `symbols` is deliberately kept so `label` can compare.
                assembler.pc = 0; assembler.physical = 0; assembler.origin = -1; assembler.scope = ""; assembler.image.Clear(); assembler.charset = Enumerable.ToArray<int>(Enumerable.Range(0, 256));
                foreach (var item in lines)
                {
                    Cancellation.Throw();
                    assembler.current = new SourceLine { file = item.Item1 };
                    // Lines are stored raw by `Load`, so comments are stripped again here before
                    // the blank-line skip.
                    string l = strip(item.Item2).Trim();
                    if (l.Length == 0) continue;
                    try { assembler.line(l); }
                    catch (Exception e) { throw new IOException(item.Item1 + ": " + l + " / " + e.Message, e); }
                }
                assembler.pass++;
            }
            // An image with no bytes has no `First`/`Last` to pack, so it is rejected here.
            if (assembler.image.Count == 0) throw new IOException("Assembly produced no bytes.");
            int minAddress = assembler.image.First().Key;
            byte[] bytes = new byte[assembler.image.Last().Key - minAddress + 1];
            foreach (var entryValue in assembler.image) bytes[entryValue.Key - minAddress] = entryValue.Value;
            Files.write(directory.resolve(output), bytes);
            // Each symbol becomes one line: the uppercased name, then '#' and the value in hex
            // with at least four digits.
            File.WriteAllLines(directory.resolve(output + ".sym").Value,
                assembler.symbols.Select(p => p.Key.ToUpperInvariant() + " #" + p.Value.Value.ToString("X4")));
            log("C# Z80 assembler: " + source + " -> " + output + " (" + bytes.Length + " bytes)");
        }

        /// <summary>
        /// Splices included files in place, depth first. Include paths are relative to the
        /// including file's directory. `stack` holds only the files currently being read, so the
        /// same file may be included twice in sequence but a cycle throws. The include line itself
        /// is not kept.
        /// </summary>
        internal void Load(Path file, List<Tuple<Path, string>> lines, HashSet<string> stack)
        {
            string full = System.IO.Path.GetFullPath(file.Value);
            if (!stack.Add(full)) throw new IOException("Recursive include: " + full);
            foreach (string raw in File.ReadAllLines(full))
            {
                string s = strip(raw).Trim();
                if (s.StartsWith("include ", StringComparison.OrdinalIgnoreCase))
                    Load(file.getParent().resolve(unquote(s.Substring(8).Trim())), lines, stack);
                else lines.Add(Tuple.Create(file, raw));
            }
            // Removing the file after reading lets a later sibling include it again without being
            // treated as recursion.
            stack.Remove(full);
        }

        /// <summary>
        /// Cuts the line at the first ';' that is outside quotes.
        /// </summary>
        internal static string strip(string s)
        {
            int i = outside(s, ';'); return i < 0 ? s : s.substring(0, i);
        }
        /// <summary>
        /// Returns the index of the first `target` outside quotes, or -1. A quote opens a string
        /// only at the start or after a non-letter/digit, so in "ex af,af' ;x" the apostrophe
        /// follows 'f' and does not open a string, and the ';' is found. An unclosed quote hides
        /// everything after it.
        /// </summary>
        internal static int outside(string s, char target)
        {
            char q = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s.charAt(i);
                if (q != '\0') { if (c == q) q = '\0'; }
                else if ((c == '\'' || c == '"') && (i == 0 || !char.IsLetterOrDigit(s.charAt(i - 1)))) q = c;
                else if (c == target) return i;
            }
            return -1;
        }
        /// <summary>
        /// Requires the same quote character at both ends and returns the text between them.
        /// </summary>
        internal static string unquote(string s)
        {
            if (s.Length < 2 || s.charAt(0) != s.charAt(s.Length - 1) || (s.charAt(0) != '\'' && s.charAt(0) != '"'))
                throw new ArgumentException("Expected quoted filename");
            return s.substring(1, s.Length - 1);
        }
        /// <summary>
        /// Splits operands on commas that are outside quotes and parentheses, so "(ix+1),a" gives
        /// two parts. An empty string gives an empty list, but a trailing comma keeps an empty last
        /// part: "1," gives "1" and "".
        /// </summary>
        internal static JList<string> args(string s)
        {
            JList<string> r = new JList<string>(); char q = '\0'; int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s.charAt(i);
                if (q != '\0') { if (c == q) q = '\0'; }
                else if ((c == '\'' || c == '"') && (i == 0 || !char.IsLetterOrDigit(s.charAt(i - 1)))) q = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) { r.add(s.substring(start, i).trim()); start = i + 1; }
            }
            if (!s.isEmpty()) r.add(s.substring(start).trim());
            return r;
        }
        /// <summary>
        /// Lowercases, then prefixes local names with the current scope: with scope "loop", ".x"
        /// becomes "loop.x". Other names get the `module` prefix.
        /// </summary>
        internal string qualify(string name)
        {
            name = name.toLowerCase(System.Globalization.CultureInfo.InvariantCulture);
            return name.startsWith(".") ? scope + name : module + name;
        }
        /// <summary>
        /// Tries the scoped name first, then the bare lowercased name; returns null when neither
        /// exists.
        /// </summary>
        internal int? lookup(string name)
        {
            int? value;
            if (symbols.TryGetValue(qualify(name), out value)) return value;
            return symbols.TryGetValue(name.toLowerCase(System.Globalization.CultureInfo.InvariantCulture), out value) ? value : (int?)null;
        }
        /// <summary>
        /// Defines a label at the current `pc`. Pass 0 records it and rejects duplicates. Pass 1
        /// demands the identical address, which catches an instruction whose size changed between
        /// passes and shifted the layout.
        /// </summary>
        internal void label(string name)
        {
            if (!name.matches("[a-zA-Z_.@][a-zA-Z0-9_.@]*")) throw new ArgumentException("Invalid label: " + name);
            string full = qualify(name);
            // A non-local label opens a new scope for the local labels that follow it, on both
            // passes.
            if (!name.startsWith(".")) scope = full;
            if (pass == 0)
            {
                if (symbols.ContainsKey(full)) throw new ArgumentException("Duplicate label " + full);
                symbols[full] = pc;
            }
            else if (symbols[full] != pc) throw new ArgumentException("Label layout changed: " + full);
        }
        /// <summary>
        /// Assembles one comment-free, trimmed line. An optional label ends at the first colon
        /// outside quotes. The mnemonic is the first word, and `rest` is everything after the first
        /// whitespace run. Directives read `raw`, which keeps the original text and case, while
        /// instructions read `f`, which is normalised by `operand`.
        /// </summary>
        internal void line(string s)
        {
            int colon = outside(s, ':');
            if (colon >= 0)
            {
                label(s.substring(0, colon).trim());
                s = s.substring(colon + 1).trim();
                if (s.isEmpty()) return;
            }
            string[] parts = new Regex(@"\s+").Split(s, 2);
            string op = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1] : "";
            // "count equ 4" (or "count = 4") binds the mnemonic-position word, here "count", as a
            // constant.
            if (rest.toLowerCase(System.Globalization.CultureInfo.InvariantCulture).startsWith("equ ")) { symbols[qualify(op)] = eval(rest.substring(4)); return; }
            if (rest.startsWith("=")) { symbols[qualify(op)] = eval(rest.substring(1)); return; }
            JList<string> raw = args(rest);
            string[] f = new string[raw.size()];
            for (int j = 0; j < f.Length; j++) f[j] = operand(raw.get(j));
            // Aliases are resolved before counting, so "defb" is checked against the limits for
            // "db".
            op = alias(op); validateCount(op, f.Length);
            switch (op)
            {
                // `org logical[,physical]`: both operands are evaluated with `pc` temporarily set
                // to `physical`, because `eval` hands `pc` to the expression. `pc` is then set to
                // the logical address, while `physical` takes the second operand, or the logical
                // one if absent.
                case "org":
                    int saved = pc;
                    pc = physical;
                    int logical = eval(raw.get(0)), phys = raw.size() > 1 ? eval(raw.get(1)) : logical;
                    pc = saved; physical = phys;
                    relocated |= physical != logical;
                    if (physical < 0 || physical > 0xffff) throw new ArgumentException("ORG output address out of range");
                    if (logical < 0 || logical > 0xffff) throw new ArgumentException("ORG out of range");
                    // Only the first `org` sets `origin`.
                    if (origin < 0) origin = logical;
                    pc = logical;
                    break;
                // Forms: no operands resets the identity map; "str","str" maps character by
                // character; "str",n maps consecutive codes, so "AB",10 sends A to 10 and B to 11;
                // n,code maps one code; start,end,code maps a range. All codes wrap to 8 bits.
                case "charset":
                    if (raw.isEmpty()) { for (int i = 0; i < 256; i++) charset[i] = i; break; }
                    string first = raw.get(0);
                    if (first.startsWith("\"") || first.startsWith("'"))
                    {
                        string from = unquote(first);
                        if (raw.size() != 2) throw new ArgumentException("CHARSET expects two arguments");
                        string second = raw.get(1);
                        if (second.startsWith("\"") || second.startsWith("'"))
                        {
                            string to = unquote(second);
                            if (to.Length != from.Length) throw new ArgumentException("CHARSET string lengths differ");
                            for (int i = 0; i < from.Length; i++) charset[from.charAt(i) & 255] = to.charAt(i) & 255;
                        }
                        else
                        {
                            int start = eval(second);
                            for (int i = 0; i < from.Length; i++) charset[from.charAt(i) & 255] = (start + i) & 255;
                        }
                    }
                    else
                    {
                        int start = eval(first), end = raw.size() > 2 ? eval(raw.get(1)) : start, code = eval(raw.get(raw.size() - 1));
                        // The argument count is checked after the operands are evaluated. A
                        // one-operand numeric form reads the same operand as both start and code
                        // before it is rejected.
                        if (start < 0 || end > 255 || end < start || raw.size() < 2 || raw.size() > 3) throw new ArgumentException("Invalid CHARSET range");
                        for (int i = start; i <= end; i++) charset[i] = (code + i - start) & 255;
                    }
                    break;
                // Skips `pc` and `physical` to the next 256-byte page when the next `size` bytes
                // would cross a page boundary. With low byte 240 and size 32, 240+32=272 exceeds
                // 256, so both advance by 16. Size 0 never moves them.
                case "confine":
                    int size = eval(rest);
                    if (size < 0 || size > 256) throw new ArgumentException("CONFINE requires 0..256 bytes");
                    if ((pc & 255) + size > 256) { int gap = 256 - (pc & 255); pc += gap; physical += gap; }
                    break;
                case "run": entry = eval(rest); if (entry < 0 || entry > 0xffff) throw new ArgumentException("RUN address out of range"); break;
                // With a fill value, fill bytes are emitted through `byteValue` until `pc` is a
                // multiple. Without one, `pc` and `physical` skip ahead: at pc 5 with align 4 the
                // padding is (4-1)%4=3, reaching 8, and an already aligned `pc` gets (4-0)%4=0.
                case "align":
                    int alignment = eval(raw.get(0)); if (alignment <= 0) throw new ArgumentException("ALIGN must be positive");
                    if (raw.size() > 1) { while (pc % alignment != 0) { byteValue(eval(raw.get(1))); } }
                    else { int padding = (alignment - pc % alignment) % alignment; pc += padding; physical += padding; }
                    break;
                // Compares the address reached so far against the limit expression.
                case "limit": if (pc > eval(rest)) throw new ArgumentException("Address exceeds LIMIT"); break;
                case "fail": throw new ArgumentException("FAIL " + rest);
                case "print": case "list": case "nolist": break;
                // Checked only in the final pass, when every label has its recorded address.
                case "assert": if (pass == 1 && eval(raw.get(0)) == 0) throw new ArgumentException("Assertion failed"); break;
                // `incbin "file"[,start[,length]]`. The file is resolved next to the source file
                // containing this line. The length defaults to the rest of the file, and the
                // requested range must lie within it.
                case "incbin":
                    byte[] data = Files.readAllBytes(current.file.getParent().resolve(unquote(raw.get(0))));
                    int startOffset = raw.size() > 1 ? eval(raw.get(1)) : 0, length = raw.size() > 2 ? eval(raw.get(2)) : data.Length - startOffset;
                    if (startOffset < 0 || length < 0 || startOffset + length > data.Length) throw new ArgumentException("INCBIN range outside file");
                    for (int i = startOffset; i < startOffset + length; i++) emit(data[i] & 255); break;
                // `db` strings emit each character through `charset`, and characters above 255 are
                // refused. `dw` emits little-endian words, and `defi` emits four bytes, lowest
                // first. Terms come from `raw`, so the word operators rewritten by `operand` are
                // not rewritten here.
                case "db": case "dw": case "defi":
                    foreach (string term in raw)
                    {
                        if (op.equals("db") && term.matches("(?s)(\"[^\"]*\"|'[^']*')"))
                            foreach (char ch in unquote(term).ToCharArray()) { if (ch > 255) throw new ArgumentException("Non-byte character"); emit(charset[ch]); }
                        else if (op.equals("dw")) word(eval(term));
                        else if (op.equals("defi")) { int v = eval(term); emit(v, v >> 8, v >> 16, v >> 24); }
                        else byteValue(eval(term));
                    }
                    break;
                // Reserves n bytes (0..65536) filled with the second operand, or zero.
                case "defs": case "ds": { int n = eval(f[0]); if (n < 0 || n > 65536) throw new ArgumentException("Invalid reserve size"); for (int i = 0; i < n; i++) byteValue(f.Length > 1 ? eval(f[1]) : 0); break; }
                case "ld": ld(f[0], f[1]); break;
                case "halt": emit(0x76); break;
                case "exx": emit(0xD9); break;
                case "daa": emit(0x27); break;
                case "scf": emit(0x37); break;
                case "ccf": emit(0x3F); break;
                case "rla": emit(0x17); break;
                case "neg": emit(0xED, 0x44); break;
                case "retn": emit(0xED, 0x45); break;
                case "reti": emit(0xED, 0x4D); break;
                case "rld": emit(0xED, 0x6F); break;
                case "rrd": emit(0xED, 0x67); break;
                // Modes 0, 1 and 2 encode as ED 46, ED 56 and ED 5E.
                case "im": { int mode = eval(f[0]); if (mode < 0 || mode > 2) throw new ArgumentException("IM must be 0, 1 or 2"); emit(0xED, mode == 0 ? 0x46 : mode == 1 ? 0x56 : 0x5E); break; }
                // The restart address is added to the base opcode: rst 8 gives 0xC7+8=0xCF.
                case "rst": { int v = eval(f[0]); if (v < 0 || v > 56 || v % 8 != 0) throw new ArgumentException("RST requires 0,8,..56"); emit(0xC7 + v); break; }
                // The list position encodes the opcode as 0xA0 + (position/4)*8 + position%4. For
                // example, cpir is at 9, giving 0xA0+16+1=0xB1. `ldir` is in the list but has its own
                // case below.
                case "ldi": case "ldd": case "lddr": case "cpi": case "cpir": case "cpd": case "cpdr":
                case "ini": case "inir": case "ind": case "indr": case "outi": case "otir": case "outd": case "otdr":
                    { int position = Arrays.asList("ldi", "cpi", "ini", "outi", "ldd", "cpd", "ind", "outd", "ldir", "cpir", "inir", "otir", "lddr", "cpdr", "indr", "otdr").indexOf(op); emit(0xED, 0xA0 + (position / 4) * 8 + (position % 4)); break; }
                // With no operand a single NOP is emitted; otherwise the operand is a repeat
                // count.
                case "nop": { int n = f.Length == 0 ? 1 : eval(f[0]); if (n < 0 || n > 65536) throw new ArgumentException("Invalid NOP count"); for (int i = 0; i < n; i++) emit(0); break; }
                case "di": emit(0xf3); break;
                case "ei": emit(0xfb); break;
                case "ldir": emit(0xed, 0xb0); break;
                case "cpl": emit(0x2F); break;
                case "rra": emit(0x1F); break;
                case "rrca": emit(0x0F); break;
                case "rlca": emit(7); break;
                // Only `de,hl`, `af,af'` and `(sp),hl/ix/iy` are accepted. The apostrophe in af'
                // survives splitting because `args` does not treat it as a quote after a letter.
                case "ex":
                    if (f.Length == 2 && f[0].equals("de") && f[1].equals("hl")) emit(0xEB);
                    else if (f.Length == 2 && f[0].equals("af") && f[1].equals("af'")) emit(8);
                    else if (f.Length == 2 && f[0].equals("(sp)") && (f[1].equals("hl") || index(f[1]) != 0))
                    {
                        if (index(f[1]) != 0) emit(index(f[1])); emit(0xE3);
                    }
                    else throw new ArgumentException("Unsupported instruction or directive: " + s);
                    break;
                // The pair slot is multiplied by 16 and added to C5/C1: push de gives 0xD5. ix/iy
                // take the hl slot behind their prefix. af reuses slot 3, which is why sp must be
                // rejected by name.
                case "push": case "pop":
                    {
                        int prefix = index(f[0]), rr = pair(f[0]);
                        if (prefix != 0) { emit(prefix); rr = 2; }
                        if (f[0].equals("af")) rr = 3;
                        if (rr < 0 || f[0].equals("sp")) throw new ArgumentException("Unsupported instruction or directive: " + s);
                        emit((op.equals("push") ? 0xC5 : 0xC1) + rr * 16);
                        break;
                    }
                // Tried in order: index halves (inc ixh gives DD 24), 16-bit ix/iy, (ix+d)/(iy+d),
                // 8-bit registers, then register pairs.
                case "inc": case "dec":
                    {
                        if (halfPrefix(f[0]) != 0) { emit(halfPrefix(f[0]), (op.equals("inc") ? 4 : 5) + halfReg(f[0]) * 8); break; }
                        int r = reg(f[0]), rr = pair(f[0]), prefix = index(f[0]);
                        if (prefix != 0) { emit(prefix, op.equals("inc") ? 0x23 : 0x2B); break; }
                        if (indexed(f[0]) != 0) { emit(indexed(f[0]), op.equals("inc") ? 0x34 : 0x35, offset(f[0])); break; }
                        if (r >= 0) emit((op.equals("inc") ? 4 : 5) + r * 8); else if (rr >= 0) emit((op.equals("inc") ? 3 : 11) + rr * 16); else throw new ArgumentException("Unsupported instruction or directive: " + s);
                        break;
                    }
                // Accepts `out (c),0`, `out (n),a` and `out (c),r`, where r excludes slot 6, which
                // is (hl). The `(c)` test keeps the port-number form from swallowing `(c),a`.
                case "out":
                    {
                        if (f[0].equals("(c)") && f[1].equals("0")) { emit(0xED, 0x71); break; }
                        if (f[1].equals("a") && memory(f[0]) && !f[0].equals("(c)")) { emit(0xD3); byteValue(eval(inner(f[0]))); break; }
                        if (f[0].equals("(c)") && reg(f[1]) >= 0 && reg(f[1]) != 6) { emit(0xED, 0x41 + reg(f[1]) * 8); break; }
                        throw new ArgumentException("Unsupported instruction or directive: " + s);
                    }
                // Mirrors `out`: `in f,(c)`, `in a,(n)` and `in r,(c)`.
                case "in":
                    {
                        if (f[0].equals("f") && f[1].equals("(c)")) { emit(0xED, 0x70); break; }
                        if (f[0].equals("a") && memory(f[1]) && !f[1].equals("(c)")) { emit(0xDB); byteValue(eval(inner(f[1]))); break; }
                        if (f[1].equals("(c)") && reg(f[0]) >= 0 && reg(f[0]) != 6) { emit(0xED, 0x40 + reg(f[0]) * 8); break; }
                        throw new ArgumentException("Unsupported instruction or directive: " + s);
                    }
                // The list position times 8 is the CB-page base, and an optional second operand is
                // the copy destination used by indexed forms in `cb`.
                case "rlc": case "rrc": case "rl": case "rr": case "sla": case "sra": case "sll": case "srl":
                    { int position = Arrays.asList("rlc", "rrc", "rl", "rr", "sla", "sra", "sll", "srl").indexOf(op); cb(f[0], position * 8, f.Length > 1 ? f[1] : null); break; }
                case "bit": case "res": case "set":
                    {
                        // The bit number is range-checked only in the final pass.
                        int bit = eval(f[0]); if (pass == 1 && (bit < 0 || bit > 7)) throw new ArgumentException("Bit out of range");
                        cb(f[1], (op.equals("bit") ? 0x40 : op.equals("res") ? 0x80 : 0xC0) + bit * 8, f.Length > 2 ? f[2] : null);
                        break;
                    }
                // The displacement is measured from the address after the 2-byte instruction: at
                // pc 100 with target 90, the distance is 90-102=-12. Only nz, z, nc and c (0..3)
                // are valid, giving 0x20+cond*8.
                case "jr": case "djnz":
                    {
                        int opcode = op.equals("djnz") ? 0x10 : 0x18; string target = f[f.Length - 1];
                        if (f.Length == 2) { int cond = condition(f[0]); if (cond < 0 || cond > 3) throw new ArgumentException("Unsupported instruction or directive: " + s); opcode = 0x20 + cond * 8; }
                        int distance = eval(target) - (pc + 2); if (pass == 1 && (distance < -128 || distance > 127)) throw new ArgumentException("Relative branch out of range");
                        emit(opcode, distance); break;
                    }
                case "jp": case "call":
                    {
                        // `jp (hl)`, `(ix)` and `(iy)` encode as E9, prefixed for the index
                        // registers. Other single-operand forms are absolute jumps or calls.
                        if (op.equals("jp") && f.Length == 1)
                        {
                            if (f[0].equals("(hl)") || f[0].equals("(ix)") || f[0].equals("(iy)"))
                            { if (!f[0].equals("(hl)")) emit(index(inner(f[0]))); emit(0xE9); break; }
                        }
                        if (f.Length == 1) { emit(op.equals("jp") ? 0xC3 : 0xCD); word(eval(f[0])); break; }
                        int cond = condition(f[0]); if (cond < 0) throw new ArgumentException("Unsupported instruction or directive: " + s);
                        // The condition slot is multiplied by 8: call z gives 0xC4+8=0xCC.
                        emit((op.equals("jp") ? 0xC2 : 0xC4) + cond * 8); word(eval(f[1])); break;
                    }
                case "ret":
                    {
                        if (f.Length == 0) { emit(0xC9); break; }
                        int cond = condition(f[0]); if (cond < 0) throw new ArgumentException("Unsupported instruction or directive: " + s);
                        emit(0xC0 + cond * 8); break;
                    }
                case "add": case "adc": case "sub": case "sbc": case "and": case "xor": case "or": case "cp":
                    {
                        // `add ix,rr` accepts bc, de, sp or the same index register (slot 2), but
                        // rejects hl, which has no encoding with that prefix.
                        if (f.Length == 2 && index(f[0]) != 0 && op.equals("add"))
                        { int r2 = pair(f[1]); if (f[1].equals(f[0])) r2 = 2; if (r2 < 0 || f[1].equals("hl")) throw new ArgumentException("Unsupported instruction or directive: " + s); emit(index(f[0]), 9 + 16 * r2); break; }
                        // 16-bit `hl` arithmetic exists only for add (09+16*rr) and for adc/sbc
                        // (ED 4A/42+16*rr).
                        if (f.Length == 2 && f[0].equals("hl"))
                        {
                            int r2 = pair(f[1]);
                            if (r2 >= 0)
                            {
                                if (op.equals("add")) emit(9 + 16 * r2);
                                else if (op.equals("sbc") || op.equals("adc")) emit(0xED, (op.equals("sbc") ? 0x42 : 0x4A) + r2 * 16);
                                else throw new ArgumentException("Unsupported instruction or directive: " + s);
                                break;
                            }
                        }
                        // Any other two-operand form must name a; from here only the last operand
                        // matters, so `add a,b` and `add b` encode alike.
                        if (f.Length == 2 && !f[0].equals("a")) throw new ArgumentException("Unsupported instruction or directive: " + s);
                        string last = f[f.Length - 1];
                        if (halfPrefix(last) != 0)
                        { int position = Arrays.asList("add", "adc", "sub", "sbc", "and", "xor", "or", "cp").indexOf(op); emit(halfPrefix(last), 0x80 + 8 * position + halfReg(last)); break; }
                        if (pair(last) >= 0 || index(last) != 0) throw new ArgumentException("Invalid ALU operand");
                        int operation = Arrays.asList("add", "adc", "sub", "sbc", "and", "xor", "or", "cp").indexOf(op);
                        int r = reg(last);
                        // The opcode is 0x80+8*op+r, so xor b gives 0x80+40+0=0xA8. The immediate
                        // form is 0xC6+8*op, so cp n gives 0xFE.
                        if (indexed(last) != 0) { emit(indexed(last), 0x86 + 8 * operation, offset(last)); }
                        else if (r >= 0) { emit(0x80 + 8 * operation + r); }
                        else { emit(0xC6 + 8 * operation); byteValue(eval(last)); }
                        break;
                    }
                default: throw new ArgumentException("Unsupported instruction or directive: " + s);
            }
        }
        /// <summary>
        /// List order is the Z80 3-bit register encoding, with (hl) at slot 6.
        /// </summary>
        internal static int reg(string s) { return Arrays.asList("b", "c", "d", "e", "h", "l", "(hl)", "a").indexOf(s); }
        /// <summary>
        /// List order is the 2-bit register-pair encoding used in the 16-bit opcodes.
        /// </summary>
        internal static int pair(string s) { return Arrays.asList("bc", "de", "hl", "sp").indexOf(s); }
        /// <summary>
        /// List order is the 3-bit condition encoding; `jr` accepts only the first four.
        /// </summary>
        internal static int condition(string s) { return Arrays.asList("nz", "z", "nc", "c", "po", "pe", "p", "m").indexOf(s); }
        internal static int index(string s) { return s.equals("ix") ? 0xDD : s.equals("iy") ? 0xFD : 0; }
        internal static bool memory(string s) { return s.startsWith("(") && s.endsWith(")"); }
        internal string inner(string s) { return s.substring(1, s.Length - 1); }
        /// <summary>
        /// Matches "(ix" and "(iy" prefixes, so "(ix)" and "(ix+5)" both count as indexed.
        /// </summary>
        internal int indexed(string s)
        {
            return s.startsWith("(ix") ? 0xDD : s.startsWith("(iy") ? 0xFD : 0;
        }
        /// <summary>
        /// The displacement is the text after "(ix" up to the closing bracket: "(ix+5)" gives "+5",
        /// and "(ix)" gives an empty string, read as 0.
        /// </summary>
        internal int offset(string s)
        {
            string raw = s.substring(3, s.Length - 1);
            int result = raw.isEmpty() ? 0 : eval(raw);
            if (pass == 1 && (result < -128 || result > 127)) throw new ArgumentException("Index displacement out of range");
            return result;
        }
        /// <summary>
        /// Indexed forms emit prefix, CB, displacement, then opcode. Without a destination the
        /// register field is 6, so only memory is affected; a named destination also receives the
        /// result, and it may not be (hl). Non-indexed forms reject a destination.
        /// </summary>
        internal void cb(string operand, int basis, string destination)
        {
            int prefix = indexed(operand), source = reg(operand);
            if (prefix != 0)
            {
                int r = destination == null ? 6 : reg(destination);
                if (r < 0 || r == 6 && destination != null) throw new ArgumentException("Invalid indexed CB destination");
                emit(prefix, 0xCB, offset(operand), basis + r); return;
            }
            if (destination != null || source < 0) throw new ArgumentException("Invalid bit/rotate operand: " + operand);
            emit(0xCB, basis + source);
        }

        /// <summary>
        /// The order of checks matters. Index halves come first, then sp from hl/ix/iy, then the i
        /// and r registers, indexed memory, register to register, (bc)/(de), absolute addresses and
        /// finally immediates. For example, ld (hl),5 skips the absolute-store branch because of
        /// its explicit (hl) exclusion and reaches 0x36 followed by the byte.
        /// </summary>
        internal void ld(string dst, string src)
        {
            // Both sides must use the same index register, and neither may be (hl), h or l,
            // because the prefix would redirect them. For example, ld ixh,b gives DD then
            // 0x40+4*8+0=0x60.
            int prefix = halfPrefix(dst) != 0 ? halfPrefix(dst) : halfPrefix(src);
            if (prefix != 0)
            {
                int d = halfPrefix(dst) != 0 ? halfReg(dst) : reg(dst), sReg = halfPrefix(src) != 0 ? halfReg(src) : reg(src);
                if ((halfPrefix(dst) != 0 && halfPrefix(src) != 0 && halfPrefix(dst) != halfPrefix(src)) || d == 6 || sReg == 6 || (halfPrefix(dst) == 0 && (d == 4 || d == 5)) || (halfPrefix(src) == 0 && (sReg == 4 || sReg == 5))) throw new ArgumentException("Invalid mixed index-half LD");
                if (d < 0) throw new ArgumentException("Invalid index-half destination");
                emit(prefix);
                if (sReg >= 0) { emit(0x40 + d * 8 + sReg); }
                else { emit(0x06 + d * 8); byteValue(eval(src)); }
                return;
            }
            if (dst.equals("sp") && (src.equals("hl") || index(src) != 0))
            {
                if (index(src) != 0) emit(index(src));
                emit(0xF9);
                return;
            }
            if (dst.equals("a") && (src.equals("i") || src.equals("r"))) { emit(0xED, src.equals("i") ? 0x57 : 0x5F); return; }
            if (src.equals("a") && (dst.equals("i") || dst.equals("r"))) { emit(0xED, dst.equals("i") ? 0x47 : 0x4F); return; }
            int r1 = reg(dst), r2 = reg(src), p1 = pair(dst), p2 = pair(src), ix1 = index(dst), ix2 = index(src);
            int id1 = indexed(dst), id2 = indexed(src);
            // A store to (ix+d) encodes 0x70+r for a register source, or 0x36, the displacement
            // and then the immediate byte.
            if (id1 != 0)
            {
                emit(id1);
                if (r2 >= 0 && r2 != 6) emit(0x70 + r2, offset(dst));
                else { emit(0x36, offset(dst)); byteValue(eval(src)); }
                return;
            }
            // A load from (ix+d) into a register encodes 0x46+r*8, followed by the displacement.
            if (id2 != 0 && r1 >= 0 && r1 != 6) { emit(id2, 0x46 + r1 * 8, offset(src)); return; }
            if (r1 >= 0 && r2 >= 0)
            {
                // Both operands (hl) would compute 0x76, which is the HALT opcode.
                if (r1 == 6 && r2 == 6) throw new ArgumentException("LD (HL),(HL) is HALT");
                emit(0x40 + r1 * 8 + r2); return;
            }
            if (dst.equals("a") && (src.equals("(bc)") || src.equals("(de)"))) { emit(src.equals("(bc)") ? 0x0A : 0x1A); return; }
            if (src.equals("a") && (dst.equals("(bc)") || dst.equals("(de)"))) { emit(dst.equals("(bc)") ? 0x02 : 0x12); return; }
            if (memory(src))
            {
                int address = eval(inner(src));
                if (dst.equals("a")) { emit(0x3A); word(address); return; }
                // hl and ix/iy use the short 2A form; other pairs need ED 4B+16*p.
                if (p1 == 2 || ix1 != 0) { if (ix1 != 0) emit(ix1); emit(0x2A); word(address); return; }
                if (p1 >= 0) { emit(0xED, 0x4B + 16 * p1); word(address); return; }
            }
            if (memory(dst) && !dst.equals("(hl)"))
            {
                int address = eval(inner(dst));
                if (src.equals("a")) { emit(0x32); word(address); return; }
                // Stores mirror the loads above: 22 for hl/ix/iy, and ED 43+16*p for other pairs.
                if (p2 == 2 || ix2 != 0) { if (ix2 != 0) emit(ix2); emit(0x22); word(address); return; }
                if (p2 >= 0) { emit(0xED, 0x43 + 16 * p2); word(address); return; }
            }
            if (r1 >= 0) { emit(0x06 + r1 * 8); byteValue(eval(src)); return; }
            if (p1 >= 0 || ix1 != 0)
            {
                // ix/iy reuse the hl slot behind their prefix, so ld ix,nn gives DD 21 followed by
                // the word.
                if (ix1 != 0) { emit(ix1); p1 = 2; }
                emit(0x01 + 16 * p1); word(eval(src)); return;
            }
            throw new ArgumentException("Unsupported LD operands: " + dst + "," + src);
        }
        /// <summary>
        /// Stores only the low 8 bits of each value at successive `pc` addresses, so negative
        /// displacements become two's complement bytes.
        /// </summary>
        internal void emit(params int[] bytes)
        {
            foreach (int b in bytes)
            {
                if (pc >= 0x10000) throw new ArgumentException("Address overflow");
                image[pc++] = (byte)b;
            }
        }
        /// <summary>
        /// The -128..255 range is checked only in the final pass, when forward references have
        /// their values.
        /// </summary>
        internal void byteValue(int n) { if (pass == 1 && (n < -128 || n > 255)) throw new ArgumentException("Byte out of range: " + n); emit(n); }
        /// <summary>
        /// Words are emitted low byte first.
        /// </summary>
        internal void word(int n) { if (pass == 1 && (n < -32768 || n > 65535)) throw new ArgumentException("Word out of range: " + n); emit(n, n >> 8); }
        /// <summary>
        /// Passes `pc`, a pass-0 flag and `lookup` as the name resolver to `AssemblerExpression`.
        /// </summary>
        internal int eval(string value) { return new AssemblerExpression(value, pc, pass == 0, name => lookup(name)).value(); }

        internal static int halfPrefix(string s)
        {
            return s.equals("ixh") || s.equals("ixl") ? 0xDD : s.equals("iyh") || s.equals("iyl") ? 0xFD : 0;
        }

        /// <summary>
        /// Meaningful only after `halfPrefix` has matched. A trailing h picks the H slot (4) and
        /// anything else the L slot (5).
        /// </summary>
        internal static int halfReg(string s) { return s.endsWith("h") ? 4 : 5; }

        /// <summary>
        /// Rewrites word operators at word boundaries, case-insensitively, then lowercases and
        /// removes all whitespace: "(IX + 3)" becomes "(ix+3)", and "x shl 2" becomes "x&lt;&lt;2".
        /// </summary>
        internal static string operand(string s)
        {
            string[] words = { "mod", "and", "or", "xor", "shl", "shr" }, symbols = { "%", "&", "|", "^", "<<", ">>" };
            for (int i = 0; i < words.Length; i++) s = s.replaceAll("(?i)\\b" + words[i] + "\\b", symbols[i]);
            return s.toLowerCase(System.Globalization.CultureInfo.InvariantCulture).replaceAll("\\s+", "");
        }
        internal static string alias(string s)
        {
            return Arrays.asList("defb", "defm", "dm").contains(s) ? "db" : s.equals("defw") ? "dw" : s.equals("shl") ? "sla" : s.equals("shr") ? "srl" : s.equals("otd") ? "outd" : s.equals("oti") ? "outi" : s;
        }
        /// <summary>
        /// Mnemonics on the no-operand list keep min=max=0. Anything in no list at all returns
        /// without any check.
        /// </summary>
        internal static void validateCount(string op, int n)
        {
            int min = 0, max = 0;
            if (Arrays.asList("ld", "ex", "out", "in").contains(op)) min = max = 2;
            else if (Arrays.asList("inc", "dec", "push", "pop", "im", "rst", "djnz", "limit", "run", "confine").contains(op)) min = max = 1;
            else if (Arrays.asList("jp", "call", "jr", "add", "adc", "sub", "sbc", "and", "xor", "or", "cp", "rlc", "rrc", "rl", "rr", "sla", "sra", "sll", "srl").contains(op)) { min = 1; max = 2; }
            else if (Arrays.asList("bit", "res", "set").contains(op)) { min = 2; max = op.equals("bit") ? 2 : 3; }
            else if (op.equals("charset")) max = 3;
            else if (op.equals("ret") || op.equals("nop")) max = 1;
            else if (Arrays.asList("org", "assert", "ds", "defs", "align").contains(op)) { min = 1; max = 2; }
            else if (op.equals("incbin")) { min = 1; max = 3; }
            else if (Arrays.asList("db", "dw", "defi", "print", "fail").contains(op)) { min = 1; max = int.MaxValue; }
            else if (!Arrays.asList("nop", "halt", "exx", "daa", "scf", "ccf", "rla", "neg", "retn", "reti", "rld", "rrd",
                "ldi", "ldd", "lddr", "cpi", "cpir", "cpd", "cpdr", "ini", "inir", "ind", "indr", "outi", "otir", "outd", "otdr",
                "di", "ei", "ldir", "cpl", "rra", "rrca", "rlca", "list", "nolist").contains(op)) return;
            if (n < min || n > max) throw new ArgumentException("Wrong operand count for " + op);
        }
    }
}

/*
 * Evaluates one integer assembler expression from text. value() drives a precedence-climbing
 * parser: expression() reads an atom, then keeps taking binary operators whose rank() is at least
 * the current level, and atom() handles unary operators, parentheses, $ as pc, character literals,
 * prefixed numbers, functions and symbols. All methods share the cursor at, which only moves
 * forward, so an instance evaluates once. When unresolved is set, unknown symbols and division or
 * modulo by zero yield 0 instead of throwing.
 */
using System;
using Sid2Cpc;

namespace Sid2Cpc
{
    internal class AssemblerExpression
    {
        private string text;

        private int pc;

        /// <summary>
        /// When true, unknown symbols evaluate to 0 and a zero divisor makes / and % give 0; when
        /// false, an unknown symbol throws, and C# integer division by zero throws
        /// DivideByZeroException.
        /// </summary>
        private bool unresolved;

        /// <summary>
        /// Returns null for unknown names; atom() uses it both for symbol values and for defined().
        /// </summary>
        private Func<string, int?> symbols;

        /// <summary>
        /// Read position in text, never reset; a second call to value() starts at the end and
        /// throws "Expected value".
        /// </summary>
        private int at;

        internal AssemblerExpression(string text, int pc, bool unresolved, Func<string, int?> symbols)
        {
            this.text = TextExtensions.trim(text);
            this.pc = pc;
            this.unresolved = unresolved;
            this.symbols = symbols;
        }

        internal int value()
        {
            // After the top-level expression, any text left over is something no rule consumed: "1
            // 2" stops after 1, finds no operator and throws here.
            int value = expression(0);
            space();
            if (at != text.Length)
                throw error("Unexpected expression text");
            return value;
        }

        private ArgumentException error(string message)
        {
            // The reported position is 1-based.
            return new ArgumentException(message + " at " + (at + 1) + ": " + text);
        }

        private void space()
        {
            while (at < text.Length && char.IsWhiteSpace(text[at]))
                at++;
        }

        private bool take(string s)
        {
            space();
            // The match ignores case, so "0X1F" and "SHL" are accepted like their lowercase forms.
            if (TextExtensions.regionMatches(text, true, at, s, 0, s.Length))
            {
                at += s.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Operators at or above precedence bind here, and the right operand is parsed at rank+1,
        /// so equal ranks associate left. Trace of "10-2-3": atom 10, "-" has rank 8 ≥ 0,
        /// expression(9) reads 2, sees "-" with rank 8 &lt; 9, rewinds and returns 2. The value
        /// becomes 8, the loop reads "-" again and subtracts 3, giving 5.
        /// </summary>
        private int expression(int precedence)
        {
            int value = atom();
            for (; ; )
            {
                space();
                // If the operator binds too loosely, the cursor is restored so the caller can read
                // it. ReadOperator gives "" at the end of text or before a non-operator, and
                // rank("") is -1, below every precedence, so the loop ends.
                int position = at;
                string op = ReadOperator();
                int opRank = rank(op);
                if (opRank < precedence)
                {
                    at = position;
                    return value;
                }

                int right = expression(opRank + 1);
                if (op.Equals("+"))
                    value += right;
                else if (op.Equals("-"))
                    value -= right;
                else if (op.Equals("*"))
                    value *= right;
                else if (op.Equals("/"))
                    value = right == 0 && unresolved ? 0 : value / right;
                else if (op.Equals("%"))
                    value = right == 0 && unresolved ? 0 : value % right;
                else if (op.Equals("<<"))
                    value <<= right;
                else if (op.Equals(">>"))
                    value >>= right;
                else if (op.Equals("&"))
                    value &= right;
                else if (op.Equals("|"))
                    value |= right;
                else if (op.Equals("^"))
                    value ^= right;
                else if (op.Equals("&&"))
                    value = value != 0 && right != 0 ? 1 : 0;
                else if (op.Equals("||"))
                    value = value != 0 || right != 0 ? 1 : 0;
                else if (op.Equals("==") || op.Equals("="))
                    value = value == right ? 1 : 0;
                else if (op.Equals("<>") || op.Equals("!="))
                    value = value != right ? 1 : 0;
                else if (op.Equals("<"))
                    value = value < right ? 1 : 0;
                else if (op.Equals(">"))
                    value = value > right ? 1 : 0;
                else if (op.Equals("<="))
                    value = value <= right ? 1 : 0;
                else if (op.Equals(">="))
                    value = value >= right ? 1 : 0;
                else
                    throw error("Unknown operator");
            }
        }

        private string ReadOperator()
        {
            // Two-character operators are tried before their one-character prefixes; otherwise
            // "<<", "<=" or "&&" would be split into "<" or "&" followed by a bad atom.
            string[] symbols = new string[] { "||", "&&", "<<", ">>", "==", "!=", "<=", ">=", "<>", "+", "-", "*", "/", "%", "&", "|", "^", "=", "<", ">" };
            foreach (string symbol in symbols)
            {
                if (take(symbol))
                    return symbol;
            }

            // Word operators are accepted only when no identifier character follows, so a name
            // that merely starts with "or" or "and" is not taken as an operator.
            string[] words = new string[] { "mod", "and", "xor", "or", "shl", "shr" };
            string[] mapped = new string[] { "%", "&", "^", "|", "<<", ">>" };
            foreach (string word in words)
            {
                int position = at + word.Length;
                if (TextExtensions.regionMatches(text, true, at, word, 0, word.Length) && (position == text.Length || !Character.Identifier(text[position])))
                {
                    at = position;
                    return mapped[Array.IndexOf(words, word)];
                }
            }

            return "";
        }

        /// <summary>
        /// Ranks run from || (0, loosest) to * / % (9, tightest). Shifts rank below + and -, so
        /// "1+2&lt;&lt;3" is (1+2)&lt;&lt;3 = 24. &amp; ranks below the comparisons, so
        /// "a&amp;b==c" is a&amp;(b==c).
        /// </summary>
        private int rank(string op)
        {
            if (op.Equals("||"))
                return 0;
            if (op.Equals("&&"))
                return 1;
            if (op.Equals("|"))
                return 2;
            if (op.Equals("^"))
                return 3;
            if (op.Equals("&"))
                return 4;
            if (op.Equals("=") || op.Equals("==") || op.Equals("!=") || op.Equals("<>"))
                return 5;
            if (op.Equals("<") || op.Equals(">") || op.Equals("<=") || op.Equals(">="))
                return 6;
            if (op.Equals("<<") || op.Equals(">>"))
                return 7;
            if (op.Equals("+") || op.Equals("-"))
                return 8;
            if (op.Equals("*") || op.Equals("/") || op.Equals("%"))
                return 9;
            return -1;
        }

        /// <summary>
        /// Unary operators recurse into atom() itself, so they bind tighter than any binary
        /// operator: "-2*3" is (-2)*3.
        /// </summary>
        private int atom()
        {
            space();
            if (take("+"))
                return atom();
            if (take("-"))
                return -atom();
            if (take("~"))
                return ~atom();
            if (take("!"))
                return atom() == 0 ? 1 : 0;
            if (take("("))
            {
                int value = expression(0);
                if (!take(")"))
                    throw error("Missing )");
                return value;
            }

            // "$" always means pc and is never a hex prefix. In "$10", the trailing 10 is not an
            // operator, so value() throws.
            if (take("$"))
                return pc;
            space();
            if (at >= text.Length)
                throw error("Expected value");
            char c = text[at];
            // A character literal is exactly one character between matching quotes and evaluates
            // to its UTF-16 code, so 'A' gives 65. take() skips spaces before the closing quote.
            if (c == '\'' || c == '"')
            {
                at++;
                if (at >= text.Length)
                    throw error("Unterminated character");
                char value = text[at++];
                if (!take(c.ToString()))
                    throw error("Expected one character");
                return value;
            }

            // "#" and "&" only mean hex here, in value position; after a value, ReadOperator reads
            // "&" as AND. "0x" and "0b" are tested after "#", "&" and "%", and before plain
            // decimal.
            if (take("#") || take("&"))
                return number(16);
            if (take("%"))
                return number(2);
            if (take("0x"))
                return number(16);
            if (take("0b"))
                return number(2);
            if (char.IsDigit(c))
                return number(10);
            // Identifiers may contain letters, digits, "_", "." and "@". The name is lowercased
            // before function matching and symbol lookup.
            int start = at;
            while (at < text.Length && (char.IsLetterOrDigit(text[at]) || "_.@".IndexOf(text[at]) >= 0))
                at++;
            if (start == at)
                throw error("Expected value");
            string name = text.Substring(start, at - start).ToLowerInvariant();
            // take() skips whitespace, so "low (x)" is a function call as well.
            if (take("("))
            {
                if (name.Equals("defined"))
                {
                    space();
                    int s = at;
                    while (at < text.Length && (char.IsLetterOrDigit(text[at]) || "_.@".IndexOf(text[at]) >= 0))
                        at++;
                    bool known = symbols(text.Substring(s, at - s).ToLowerInvariant()).HasValue;
                    if (!take(")"))
                        throw error("Missing )");
                    return known ? 1 : 0;
                }

                // One or two arguments are parsed; only min and max require the second. For
                // example, high($1234) gives $12 and low($1234) gives $34. Math.Abs throws
                // OverflowException on int.MinValue.
                int first = expression(0);
                int? second = null;
                if (take(","))
                    second = expression(0);
                if (!take(")"))
                    throw error("Missing )");
                if (name.Equals("low") || name.Equals("lo"))
                    return first & 255;
                if (name.Equals("high") || name.Equals("hi"))
                    return first >> 8 & 255;
                if (name.Equals("abs"))
                    return Math.Abs(first);
                if (name.Equals("min") && second.HasValue)
                    return Math.Min(first, second.Value);
                if (name.Equals("max") && second.HasValue)
                    return Math.Max(first, second.Value);
                throw error("Unsupported expression function " + name);
            }

            // true and false are checked before the symbol table, so symbols with these names are
            // never looked up.
            if (name.Equals("true"))
                return 1;
            if (name.Equals("false"))
                return 0;
            int? symbol = symbols(name);
            if (symbol.HasValue)
                return symbol.Value;
            if (unresolved)
                return 0;
            throw error("Unknown symbol " + name);
        }

        /// <summary>
        /// Digits are consumed while Character.Digit accepts them for the radix. The 64-bit result
        /// is cast to int, keeping the low 32 bits, so #FFFFFFFF gives -1.
        /// </summary>
        private int number(int radix)
        {
            int start = at;
            while (at < text.Length && Character.Digit(text[at], radix) >= 0)
                at++;
            if (start == at)
                throw error("Expected base-" + radix + " number");
            return (int) Convert.ToInt64(text.Substring(start, at - start), radix);
        }
    }
}

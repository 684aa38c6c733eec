/*
 * Adapter types and extension methods that give .NET streams, paths, files, collections, strings
 * and characters Java-style member names, so the converter's code can call them. Each member
 * forwards to one .NET call, with small rules added for missing keys, out-of-range copies, regex
 * anchoring and radix digits. Nothing here keeps state beyond the wrapped collection or stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Sid2Cpc;

/// <summary>A growable byte buffer with the Java ByteArrayOutputStream-style API used by the converter.</summary>
sealed class ByteBuffer : MemoryStream
{
    /// <summary>
    /// Keeps only the low eight bits, e.g. 0x1FF writes 0xFF.
    /// </summary>
    public void write(int value) => WriteByte((byte)value);
    public void write(byte[] bytes) => Write(bytes, 0, bytes.Length);
    public void write(byte[] bytes, int offset, int count) => Write(bytes, offset, count);
    public byte[] toByteArray() => ToArray();
    public int size() => (int)Length;
    /// <summary>
    /// Truncates to zero length, so later writes start again at the beginning.
    /// </summary>
    public void reset() => SetLength(0);
    /// <summary>
    /// Copies the whole buffer to the end of the target, whatever this stream's position is.
    /// </summary>
    public void writeTo(ByteBuffer target) => target.write(ToArray());
}

/// <summary>Small path wrapper providing the Java Path members used by the project.</summary>
public sealed class Path
{
    internal readonly string Value;
    public Path(string value) => Value = value;
    public Path getParent() => new(System.IO.Path.GetDirectoryName(Value)!);
    public Path resolve(string value) => new(System.IO.Path.Combine(Value, value));
    /// <summary>
    /// Replaces the last path element, e.g. a folder's "a.sid" becomes "b.bin" in the same folder.
    /// </summary>
    public Path resolveSibling(string value) => new(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Value)!, value));
    public Path toAbsolutePath() => new(System.IO.Path.GetFullPath(Value));
    public string getFileName() => System.IO.Path.GetFileName(Value);
    public override string ToString() => Value;
    /// <summary>
    /// Lets a plain string be passed wherever a Path is expected.
    /// </summary>
    public static implicit operator Path(string value) => new(value);
}

/// <summary>Java Files-style method names around the .NET filesystem API.</summary>
static class Files
{
    public static byte[] readAllBytes(Path path) => File.ReadAllBytes(path.Value);
    public static void write(Path path, byte[] bytes) => File.WriteAllBytes(path.Value, bytes);
    public static void createDirectories(Path path) => Directory.CreateDirectory(path.Value);
}

/// <summary>Java HashMap-style get/put accessors.</summary>
class Map<K, V> : Dictionary<K, V> where K : notnull
{
    /// <summary>
    /// Returns default for a missing key (null for references, 0 for numbers) instead of throwing.
    /// </summary>
    public V? @get(K key) => TryGetValue(key, out var value) ? value : default;
    /// <summary>
    /// Adds the key or overwrites its existing value.
    /// </summary>
    public void put(K key, V value) => this[key] = value;
}

class JList<T> : List<T>
{
    public void @add(T value) => Add(value);
    public T @get(int index) => this[index];
    public bool contains(T value) => Contains(value);
    public int size() => Count;
    public bool isEmpty() => Count == 0;
    public int indexOf(T value) => IndexOf(value);
}

/// <summary>A work queue with the Java Queue-style add/peek/remove surface.</summary>
class IntDeque : LinkedList<int>
{
    public void @add(int value) => AddLast(value);
    /// <summary>
    /// Throws NullReferenceException when empty, so callers check isEmpty first.
    /// </summary>
    public int peek() => First!.Value;
    public void @remove() => RemoveFirst();
    public int size() => Count;
    public bool isEmpty() => Count == 0;
}

/// <summary>Java Collections-style comparator utility.</summary>
static class Collections
{
    /// <summary>
    /// OrderBy is a stable sort, so equal elements keep their order; the list is refilled in place
    /// so other references to it see the result.
    /// </summary>
    public static void Sort<T>(List<T> values, Comparison<T> comparison)
    {
        var sorted = values.OrderBy(x => x, Comparer<T>.Create(comparison)).ToArray();
        values.Clear();
        values.AddRange(sorted);
    }
}

/// <summary>Java Arrays-style helpers.</summary>
static class Arrays
{
    public static JList<T> asList<T>(params T[] values) { var l = new JList<T>(); l.AddRange(values); return l; }
    /// <summary>
    /// Truncates or pads with default values, e.g. three items copied to size 5 leave two defaults
    /// at the end.
    /// </summary>
    public static T[] copyOf<T>(T[] input, int size) { var copy = new T[size]; Array.Copy(input, copy, Math.Min(input.Length, size)); return copy; }
    /// <summary>
    /// The result always has to-from items; only the part inside the input is copied, e.g. length 4
    /// with from 2 and to 6 copies two items and leaves two defaults.
    /// </summary>
    public static T[] copyOfRange<T>(T[] input, int from, int to) { var copy = new T[to - from]; Array.Copy(input, from, copy, 0, Math.Max(0, Math.Min(input.Length - from, to - from))); return copy; }
    public static void fill<T>(T[] array, T value) => fill(array, 0, array.Length, value);
    public static void fill<T>(T[] array, int from, int to, T value) { for (int i = from; i < to; i++) array[i] = value; }
    public static string toString<T>(T[] values) => "[" + string.Join(", ", values) + "]";
}

static class TextExtensions
{
    public static T[] Copy<T>(this T[] values) => (T[])values.Clone();
    public static int size<T>(this HashSet<T> values) => values.Count;
    public static bool add<T>(this HashSet<T> values, T value) => values.Add(value);
    public static string trim(this string text) => text.Trim();
    /// <summary>
    /// The culture argument is ignored; lowering always uses invariant rules.
    /// </summary>
    public static string toLowerCase(this string text, object culture) => text.ToLowerInvariant();
    public static bool startsWith(this string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal);
    public static bool endsWith(this string text, string suffix) => text.EndsWith(suffix, StringComparison.Ordinal);
    public static bool isEmpty(this string text) => text.Length == 0;
    /// <summary>
    /// The pattern must match the whole string, so "ab" does not match "a".
    /// </summary>
    public static bool matches(this string text, string pattern) => System.Text.RegularExpressions.Regex.IsMatch(text, "\\A(?:" + pattern + ")\\z");
    public static int indexOf(this string text, char value) => text.IndexOf(value);
    /// <summary>
    /// Returns false, rather than throwing, when either range runs past the end of its string.
    /// </summary>
    public static bool regionMatches(this string text, bool ignoreCase, int offset, string other, int from, int count) => offset >= 0 && offset + count <= text.Length && from + count <= other.Length && string.Compare(text, offset, other, from, count, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0;
    public static int length(this string text) => text.Length;
    public static string substring(this string text, int start) => text.Substring(start);
    /// <summary>
    /// end is exclusive, e.g. ("hello", 1, 3) gives "el".
    /// </summary>
    public static string substring(this string text, int start, int end) => text.Substring(start, end - start);
    public static int indexOf(this string text, string value) => text.IndexOf(value, StringComparison.Ordinal);
    public static char charAt(this string text, int index) => text[index];
    public static string replace(this string text, string before, string after) => text.Replace(before, after);
    public static string replaceAll(this string text, string pattern, string replacement) => System.Text.RegularExpressions.Regex.Replace(text, pattern, replacement);
    public static string toUpperCase(this string text, object culture) => text.ToUpperInvariant();
    public static byte[] getBytes(this string text, string encoding) => System.Text.Encoding.GetEncoding(encoding).GetBytes(text);
    public static byte[] getBytes(this string text, System.Text.Encoding encoding) => encoding.GetBytes(text);
    public static bool equals(this string text, string other) => text == other;
}

static class Character
{
    public static bool Identifier(char c) => char.IsLetterOrDigit(c) || c == '_';
    /// <summary>
    /// Digits give 0-9 and letters 10-35 in either case; anything else, or a value not below radix,
    /// gives -1, e.g. 'F' in radix 16 is 15 and 'g' is -1.
    /// </summary>
    public static int Digit(char c, int radix) { int value = c >= '0' && c <= '9' ? c - '0' : char.ToLowerInvariant(c) is >= 'a' and <= 'z' ? char.ToLowerInvariant(c) - 'a' + 10 : -1; return value >= radix ? -1 : value; }
}

static class Bits
{
    /// <summary>
    /// Counts set bits; the unsigned shift lets negative input end the loop, e.g. -1 gives 32.
    /// </summary>
    public static int Count(int value) { var count = 0; while (value != 0) { count += value & 1; value >>>= 1; } return count; }
}

/// <summary>Java's Math.round: halves round up, e.g. 144.17 gives 144 and -1.5 gives -1.</summary>
static class JMath
{
    public static long Round(double value) => (long)Math.Floor(value + 0.5);
}

/// <summary>
/// printf-style formatting for the patterns the converter passes (%d %s %b %x %X %f %%, with the -
/// and 0 flags, a width and a precision), always culture-invariant: "%-8s" pads "MUSIC" to
/// "MUSIC   ", "%04X" turns 54272 into "D400" and "%.2f" writes 1.5 as "1.50".
/// </summary>
static class JFormat
{
    static readonly System.Text.RegularExpressions.Regex SPEC = new(@"%(-?)(0?)(\d*)(?:\.(\d+))?([dsbxXf%])");
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    public static string Format(string pattern, params object[] args)
    {
        int next = 0;
        return SPEC.Replace(pattern, m =>
        {
            char kind = m.Groups[5].Value[0];
            if (kind == '%') return "%";
            object arg = args[next++];
            string text = kind switch
            {
                'd' => Convert.ToInt64(arg, C).ToString(C),
                'x' => Convert.ToInt64(arg, C).ToString("x", C),
                'X' => Convert.ToInt64(arg, C).ToString("X", C),
                'f' => Convert.ToDouble(arg, C).ToString("F" + (m.Groups[4].Success ? m.Groups[4].Value : "6"), C),
                _ => arg is bool b ? (b ? "true" : "false") : Convert.ToString(arg, C)
            };
            int width = m.Groups[3].Value.Length > 0 ? int.Parse(m.Groups[3].Value, C) : 0;
            if (m.Groups[1].Value.Length > 0) return text.PadRight(width);
            return text.PadLeft(width, m.Groups[2].Value.Length > 0 ? '0' : ' ');
        });
    }

    /// <summary>Upper-case hexadecimal without prefix, as the assembler's #-numbers take it: 196 gives "C4".</summary>
    public static string Hex(int value) => value.ToString("X", C);
}

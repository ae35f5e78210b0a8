/*
 * Identifies a saved object by four ints that equality, hashing, == and != all compare together.
 * Run-time ids come from one shared generator and have every part negative.
 */
using System;

/// <summary>
/// A 128-bit id of a saved object. Ids made at run time have all four parts negative.
/// </summary>
[Serializable]
public struct Id128 : IEquatable<Id128>
{
    /// <summary>
    /// All zeros, which no run-time id can equal, since each of its parts is at most -1.
    /// </summary>
    public static readonly Id128 Invalid = new Id128(0, 0, 0, 0);

    private static readonly Random RANDOM = new Random();

    public int a;
    public int b;
    public int c;
    public int d;

    public Id128(int a, int b, int c, int d)
    {
        this.a = a;
        this.b = b;
        this.c = c;
        this.d = d;
    }

    public bool IsAllNegatives { get { return a < 0 && b < 0 && c < 0 && d < 0; } }

    public static Id128 GenerateIdAllNegatives()
    {
        // System.Random is not thread-safe, so the shared instance is locked while the four parts
        // are drawn.
        lock (RANDOM)
        {
            // Next(1, int.MaxValue) gives 1 to int.MaxValue - 1, so each part lies from -1 down to
            // -(int.MaxValue - 1) and is never int.MinValue.
            return new Id128(-RANDOM.Next(1, int.MaxValue), -RANDOM.Next(1, int.MaxValue), -RANDOM.Next(1, int.MaxValue), -RANDOM.Next(1, int.MaxValue));
        }
    }

    public bool Equals(Id128 other) { return a == other.a && b == other.b && c == other.c && d == other.d; }
    public override bool Equals(object obj) { return obj is Id128 && Equals((Id128)obj); }
    public override int GetHashCode() { return HashCode.Combine(a, b, c, d); }
    public static bool operator ==(Id128 x, Id128 y) { return x.Equals(y); }
    public static bool operator !=(Id128 x, Id128 y) { return !x.Equals(y); }
    /// <summary>
    /// Negative parts print as two's complement, so -1 shows as FFFFFFFF.
    /// </summary>
    public override string ToString() { return string.Format("{0:X8}-{1:X8}-{2:X8}-{3:X8}", a, b, c, d); }
}

// Stand-in for BloomFilter.NetCore: the members BloomHashPrefilter calls, as a plain Bloom filter.
//
// Serialized form (what FilterMemory.DeserializeAsync reads):
//   int32 little-endian  k = hash count (at least 1)
//   int32 little-endian  m = bit count (at least 1)
//   ceil(m / 8) bytes    the bits: bit p is (byte[p / 8] >> (p % 8)) & 1
// An element is in the filter when, for every i in 0 .. k-1, the bit at
// p = XXH3-64(element bytes, seed: i) mod m is set (System.IO.Hashing.XxHash3.HashToUInt64).
using System.Buffers.Binary;
using System.IO.Hashing;

namespace BloomFilter;

public enum HashMethod
{
    XXHash3,
}

/// <summary>Builds an empty in-memory filter sized for the expected elements and error rate.</summary>
public sealed class FilterBuilder
{
    private int _expectedElements = 1;
    private double _errorRate = 0.01;

    private FilterBuilder() { }

    public static FilterBuilder Create() => new();

    public FilterBuilder ExpectingElements(int expectedElements)
    {
        _expectedElements = expectedElements;
        return this;
    }

    public FilterBuilder WithErrorRate(double errorRate)
    {
        _errorRate = errorRate;
        return this;
    }

    /// <summary>Only <see cref="HashMethod.XXHash3"/> exists.</summary>
    public FilterBuilder UsingHashMethod(HashMethod method) => this;

    public FilterMemory BuildInMemory()
    {
        var bits = (int)Math.Ceiling(-_expectedElements * Math.Log(_errorRate) / (Math.Log(2) * Math.Log(2)));
        var hashes = Math.Max(1, (int)Math.Round((double)bits / _expectedElements * Math.Log(2)));
        return new FilterMemory(hashes, bits);
    }
}

/// <summary>A Bloom filter held in memory: a bit array and a hash count.</summary>
public sealed class FilterMemory
{
    private int _hashes;
    private int _bitCount;
    private byte[] _bits;

    internal FilterMemory(int hashes, int bitCount)
    {
        _hashes = hashes;
        _bitCount = bitCount;
        _bits = new byte[(bitCount + 7) / 8];
    }

    /// <summary>Replaces the filter with the one serialized in <paramref name="stream"/> (format at the top of the file).</summary>
    public async Task DeserializeAsync(Stream stream)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header).ConfigureAwait(false);
        var hashes = BinaryPrimitives.ReadInt32LittleEndian(header);
        var bitCount = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        if (hashes < 1 || bitCount < 1)
            throw new InvalidDataException("Not a Bloom filter: hash count and bit count must be at least 1.");

        var bits = new byte[(bitCount + 7) / 8];
        await stream.ReadExactlyAsync(bits).ConfigureAwait(false);
        (_hashes, _bitCount, _bits) = (hashes, bitCount, bits);
    }

    public bool Contains(ReadOnlySpan<byte> element)
    {
        for (var i = 0; i < _hashes; i++)
        {
            var p = (int)(XxHash3.HashToUInt64(element, i) % (ulong)_bitCount);
            if ((_bits[p / 8] & (1 << (p % 8))) == 0)
                return false;
        }
        return true;
    }
}

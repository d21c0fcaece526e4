/*
 * Defines byte-sized choices for a recording pack's compression level and its compression
 * algorithm.
 */
using System.IO.Compression;

namespace PeakRecord
{
    /// <summary>录制包压缩模式</summary>
    public enum PackCompressionMode : byte
    {
        Optimal = 0,
        Fastest = 1,
        NoCompression = 2,
        SmallestSize = 3,
    }

    /// <summary>录制包的压缩算法</summary>
    public enum PackCompressionAlgorithm : byte
    {
        Deflate = 0,
        GZip = 1,
        None = 2,
    }
}

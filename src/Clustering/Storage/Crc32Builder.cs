/*
 * Computes a CRC32 checksum incrementally: Append folds bytes into a running state through a
 * shared 256-entry lookup table, and GetValue inverts that state to give the result.
 */
using System;

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// Streaming CRC32 IEEE 802.3 polynomial (0xEDB88320).
    /// </summary>
    internal struct Crc32Builder
    {
        static readonly uint[] Table = BuildTable();

        uint _state;
        /// <summary>
        /// Lets a default struct start from all-ones on its first Append without a constructor.
        /// </summary>
        bool _initialized;

        static uint[] BuildTable()
        {
            var t = new uint[256];
            const uint poly = 0xEDB88320u;
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    // Reflected form: shift right each bit, mixing in the polynomial whenever the
                    // dropped low bit was set.
                    c = ((c & 1u) != 0u) ? (poly ^ (c >> 1)) : (c >> 1);
                }
                t[i] = c;
            }
            return t;
        }

        public void Append(ReadOnlySpan<byte> data)
        {
            if (!_initialized)
            {
                _state = 0xFFFFFFFFu;
                _initialized = true;
            }
            uint c = _state;
            foreach (var b in data)
            {
                c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            }
            _state = c;
        }

        public uint GetValue()
        {
            // An empty Append still initializes, and then returns 0xFFFFFFFF ^ 0xFFFFFFFF, also 0.
            if (!_initialized) return 0;
            return _state ^ 0xFFFFFFFFu;
        }
    }
}

/*
 * Converts Sparkplug B array values between typed .NET arrays and the packed byte form described
 * below, choosing the layout from the DataType in both directions. Pack and Unpack use the same
 * layout for each type. Fixed-width integers go through the local little-endian helpers, with the
 * element width taken from ElementWidth. Floats and doubles go through BinaryPrimitives, booleans
 * become a count prefix plus a bitmap, and strings become terminated UTF-8 runs. Every integer
 * type, DateTimeArray included, is carried in a 64-bit array whatever its element width, so
 * callers pass and receive long[] or ulong[].
 */
using Org.Eclipse.Tahu.Protobuf;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalroTix.Sparkplug
{
    /**
     * Packs and unpacks Sparkplug B array datatypes.
     *
     * On the wire an array is a single bytes value: elements packed contiguously
     * in little-endian order, and strings encoded as UTF-8 and '\0' terminated.
     */
    public static class SparkplugArrayCodec
    {
        public static byte[] Pack(DataType type, object value)
        {
            switch (type)
            {
                case DataType.Int8Array:
                case DataType.Int16Array:
                case DataType.Int32Array:
                case DataType.Int64Array:
                    // Signed arrays of every width must arrive as long[]; an sbyte[] or int[]
                    // fails the cast with InvalidCastException, and values wider than the element
                    // width are cut down to their low bytes.
                    return PackIntegers(ElementWidth(type), (long[])value, true);
                case DataType.Uint8Array:
                case DataType.Uint16Array:
                case DataType.Uint32Array:
                case DataType.Uint64Array:
                case DataType.DateTimeArray:
                    // DateTimeArray shares the unsigned 64-bit path, so its elements are whatever
                    // ulong values the caller supplies, packed as 8 bytes each.
                    return PackIntegers(ElementWidth(type), (ulong[])value, false);
                case DataType.FloatArray:
                    return PackFloats((float[])value);
                case DataType.DoubleArray:
                    return PackDoubles((double[])value);
                case DataType.BooleanArray:
                    return PackBooleans((bool[])value);
                case DataType.StringArray:
                    return PackStrings((string[])value);
                default:
                    throw new NotSupportedException($"Array datatype {type} is not supported.");
            }
        }

        /// <summary>
        /// Returns the boxed array type that Pack takes for the same DataType (long[], ulong[],
        /// float[], double[], bool[] or string[]), so a round trip through Pack and Unpack keeps
        /// the element type.
        /// </summary>
        public static object Unpack(DataType type, byte[] bytes)
        {
            switch (type)
            {
                case DataType.Int8Array:
                case DataType.Int16Array:
                case DataType.Int32Array:
                case DataType.Int64Array:
                    return UnpackSigned(ElementWidth(type), bytes);
                case DataType.Uint8Array:
                case DataType.Uint16Array:
                case DataType.Uint32Array:
                case DataType.Uint64Array:
                case DataType.DateTimeArray:
                    return UnpackUnsigned(ElementWidth(type), bytes);
                case DataType.FloatArray:
                    return UnpackFloats(bytes);
                case DataType.DoubleArray:
                    return UnpackDoubles(bytes);
                case DataType.BooleanArray:
                    return UnpackBooleans(bytes);
                case DataType.StringArray:
                    return UnpackStrings(bytes);
                default:
                    throw new NotSupportedException($"Array datatype {type} is not supported.");
            }
        }

        /// <summary>
        /// Gives bytes per packed element for the integer array types only; Pack and Unpack call
        /// this only from their integer cases, so the default throw is reached only if a float,
        /// boolean or string type is passed in.
        /// </summary>
        private static int ElementWidth(DataType type)
        {
            switch (type)
            {
                case DataType.Int8Array:
                case DataType.Uint8Array:
                    return 1;
                case DataType.Int16Array:
                case DataType.Uint16Array:
                    return 2;
                case DataType.Int32Array:
                case DataType.Uint32Array:
                    return 4;
                case DataType.Int64Array:
                case DataType.Uint64Array:
                case DataType.DateTimeArray:
                    return 8;
                default:
                    throw new NotSupportedException($"No element width for {type}.");
            }
        }

        private static byte[] PackIntegers(int width, long[] values, bool signed)
        {
            // Negative values are narrowed to their two's-complement bit pattern
            // before being written little-endian.
            var bytes = new byte[values.Length * width];
            for (int i = 0; i < values.Length; i++)
            {
                // The cast keeps the two's-complement bits and WriteLittleEndian keeps only the
                // low width bytes: -2 in an Int16Array becomes 0xFFFFFFFFFFFFFFFE, written as FE
                // FF.
                WriteLittleEndian(bytes.AsSpan(i * width, width), (ulong)values[i]);
            }
            return bytes;
        }

        private static byte[] PackIntegers(int width, ulong[] values, bool signed)
        {
            var bytes = new byte[values.Length * width];
            for (int i = 0; i < values.Length; i++)
            {
                WriteLittleEndian(bytes.AsSpan(i * width, width), values[i]);
            }
            return bytes;
        }

        private static long[] UnpackSigned(int width, byte[] bytes)
        {
            // Integer division drops a trailing partial element: 7 bytes at width 2 give 3 values
            // and the last byte is ignored.
            var values = new long[bytes.Length / width];
            for (int i = 0; i < values.Length; i++)
            {
                ulong raw = ReadLittleEndian(bytes.AsSpan(i * width, width));
                // Reading FE FF gives raw 0xFFFE, which SignExtend turns back into -2, so narrow
                // signed values survive the round trip.
                values[i] = SignExtend(raw, width);
            }
            return values;
        }

        private static ulong[] UnpackUnsigned(int width, byte[] bytes)
        {
            // Same truncation rule as UnpackSigned but with no sign extension, so FE FF at width 2
            // reads back as 65534.
            var values = new ulong[bytes.Length / width];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ReadLittleEndian(bytes.AsSpan(i * width, width));
            }
            return values;
        }

        private static byte[] PackFloats(float[] values)
        {
            var bytes = new byte[values.Length * sizeof(float)];
            for (int i = 0; i < values.Length; i++)
            {
                // The span runs to the end of the buffer; WriteSingleLittleEndian fills only its
                // first four bytes, so each element lands at its own offset.
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float)), values[i]);
            }
            return bytes;
        }

        private static byte[] PackDoubles(double[] values)
        {
            var bytes = new byte[values.Length * sizeof(double)];
            for (int i = 0; i < values.Length; i++)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(i * sizeof(double)), values[i]);
            }
            return bytes;
        }

        private static float[] UnpackFloats(byte[] bytes)
        {
            // Trailing bytes short of a whole float are ignored, as with the integer readers.
            var values = new float[bytes.Length / sizeof(float)];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * sizeof(float)));
            }
            return values;
        }

        private static double[] UnpackDoubles(byte[] bytes)
        {
            var values = new double[bytes.Length / sizeof(double)];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(i * sizeof(double)));
            }
            return values;
        }

        private static byte[] PackBooleans(bool[] values)
        {
            // The packed booleans are prefixed with the element count, since
            // the bit payload rounds up to whole bytes.
            int payload = (values.Length + 7) / 8;
            // Layout is a 4-byte little-endian element count followed by (n + 7) / 8 bitmap bytes;
            // for [true, false, true] that is 03 00 00 00 and then one bitmap byte.
            var bytes = new byte[sizeof(uint) + payload];
            WriteLittleEndian(bytes.AsSpan(0, sizeof(uint)), (uint)values.Length);

            for (int i = 0; i < values.Length; i++)
            {
                if (values[i])
                {
                    // Bits fill each byte from the most significant end, so element 0 sets 0x80
                    // and element 2 sets 0x20; the example above packs to A0, and unused low bits
                    // stay zero.
                    bytes[sizeof(uint) + (i / 8)] |= (byte)(0x80 >> (i % 8));
                }
            }
            return bytes;
        }

        private static bool[] UnpackBooleans(byte[] bytes)
        {
            // Input too short to hold the count decodes as an empty array rather than throwing.
            if (bytes.Length < sizeof(uint))
            {
                return Array.Empty<bool>();
            }

            uint declared = (uint)ReadLittleEndian(bytes.AsSpan(0, sizeof(uint)));
            // A truncated payload yields only the elements its bytes can carry.
            long available = (long)(bytes.Length - sizeof(uint)) * 8;
            // Example: a declared count of 20 with one payload byte yields 8 elements, since only
            // 8 bits are present.
            int count = (int)Math.Min(declared, available);
            var values = new bool[count];
            for (int i = 0; i < count; i++)
            {
                int offset = sizeof(uint) + (i / 8);
                // Reads bits in the same most-significant-first order that PackBooleans writes
                // them.
                values[i] = (bytes[offset] & (0x80 >> (i % 8))) != 0;
            }
            return values;
        }

        private static byte[] PackStrings(string[] values)
        {
            using var stream = new MemoryStream();
            foreach (string value in values)
            {
                // A null element is written as an empty string, so UnpackStrings returns it as an
                // empty string, not null.
                byte[] encoded = Encoding.UTF8.GetBytes(value ?? string.Empty);
                stream.Write(encoded, 0, encoded.Length);
                stream.WriteByte(0); // null-terminate each element
            }
            // An empty input array packs to zero bytes.
            return stream.ToArray();
        }

        private static string[] UnpackStrings(byte[] bytes)
        {
            var values = new List<string>();
            int start = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each zero byte ends one element, so two adjacent terminators yield an empty
                // string between them.
                if (bytes[i] == 0)
                {
                    values.Add(Encoding.UTF8.GetString(bytes, start, i - start));
                    start = i + 1;
                }
            }
            // Trailing bytes with no terminator still carry a final element.
            if (start < bytes.Length)
            {
                // This runs only when bytes remain after the last terminator, so normally
                // terminated input adds nothing here and empty input returns an empty array.
                values.Add(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
            }
            return values.ToArray();
        }

        private static void WriteLittleEndian(Span<byte> dest, ulong value)
        {
            for (int i = 0; i < dest.Length; i++)
            {
                // Writes byte i from bits 8i upward, so a span shorter than 8 bytes keeps only the
                // low-order bytes of value.
                dest[i] = (byte)(value >> (8 * i));
            }
        }

        private static ulong ReadLittleEndian(ReadOnlySpan<byte> src)
        {
            ulong value = 0;
            for (int i = 0; i < src.Length; i++)
            {
                // Assembles the value low byte first; for spans under 8 bytes the upper bits stay
                // zero, and SignExtend handles the sign.
                value |= (ulong)src[i] << (8 * i);
            }
            return value;
        }

        private static long SignExtend(ulong raw, int width)
        {
            switch (width)
            {
                // Each case treats the low bits as a signed value of that width and widens it with
                // its sign: raw 0x80 at width 1 becomes -128.
                case 1: return unchecked((sbyte)(byte)raw);
                case 2: return unchecked((short)(ushort)raw);
                case 4: return unchecked((int)(uint)raw);
                // Width 8 needs no extension; the cast only treats all 64 bits as signed.
                default: return unchecked((long)raw);
            }
        }
    }
}

/*
 * Decides whether a tag's declared DATA_TYPE agrees with what the PLC reports, so that a
 * mismatched value is not published. One check compares byte sizes and throws
 * AllenBradleyTypeMismatchException on a mismatch. The other compares a CIP type code with the
 * declared type and returns a message, or null when there is nothing to report.
 * BuildReadTagRequest builds the raw request, and TryParseReadTagReply reads that code from its
 * reply. Only plain symbol addresses and fixed-width numeric types are type-checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Serilog;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Derives from InvalidOperationException, so callers that catch that base type also catch size
    /// mismatches.
    /// </summary>
    public sealed class AllenBradleyTypeMismatchException : InvalidOperationException
    {
        public AllenBradleyTypeMismatchException(string message) : base(message) { }
    }

    internal static class AllenBradleyTypeCheck
    {
        private const byte ReadTagService = 0x4C;
        private const byte ReadTagReply = 0xCC;

        /// <summary>
        /// Only 2-, 4- and 8-byte declarations are compared, so a 1-byte or any other length passes
        /// unchecked.
        /// </summary>
        internal static bool IsSizeChecked(int declaredLength)
        {
            switch (declaredLength)
            {
                case 2:
                case 4:
                case 8:
                    return true;

                default:
                    return false;
            }
        }

        internal static void ValidateReadSize(
            string address, int declaredLength, int plcSize)
        {
            // For example, a declared length of 4 with plcSize 2 throws, while a declared length
            // of 1 returns whatever the PLC size is.
            if (!IsSizeChecked(declaredLength) || plcSize == declaredLength)
            {
                return;
            }

            throw new AllenBradleyTypeMismatchException(
                $"Tag '{address}' is {plcSize} byte(s) in the PLC but its DATA_TYPE is {declaredLength} byte(s) wide; " +
                "the declared type does not match the PLC tag, so no value is published.");
        }

        /// <summary>
        /// Codes come in pairs that share a width, for example 0xC4 and 0xC8 are both 4-byte
        /// integers. Unknown codes return false with width 0.
        /// </summary>
        internal static bool TryDescribeCipType(ushort code, out int width, out bool isFloat)
        {
            isFloat = false;

            switch (code)
            {
                case 0xC2:
                case 0xC6:
                    width = 1;
                    return true;

                case 0xC3:
                case 0xC7:
                    width = 2;
                    return true;

                case 0xC4:
                case 0xC8:
                    width = 4;
                    return true;

                case 0xC5:
                case 0xC9:
                    width = 8;
                    return true;

                case 0xCA:
                    width = 4;
                    isFloat = true;
                    return true;

                case 0xCB:
                    width = 8;
                    isFloat = true;
                    return true;

                default:
                    width = 0;
                    return false;
            }
        }

        /// <summary>
        /// Both conditions must hold; otherwise DescribeMismatch reports nothing for this tag.
        /// </summary>
        internal static bool IsTypeChecked(OTDataType declared, string address)
        {
            return IsPlainSymbol(address)
                && TryDeclaredShape(declared, out _, out _);
        }

        private static bool TryDeclaredShape(OTDataType declared, out int width, out bool isFloat)
        {
            isFloat = false;

            switch (declared)
            {
                case OTDataType.INT8:
                case OTDataType.UINT8:
                    width = 1;
                    return true;

                case OTDataType.INT16:
                case OTDataType.UINT16:
                case OTDataType.WORD:
                    width = 2;
                    return true;

                case OTDataType.INT32:
                case OTDataType.UINT32:
                case OTDataType.DWORD:
                    width = 4;
                    return true;

                case OTDataType.INT64:
                case OTDataType.UINT64:
                case OTDataType.LWORD:
                    width = 8;
                    return true;

                case OTDataType.FLOAT:
                    width = 4;
                    isFloat = true;
                    return true;

                case OTDataType.DOUBLE:
                    width = 8;
                    isFloat = true;
                    return true;

                default:
                    width = 0;
                    return false;
            }
        }

        /// <summary>
        /// "Motor_1" passes, while "1Motor", "Tank.Level" and "Arr[0]" fail on the first character,
        /// the dot and the brackets.
        /// </summary>
        internal static bool IsPlainSymbol(string address)
        {
            if (string.IsNullOrEmpty(address) || (!char.IsLetter(address[0]) && address[0] != '_'))
            {
                return false;
            }

            foreach (char character in address)
            {
                if (!char.IsLetterOrDigit(character) && character != '_')
                {
                    return false;
                }
            }

            return true;
        }

        internal static string DescribeMismatch(string address, OTDataType declared, ushort cipCode)
        {
            // A null result means either the tag is not checked or the PLC code is not one of the
            // known numeric codes.
            if (!IsTypeChecked(declared, address) ||
                !TryDeclaredShape(declared, out int declaredWidth, out bool declaredIsFloat) ||
                !TryDescribeCipType(cipCode, out int tagWidth, out bool tagIsFloat))
            {
                return null;
            }

            // Width and float flag must both match. A declared FLOAT (4 bytes, float) against code
            // 0xC4 (4 bytes, integer) still yields a message.
            if (declaredWidth == tagWidth && declaredIsFloat == tagIsFloat)
            {
                return null;
            }

            return $"Tag '{address}' is {Describe(tagWidth, tagIsFloat)} in the PLC (CIP type 0x{cipCode:X2}) but its " +
                $"DATA_TYPE is {declared} ({Describe(declaredWidth, declaredIsFloat)}); no value is published.";
        }

        private static string Describe(int width, bool isFloat)
        {
            return isFloat ? $"a {width * 8}-bit float" : $"a {width * 8}-bit integer";
        }

        internal static byte[] BuildReadTagRequest(string symbol)
        {
            byte[] name = Encoding.ASCII.GetBytes(symbol);
            // An odd-length name gets one zero pad byte, so the path stays a whole number of
            // 16-bit words.
            int pad = name.Length % 2;
            // The word count covers the two header bytes plus the padded name. "Tank" gives
            // (2+4)/2 = 3 and "Pump1" gives (2+5+1)/2 = 4.
            int pathWords = (2 + name.Length + pad) / 2;

            var request = new List<byte>(name.Length + 8)
            {
                ReadTagService,
                (byte)pathWords,
                0x91,
                (byte)name.Length
            };
            request.AddRange(name);

            if (pad == 1)
            {
                request.Add(0x00);
            }

            // Element count 1 as a little-endian 16-bit value. "Tank" yields 10 bytes: 0x4C, 3,
            // 0x91, 4, the four name bytes, 0x01, 0x00.
            request.Add(0x01);
            request.Add(0x00);

            return request.ToArray();
        }

        internal static bool TryParseReadTagReply(ReadOnlySpan<byte> reply, out ushort cipCode)
        {
            cipCode = 0;

            // Rejects short replies, a wrong reply code in byte 0, and any nonzero status in byte
            // 2.
            if (reply.Length < 6 || reply[0] != ReadTagReply || reply[2] != 0x00)
            {
                return false;
            }

            int pathSize = reply[3];
            // Byte 3 counts 16-bit words to skip before the type code. A value of 0 puts the code
            // at bytes 4-5, and a value of 1 puts it at bytes 6-7.
            int typeOffset = 4 + (pathSize * 2);

            if (reply.Length < typeOffset + 2)
            {
                return false;
            }

            // Little-endian: the bytes 0xC4, 0x00 give 0x00C4.
            cipCode = (ushort)(reply[typeOffset] | (reply[typeOffset + 1] << 8));
            return true;
        }
    }
}

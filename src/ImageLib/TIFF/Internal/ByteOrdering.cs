namespace CALTADEX.ImageLib.TIFF.Internal
{
    /// <summary>
    /// Abstract class defining byte ordering (TIFF specification 3; Section 2)
    /// </summary>
    public abstract class ByteOrdering
    {
        /// <summary>
        /// Motorola byte ordering (Big-Endian)
        /// </summary>
        public static MotorolaValues Motorola { get; } = new MotorolaValues();
        /// <summary>
        /// Intel byte ordering (Little-Endian)
        /// </summary>
        public static IntelValues Intel { get; } = new IntelValues();
    }

    /// <summary>
    /// Motorola (Big-endian) byte ordering type used in TIFF files
    /// </summary>
    public class MotorolaValues : IByteConversion
    {
        /// <summary>
        /// Convert an 4 byte unsigned integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">4 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>unsigned integer</returns>
        public uint ToUInt32(byte[] chunk, int offset)
        {
            // Big-endian: the first byte becomes the most significant. Bytes 12 34 56 78 give
            // 0x12345678.
            uint result = 0;
            for (int i = 0; i < 4; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 4 byte signed integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">4 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>signed integer</returns>
        public int ToInt32(byte[] chunk, int offset)
        {
            // The first byte's top bit lands in the sign bit, so FF FF FF FE gives -2.
            int result = 0;
            for (int i = 0; i < 4; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 2 byte signed integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">2 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>signed integer</returns>
        public short ToInt16(byte[] chunk, int offset)
        {
            // Built unsigned and then cast, so the top bit becomes the sign. FF FE gives -2.
            ushort result = 0;
            for (int i = 0; i < 2; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return (short)result;
        }

        /// <summary>
        /// Convert an 2 byte unsigned integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">2 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>unsigned integer</returns>
        public ushort ToUInt16(byte[] chunk, int offset)
        {
            ushort result = 0;
            for (int i = 0; i < 2; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public char ToChar(byte[] chunk, int offset)
        {
            // Maps the byte straight to the char with the same code, 0 to 255; no text decoding is
            // applied.
            return (char)chunk[offset];
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public byte ToByte(byte[] chunk, int offset)
        {
            return chunk[offset];
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public sbyte ToSByte(byte[] chunk, int offset)
        {
            return (sbyte)chunk[offset];
        }

        /// <summary>
        /// write signed integer 32 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(int value, byte[] result)
        {
            // Always writes result[0..3] starting at index 0, so result needs at least 4 bytes.
            // 0x12345678 is written as 12 34 56 78.
            for (int i = 3; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write unsigned integer 32 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(uint value, byte[] result)
        {
            for (int i = 3; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write signed integer 16 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(short value, byte[] result)
        {
            // Writes result[0..1] with the high byte first, so 0x1234 is written as 12 34.
            for (int i = 1; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write unsigned integer 16 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(ushort value, byte[] result)
        {
            for (int i = 1; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        #region Used in Bitmap Readers
        /// <summary>
        /// Reorder the byte ordering for an 8 bit quantity.
        /// </summary>
        /// <param name="value">byte array position 0 only as input</param>
        /// <returns>byte</returns>
        public byte LeadingBytesToByte(uint value)
        {
            // With value produced by this ordering's ToUInt32, the first byte of the field sits in
            // bits 24-31. A field 7F 00 00 00 gives 0x7F.
            return (byte)(value >> 24);
        }

        /// <summary>
        /// Reorder the byte ordering for an 8 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>sbyte</returns>
        public sbyte LeadingBytesToSByte(uint value)
        {
            return (sbyte)(value >> 24);
        }

        /// <summary>
        /// Reorder the byte ordering for an 16 bit quantity.
        /// </summary>
        /// <param name="value">2 bytes input as an uint32</param>
        /// <returns>Int16</returns>
        public short LeadingBytesToInt16(uint value)
        {
            // The first two field bytes occupy the upper half of value, so 12 34 00 00 gives
            // 0x1234.
            return (short)(value >> 16);
        }

        /// <summary>
        /// Reorder the byte ordering for an 16 bit quantity.
        /// </summary>
        /// <param name="value">2 bytes input as an uint32</param>
        /// <returns>UInt16</returns>
        public ushort LeadingBytesToUInt16(uint value)
        {
            return (ushort)(value >> 16);
        }

        /// <summary>
        /// Reorder the byte ordering for an 32 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>Int32</returns>
        public int LeadingBytesToInt32(uint value)
        {
            // No reordering is needed at full width; the bits are only reinterpreted, so
            // 0xFFFFFFFF gives -1.
            return (int)value;
        }

        /// <summary>
        /// Reorder the byte ordering for an 32 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>UInt32</returns>
        public uint LeadingBytesToUInt32(uint value)
        {
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Intel (little-endian) byte ordering type used in TIFF files
    /// </summary>
    public class IntelValues : IByteConversion
    {
        /// <summary>
        /// Convert an 4 byte unsigned integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">4 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>unsigned integer</returns>
        public uint ToUInt32(byte[] chunk, int offset)
        {
            // Little-endian: the last byte becomes the most significant. Bytes 78 56 34 12 give
            // 0x12345678.
            uint result = 0;
            for (int i = 3; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 4 byte signed integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">4 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>signed integer</returns>
        public int ToInt32(byte[] chunk, int offset)
        {
            // The last byte's top bit becomes the sign, so FE FF FF FF gives -2.
            int result = 0;
            for (int i = 3; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 2 byte signed integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">2 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>signed integer</returns>
        public short ToInt16(byte[] chunk, int offset)
        {
            // Built unsigned and then cast, so FE FF gives -2.
            ushort result = 0;
            for (int i = 1; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return (short)result;
        }

        /// <summary>
        /// Convert an 2 byte unsigned integer in the given byte ordering
        /// </summary>
        /// <param name="chunk">2 bytes</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>unsigned integer</returns>
        public ushort ToUInt16(byte[] chunk, int offset)
        {
            ushort result = 0;
            for (int i = 1; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public char ToChar(byte[] chunk, int offset)
        {
            return (char)chunk[offset];
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public byte ToByte(byte[] chunk, int offset)
        {
            return chunk[offset];
        }

        /// <summary>
        /// Convert an 1 byte character in the given byte ordering
        /// </summary>
        /// <param name="chunk">1 byte</param>
        /// <param name="offset">offset into chunk to start conversion</param>
        /// <returns>character</returns>
        public sbyte ToSByte(byte[] chunk, int offset)
        {
            return (sbyte)chunk[offset];
        }

        /// <summary>
        /// write signed integer 32 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(int value, byte[] result)
        {
            // Writes result[0..3] low byte first, so 0x12345678 is written as 78 56 34 12. Result
            // needs at least 4 bytes.
            for (int i = 0; i < 4; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write unsigned integer 32 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(uint value, byte[] result)
        {
            for (int i = 0; i < 4; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write signed integer 16 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(short value, byte[] result)
        {
            for (int i = 0; i < 2; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// write unsigned integer 16 bit value in byte ordering
        /// </summary>
        /// <param name="value">value to write</param>
        /// <param name="result">result buffer</param>
        public void ToBytes(ushort value, byte[] result)
        {
            for (int i = 0; i < 2; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        #region Used in Bitmap Readers
        /// <summary>
        /// Reorder the byte ordering for an 8 bit quantity.
        /// </summary>
        /// <param name="value">byte array position 0 only as input</param>
        /// <returns>byte</returns>
        public byte LeadingBytesToByte(uint value)
        {
            // With value produced by this ordering's ToUInt32, the first byte of the field is the
            // low byte. A field 7F 00 00 00 gives 0x7F.
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// Reorder the byte ordering for an 8 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>sbyte</returns>
        public sbyte LeadingBytesToSByte(uint value)
        {
            return (sbyte)(value & 0xFF);
        }

        /// <summary>
        /// Reorder the byte ordering for an 16 bit quantity.
        /// </summary>
        /// <param name="value">2 bytes input as an uint32</param>
        /// <returns>Int16</returns>
        public short LeadingBytesToInt16(uint value)
        {
            // The first two field bytes form the low half of value, so 34 12 00 00 gives 0x1234.
            return (short)(value & 0xFFFF);
        }

        /// <summary>
        /// Reorder the byte ordering for an 16 bit quantity.
        /// </summary>
        /// <param name="value">2 bytes input as an uint32</param>
        /// <returns>UInt16</returns>
        public ushort LeadingBytesToUInt16(uint value)
        {
            return (ushort)(value & 0xFFFF);
        }

        /// <summary>
        /// Reorder the byte ordering for an 32 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>Int32</returns>
        public int LeadingBytesToInt32(uint value)
        {
            return (int)value;
        }

        /// <summary>
        /// Reorder the byte ordering for an 32 bit quantity.
        /// </summary>
        /// <param name="value">4 bytes input as an uint32</param>
        /// <returns>UInt32</returns>
        public uint LeadingBytesToUInt32(uint value)
        {
            return value;
        }
        #endregion
    }
}

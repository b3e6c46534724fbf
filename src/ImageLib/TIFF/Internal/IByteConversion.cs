namespace CALTADEX.ImageLib.TIFF.Internal
{
    ///<summary>
    ///Interface for converting between between sequences of bytes in TIFF
    ///files and CLR types
    ///</summary>
    internal interface IByteConversion
    {
        //Conversion from bytes

        uint ToUInt32(byte[] chunk, int offset);

        /// <summary>
        /// Each method reads a value starting at offset within chunk, in the byte order of the
        /// file.
        /// </summary>
        int ToInt32(byte[] chunk, int offset);

        short ToInt16(byte[] chunk, int offset);

        ushort ToUInt16(byte[] chunk, int offset);

        byte ToByte(byte[] chunk, int offset);

        sbyte ToSByte(byte[] chunk, int offset);

        char ToChar(byte[] chunk, int offset);

        //Conversion back to bytes

        void ToBytes(int value, byte[] result);
        /// <summary>
        /// Writes value into result, which must be at least as long as the type's size.
        /// </summary>
        void ToBytes(uint value, byte[] result);
        void ToBytes(short value, byte[] result);
        void ToBytes(ushort value, byte[] result);

        //Leading-byte conversion (TIFF specifies left-aligned conversion)
        byte LeadingBytesToByte(uint value);
        /// <summary>
        /// A value shorter than 4 bytes that sits inline in a 4-byte entry field is left-aligned,
        /// so these take its leading bytes, not its low-order bits.
        /// </summary>
        sbyte LeadingBytesToSByte(uint value);
        short LeadingBytesToInt16(uint value);
        ushort LeadingBytesToUInt16(uint value);
        int LeadingBytesToInt32(uint value);
        uint LeadingBytesToUInt32(uint value);
    }
}

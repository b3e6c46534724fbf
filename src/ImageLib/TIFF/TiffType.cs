namespace CALTADEX.ImageLib.TIFF;

/// <summary>
/// Values are the TIFF field-type codes written in each directory entry and must not be renumbered.
/// </summary>
public enum TiffType
{
    // Base type system
    // Uninterpreted unsigned byte
    @byte = 1,

    // 8-bit byte that contains a 7-bit
    // ASCII code; the last byte
    // must be zero.
    ascii = 2,

    // 16-bit ushort
    word = 3,

    // 32-bit unsigned integer
    dword = 4,

    // Two longs: numerator and denominator
    rational = 5,

    /// <summary>
    /// An 8-bit signed (twos-complement) integer.
    /// </summary>
    signedbyte = 6,

    // An 8-bit byte that may contain anything, 
    // depending on the definition of the field.
    undefine = 7,

    // A 16-bit (2-byte) signed (2-byte)
    // short.
    signedshort = 8,

    // A signed (twos-complement) long.
    signedlong = 9,

    // Two SLONGs: the first represents the
    // numerator of a fraction, the second 
    // the denominator
    signedrational = 10,

    // Single precision (4-byte) IEEE format
    ffloat = 11,

    // Double precision (8-byte) 
    // format.
    fdouble = 12
}

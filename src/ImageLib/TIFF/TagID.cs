/*
 * Gives names to numeric TIFF tag codes, so a code can be cast to this enum and compared by name.
 * Codes outside the listed values still cast, but they have no named member.
 */
using System;

namespace CALTADEX.ImageLib.TIFF;

public enum TagID
{
    /// <summary>
    /// 0xFE and 0xFF are decimal 254 and 255, directly below ImageWidth.
    /// </summary>
    NewSubFileType = 0xFE,
    SubFileType = 0xFF,
    ImageLength = 257,
    ImageWidth = 256,
    RowsPerStrip = 278,
    StripByteCounts = 279,
    StripOffsets = 273,
    BitsPerSample = 258,
    Compression = 259,
    PhotometricInterpretation = 262,
    ImageDescription = 270,
    Make = 271,
    Model = 272,
    SamplesPerPixel = 277,
    MinSampleValue = 280,
    MaxSampleValue = 281,
    XResolution = 282,
    YResolution = 283,
    PlanarConfiguration = 284,
    XPosition = 286,
    YPosition = 287,
    GreyResponseUnit = 290,
    GreyResponseCurve = 291,
    ResolutionUnit = 296,
    /// <summary>
    /// 0x131 and 0x132 equal decimal 305 and 306.
    /// </summary>
    Software = 0x131,
    DateTime = 0x132,
    Artist = 315,
    Predictor = 317,
    ColorMap = 320,
    TileWidth = 322,
    TileLength = 323,
    TileOffsets = 324,
    ExtraSamples = 338,

    // Taken from TIFF_Exif_Format_Guide.pdf
    MolecularDynamicsFileTag = 33445,
    MolecularDynamicsScalePixel = 33446,
    MolecularDynamicsColorTable = 33447,
    MolecularDynamicsLabName = 33448,
    MolecularDynamicsSampleInformation = 33449,
    MolecularDynamicsPreparationDate = 33450,
    MolecularDynamicsPreparationTime = 33451,
    MolecularDynamicsFileUnits = 33452,

    Photoshop = 34377,
    AzureImageInfo = 40092,

    MelanieOD = 36864,

    /// <summary>
    /// Members here are not in numeric order; only the assigned values matter.
    /// </summary>
    NLD_SOURCEIMAGE_TAG = 50482,
    NLD_NEW_INTEN_CAL_PARAMS = 50480,
    NLD_NEW_INTEN_CAL_CURVE_POINTS = 50481,
    TL_CALIBRATION_2019 = 50500,
    TL_ED_HISTORY = 50501,
    TL_CALIBRATION_2021 = 50502,

    /// <summary>
    /// 0xff00 is decimal 65280, the largest code listed.
    /// </summary>
    CytivaHash = 0xff00,
    CytivaHashLocation = 0xfeff,  // hole 82 from Cytiva, relative to end of file
}

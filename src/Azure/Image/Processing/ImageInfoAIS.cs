/*
 * Holds image metadata as plain settable properties. There are five channel records, each created
 * with its own empty instance, so a new object starts with no null channel. Beside them are
 * capture settings and descriptive text.
 */
namespace Azure.Image.Processing;

/// <summary>
/// The image information of the AzureImageInfo TIFF tag, as far as Formatting_AIS reads it
/// </summary>
public class ImageInfoAIS
{
    public ImageChannelAIS RedChannel { get; set; } = new();
    public ImageChannelAIS GreenChannel { get; set; } = new();
    public ImageChannelAIS BlueChannel { get; set; } = new();
    public ImageChannelAIS GrayChannel { get; set; } = new();
    public ImageChannelAIS MixChannel { get; set; } = new();
    /// <summary>
    /// Only the red and green channels carry availability flags here.
    /// </summary>
    public bool IsRedChannelAvail { get; set; }
    public bool IsGreenChannelAvail { get; set; }
    public int TrayType { get; set; }
    public int BinFactor { get; set; }
    public DateTime DateTime { get; set; }
    /// <summary>
    /// These strings start null, not empty, until something sets them.
    /// </summary>
    public string ProtocolType { get; set; }
    public string CaptureType { get; set; }
    public string ProtocolName { get; set; }
    public string Calibration { get; set; }
    public string SoftwareVersion { get; set; }
    public string Comment { get; set; }
}

/// <summary>
/// One channel's settings; a new instance holds zeroes and null strings until filled.
/// </summary>
public class ImageChannelAIS
{
    public double Exposure { get; set; }
    public string ExposureType { get; set; }
    public string DyeName { get; set; }
    public string ExcitationName { get; set; }
    public string EmissionName { get; set; }
    public int LightSource { get; set; }
    public int FilterPosition { get; set; }
    public int ApertureType { get; set; }
    public int FocusPosition { get; set; }
}

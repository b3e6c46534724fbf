/*
 * Defines fixed lookup tables of imaging settings: filter-wheel positions, light sources,
 * apertures, trays and dye presets, each held as a static array on an immutable positional record.
 * No code here searches the tables. Each row carries a 1-based Position equal to its array index
 * plus one, so row n sits at index n - 1. DyeType rows tie the other tables together by holding a
 * filter number and a light number whose values match Position values in FilterWheelOptions and
 * LightingTypeOptions. Because these are records, rows compare by value, so two separately built
 * rows with the same fields are equal.
 */
namespace Azure.Image.Processing
{
    /// <summary>
    /// Wavelength is a plain string and includes the entry "No Filter", so it cannot be parsed as a
    /// number for every row.
    /// </summary>
    public record FilterWheelType(int Position, string Wavelength, string DisplayName)
    {
        /// <summary>
        /// The array reference is readonly but its elements are not, so assigning an element at run
        /// time changes the table for every caller in the process.
        /// </summary>
        public static readonly FilterWheelType[] FilterWheelOptions = new[]
        {
            new FilterWheelType(1, "No Filter", "No Filter (--)"),
            new FilterWheelType(2, "595nm", "595nm (Orange EM)"),
            new FilterWheelType(3, "513nm", "513nm (Green EM)"),
            new FilterWheelType(4, "572nm", "572nm (Yellow EM)"),
            new FilterWheelType(5, "684nm", "684nm (FarRed EM)"),
            new FilterWheelType(6, "710nm", "710nm (IR700 EM)"),
            new FilterWheelType(7, "832nm", "832nm (IR800 EM)")
        };
    }

    /// <summary>
    /// FilterPosition matches a Position in FilterWheelOptions. For example, row 4, the 628nm red
    /// LED, names filter 5, which is the 684nm filter.
    /// </summary>
    public record LightType(int Position, int LightCode, int FilterPosition, string Wavelength, string DisplayName)
    {
        /// <summary>
        /// LightCode runs from 0 to 14 across positions 1 to 15, and position 16 then repeats code
        /// 1 from position 2, so a LightCode alone does not pick out one row. Wavelength is also
        /// free text here, mixing nanometre values with names such as "ECL" and "red".
        /// </summary>
        public static readonly LightType[] LightingTypeOptions = new[]
        {
            new LightType(1, 0, 1, "ECL", "ECL"),
            new LightType(2, 1, 2, "302nm", "302nm (Trans UV)"),
            new LightType(3, 2, 2, "365nm", "365nm (Trans UV)"),
            new LightType(4, 3, 5, "628nm", "628nm (Red LED)"),
            new LightType(5, 4, 4, "524nm", "524nm (Green LED)"),
            new LightType(6, 5, 3, "472nm", "472nm (Blue LED)"),
            new LightType(7, 6, 6, "658nm", "658nm (IR700 Laser)"),
            new LightType(8, 7, 7, "784nm", "784nm (IR800 Laser)"),
            new LightType(9, 8, 2, "460nm", "Epi Blue"),
            new LightType(10, 9, 2, "Epi White", "White"),
            new LightType(11, 10, 2, "Trans Visible+ (Orange Tray)", "Trans Visible+ (Orange Tray)"),
            new LightType(12, 11, 2, "red", "red LED"),
            new LightType(13, 12, 2, "green", "green LED"),
            new LightType(14, 13, 2, "blue", "blue LED"),
            new LightType(15, 14, 1, "Trans White Table", "Trans White Table"),
            new LightType(16, 1, 2, "Trans Visible (Orange Tray)", "Trans Visible (Orange Tray)")
        };
    }

    /// <summary>
    /// FStop holds the f-number as text, so comparing apertures numerically needs a parse. The
    /// label "Max." at position 1 pairs with 1.2.
    /// </summary>
    public record ApertureType(int Position, string FStop, string DisplayName)
    {
        /// <summary>
        /// Rows are ordered from the smallest f-number, 1.2 at position 1, to the largest, 16.0 at
        /// position 5, so a higher Position means a larger f-number.
        /// </summary>
        public static readonly ApertureType[] ApertureTypeOptions = new[]
        {
            new ApertureType(1, "1.2", "Max."),
            new ApertureType(2, "2.0", "f1:2"),
            new ApertureType(3, "2.8", "f1:2.8"),
            new ApertureType(4, "4.0", "f1:4"),
            new ApertureType(5, "16.0", "f1:16")
        };
    }

    /// <summary>
    /// A tray carries only a position and a label, with no other settings tied to it in these
    /// records.
    /// </summary>
    public record TrayType(int Position, string DisplayName)
    {
        /// <summary>
        /// "Trans White Table" also appears as a light source at LightType position 15, but nothing
        /// in this code links the two.
        /// </summary>
        public static readonly TrayType[] TrayTypeOptions = new[]
        {
            new TrayType(1, "Bottom Shelf"),
            new TrayType(2, "Top Shelf"),
            new TrayType(3, "Trans White Table"),
            new TrayType(4, "White Tray")
        };
    }

    /// <summary>
    /// FilterType and LightType are plain ints, not the records of the same name, and hold Position
    /// values. For example, Cy5 gives filter 5 (684nm) and light 4 (628nm red LED). SampleType is a
    /// comma-separated list such as "1,2,3,4", so testing whether it contains a given type means
    /// splitting the string rather than comparing it whole.
    /// </summary>
    public record DyeType(int Position, int FilterType, int LightType, string SampleType, string DisplayName)
    {
        /// <summary>
        /// Several dyes share the same filter and light pair, so that pair does not identify a dye.
        /// For example, AzureRed, AzureSpectra 550, Cy3, DyLight 550 and TotalStain Q all use
        /// filter 4 with light 5.
        /// </summary>
        public static readonly DyeType[] DyeTypeOptions = new[]
        {
            new DyeType(Position: 1, FilterType: 1, LightType: 1, SampleType: "1", DisplayName: "Chemiluminescence"),
            new DyeType(Position: 2, FilterType: 5, LightType: 4, SampleType: "1", DisplayName: "Blue Ladder (Red Fl.)"),
            new DyeType(Position: 3, FilterType: 6, LightType: 7, SampleType: "1", DisplayName: "Blue Ladder (NIR Fl.700)"),
            new DyeType(Position: 4, FilterType: 4, LightType: 5, SampleType: "1,2", DisplayName: "AzureRed"),
            new DyeType(Position: 5, FilterType: 3, LightType: 6, SampleType: "2", DisplayName: "AzureSpectra 490"),
            new DyeType(Position: 6, FilterType: 4, LightType: 5, SampleType: "2", DisplayName: "AzureSpectra 550"),
            new DyeType(Position: 7, FilterType: 5, LightType: 4, SampleType: "2", DisplayName: "AzureSpectra 650"),
            new DyeType(Position: 8, FilterType: 6, LightType: 7, SampleType: "2", DisplayName: "AzureSpectra 700"),
            new DyeType(Position: 9, FilterType: 7, LightType: 8, SampleType: "2", DisplayName: "AzureSpectra 800"),
            new DyeType(Position: 10, FilterType: 5, LightType: 4, SampleType: "3", DisplayName: "Coomassie Blue (Red Fl.)"),
            new DyeType(Position: 11, FilterType: 6, LightType: 7, SampleType: "3", DisplayName: "Coomassie Blue (NIR Fl.700)"),
            new DyeType(Position: 12, FilterType: 2, LightType: 16, SampleType: "3", DisplayName: "Coomassie Blue (Orange Tray)"),
            new DyeType(Position: 13, FilterType: 1, LightType: 15, SampleType: "3", DisplayName: "Coomassie Blue (Trans White Table)"),
            new DyeType(Position: 14, FilterType: 3, LightType: 6, SampleType: "2", DisplayName: "Cy2"),
            new DyeType(Position: 15, FilterType: 4, LightType: 5, SampleType: "2", DisplayName: "Cy3"),
            new DyeType(Position: 16, FilterType: 5, LightType: 4, SampleType: "2", DisplayName: "Cy5"),
            new DyeType(Position: 17, FilterType: 2, LightType: 3, SampleType: "2", DisplayName: "DyLight 488 (UV Ex)"),
            new DyeType(Position: 18, FilterType: 3, LightType: 6, SampleType: "2", DisplayName: "DyLight 488"),
            new DyeType(Position: 19, FilterType: 4, LightType: 5, SampleType: "2", DisplayName: "DyLight 550"),
            new DyeType(Position: 20, FilterType: 5, LightType: 4, SampleType: "2", DisplayName: "DyLight 650"),
            new DyeType(Position: 21, FilterType: 6, LightType: 7, SampleType: "2", DisplayName: "DyLight 680"),
            new DyeType(Position: 22, FilterType: 2, LightType: 2, SampleType: "4", DisplayName: "Ethidium Bromide"),
            new DyeType(Position: 23, FilterType: 3, LightType: 6, SampleType: "2", DisplayName: "Fluorescent Protein GFP"),
            new DyeType(Position: 24, FilterType: 6, LightType: 7, SampleType: "2", DisplayName: "IR700"),
            new DyeType(Position: 25, FilterType: 7, LightType: 8, SampleType: "2", DisplayName: "IR800"),
            new DyeType(Position: 26, FilterType: 6, LightType: 7, SampleType: "2", DisplayName: "IRDye 680RD"),
            new DyeType(Position: 27, FilterType: 7, LightType: 8, SampleType: "2", DisplayName: "IRDye 800CW"),
            new DyeType(Position: 28, FilterType: 2, LightType: 11, SampleType: "3", DisplayName: "Silver Stain"),
            new DyeType(Position: 29, FilterType: 2, LightType: 6, SampleType: "4", DisplayName: "SYBR Green"),
            new DyeType(Position: 30, FilterType: 2, LightType: 6, SampleType: "4", DisplayName: "SYBR Safe"),
            new DyeType(Position: 31, FilterType: 5, LightType: 6, SampleType: "2,3", DisplayName: "SYPRO Ruby"),
            new DyeType(Position: 32, FilterType: 4, LightType: 5, SampleType: "1,2", DisplayName: "TotalStain Q"),
            new DyeType(Position: 33, FilterType: 2, LightType: 2, SampleType: "1,2,3,4", DisplayName: "UV 302nm"),
            new DyeType(Position: 34, FilterType: 2, LightType: 3, SampleType: "4", DisplayName: "UV 365nm")
        };
    }
}

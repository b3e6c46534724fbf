namespace CALTADEX.ImageLib.Work;

using System;
using CALTADEX.f;

/// <summary>
/// Base for both result kinds; shapeRef is the only field they share.
/// </summary>
public abstract class Measurement {
    public int shapeRef { get; set; }
}

/// <summary>
/// The per-lane arrays and curve fields are null until assigned, despite default!, so they can only
/// be read after the measurement fills them.
/// </summary>
public class LineMeasurement : Measurement {
    public int length { get; set; }
    public int width { get; set; }

    // For each lane, store whether the lane is out-of-bounds.
    public Int16[]/*lane*/ oob { get; set; } = default!;

    // For each lane, store the raw pixel values measured along the
    // cursor.  Excludes background adjustment, and is unscaled.
    public double[]/*lane*/ profile { get; set; } = default!;

    public double profileMax { get; set; }
    public double profileSum { get; set; }

    // For each lane, store the profile as it appears raw in the
    // underlying image.  Important for converting image selections
    // to profile selections.
    public double[]/*lane*/ profileRaw { get; set; } = default!;

    public double profileRawMax { get; set; }
    public double profileRawSum { get; set; }

    // For each lane, for each point along the cursor, the partial or
    // full background level of that lane.  Also an unscaled result.
    // Based on cursor bounds.
    public double[]/*lane*/ bg { get; set; } = default!;

    public double bgMax { get; set; }
    public double bgSum { get; set; }

    // For each lane, estimate the boundary of the lane.
    public double[]/*lane*/ edgeMin { get; set; } = default!;

    // For each lane, store the signal volume.  Result is unscaled.
    // Based on cursor bounds.
    public double[]/*lane*/ volume { get; set; } = default!;

    public double volumeMax { get; set; }
    public double volumeSum { get; set; }

    public double[]/*lane*/ volumeRaw { get; set; } = default!;

    public double volumeRawMax { get; set; }
    public double volumeRawSum { get; set; }

    // The exact curve path followed by the measurement.
    public Vec2i[] curvePath { get; set; } = default!;

    // The bounding rectangle for the curve, unconstrained.  Useful for
    // reconstructing a profile plot.
    public Recti curveBounds { get; set; } = default!;
}

public class AreaMeasurement : Measurement {
    public int area { get; set; }

    /// <summary>
    /// A single flag for the whole shape, unlike the per-lane Int16 array on LineMeasurement.
    /// </summary>
    public bool oob { get; set; }

    // Unscaled volume of a shape, and its background level adjusted.
    //
    // @export
    public double volumeRaw { get; set; }

    // Unscaled volume of a shape.
    // @export
    public double volume { get; set; }

    // Unscaled volume of a background estimate, equal to size of shape times the level.
    // @export
    public double background { get; set; }

    // The level of background estimate, equal to unscaled value per pixel, on average.
    // @export
    public double backgroundLevel { get; set; }

    // @export
    public double min { get; set; }

    // @export
    public double max { get; set; }

    // @export
    public double mean { get; set; }

    // @export
    public double mode { get; set; }

    // Of pixels that are nonzero.  That is, if you remove all zero
    // pixels from the area, what is the median of the remaining pixels?
    //
    // (Note naming conflict with media)
    //
    // @export
    public double median { get; set; }

    // @export
    public double stddev { get; set; }
}

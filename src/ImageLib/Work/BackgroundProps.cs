/*
 * Holds background estimation settings as settable properties with defaults: method "none",
 * constant value "0", non-spot margin 4, and empty shape and point arrays.
 */
namespace CALTADEX.ImageLib.Work;

using CALTADEX.f;

public class BackgroundProps {
    public string backgroundMethod { get; set; } = "none";
    public string constantValue { get; set; } = "0";
    public int backgroundRadius { get; set; }
    public int[] backgroundShape { get; set; } = new int[0];
    public int nonSpotMargin { get; set; } = 4;
    public int laneEdgeSmoothing { get; set; }
    public Vec2[] manualPoints { get; set; } = new Vec2[0];
}

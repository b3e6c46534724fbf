/*
 * Positional records bundle request inputs over image slices; being records, they compare by value
 * rather than by reference.
 */
using CALTADEX.ImageLib.Work;


namespace CALTADEX.JSONBody;

public record RenderBody(f.Recti r, ImageSlice[] slice, uint outputWidth, string saturationColor, string fileOutput);
public record MeasureBody(MeasureShape[] shapes, ImageSlice[] slice);
public record AutoTraceBody(ImageSlice slice, int x, int y, double threshold, int bounds);

/*
 * Describes an object by its ordered scan lines, and derived members are left out of JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib.Work;

public record DetectedObject( List<ScanLine> body )
{
    [JsonIgnore]
    public ScanLine bottom => body[body.Count - 1];

    [JsonIgnore]
    public int area => body.Aggregate( 0, ( t, s ) => t + s.w );
}

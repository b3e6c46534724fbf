/*
 * Immutable record pairing an int with a double, compared by value across both.
 */
using System.Text.Json;

namespace CALTADEX.Port.D
{
    public record RfLineValue(int first, double second);
}

/*
 * Single-bit channel flags that can be combined with bitwise OR.
 */
namespace Azure.Image.Processing;

[Serializable]
public enum ImageChannelFlag : int
{
    None = 0,
    Red = 0x0001,
    Green = 0x0002,
    Blue = 0x0004,
    Gray = 0x0008,
    OverAll = 0x0010,
}

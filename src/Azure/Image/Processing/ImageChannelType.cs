/*
 * Sequential channel codes, not bits, so values cannot be combined.
 */
namespace Azure.Image.Processing;

[Serializable]
public enum ImageChannelType : int
{
    None = 0,
    Red = 1,
    Green = 2,
    Blue = 3,
    Gray = 4,
    Mix = 5,
}

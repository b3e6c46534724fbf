using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib.TIFF;

/// <summary>
/// A generic representation of a Tiff Image File Directory tag. The id and value are accessible directly (they are not interpreted in any way)
/// </summary>
public class Tag
{
    /// <summary>
    /// Construct an IFD tag
    /// </summary>
    /// <param name="id">The tag's id</param>
    /// <param name="value">The tag's value</param>
    public Tag(uint id, object value)
    {
        // The value is stored as given. Its type is only checked by the accessors.
        this.id = id;
        this.value = value;
    }

    /// <summary>
    /// Construct an IFD tag
    /// </summary>
    /// <param name="id">The tag's id</param>
    /// <param name="value">The tag's value</param>
    public Tag(TagID id, object value)
    {
        // The TagID is cast to its numeric id, so both constructors produce equal tags for the
        // same id.
        this.id = (uint)id;
        this.value = value;
    }

    /// <summary>
    /// The tag's id
    /// </summary>
    public uint id { get; }

    /// <summary>
    /// The tag's value. This may be of type: byte[], ushort[], uint[], string or double[]
    /// </summary>
    public object value { get; }

    /// <summary>
    /// Display the tag as a string suitable for human viewing or log files
    /// </summary>
    /// <returns>The tag in human-readable form</returns>
    public override string ToString() => $"{id} - {(TagID)id}";

    /// <summary>
    /// The tag's value as an array of bytes. If the underlying value is not an array of bytes this will be null.
    /// </summary>
    [JsonIgnore]
    public byte[] byteArrayValue => value as byte[];

    /// <summary>
    /// The tag's value as an array of unsiged shorts (ushorts = words in OpenCL). If the underlying value is not an 
    /// array of words this will be null.
    /// </summary>
    [JsonIgnore]
    public ushort[] wordArrayValue => value as ushort[];

    /// <summary>
    /// The tag's value as an array of unsigned integers. If the underlying value is not an array of uints this will be null.
    /// </summary>
    [JsonIgnore]
    public uint[] intArrayValue => value as uint[];

    /// <summary>
    /// The tag's oringinal value as an array of doubles (the TIFF Real type both rationals and floats).
    /// If the underlying value is not an array of realss this will be null.
    /// </summary>
    [JsonIgnore]
    public double[] realArrayValue => value as double[];

    /// <summary>
    /// The tag's original value as an array of integers if the value is a byte, word or uint array,
    /// or throws NotSupportedException for any other type.
    /// </summary>
    /// <returns>The integer array as a function (that does type conversion for you), and the length of the array in elements</returns>
    public (Func<int, uint>, int) integerArray() => integerArray(value);

    /// <summary>
    /// The accessor widens each element to uint and reads the captured array, so later changes to
    /// that array are visible through it.
    /// </summary>
    private static (Func<int, uint>, int) integerArray(object array)
    {
        if (array is byte[] b) return ((int i) => b[i], b.Length);
        if (array is ushort[] w) return ((int i) => w[i], w.Length);
        if (array is uint[] i) return ((int j) => i[j], i.Length);
        // Only byte, ushort and uint arrays qualify. double[] and string values throw here.
        throw new NotSupportedException("unsupported array type");
    }

    /// <summary>
    /// The value of the tag if it is just a single unsigned integer value.
    /// If the value is a word, int or byte array containing a single value then that value is returned.
    /// </summary>
    /// <exception cref="TiffReadException">The value is not one of the integer types or contains more than one value</exception>
    [JsonIgnore]
    public uint intValue
    {
        get
        {
            // A single-element array of any integer width is accepted. A double[], an empty array
            // or a longer array throws.
            if (value is ushort[] s && s.Length == 1)
                return s[0];

            if (value is uint[] i && i.Length == 1)
                return i[0];

            if (value is byte[] b && b.Length == 1)
                return b[0];

            throw new TiffReadException("Tag value is not a single integer");
        }
    }

    /// <summary>
    /// The tag's value as a string.
    /// </summary>
    /// <exception cref="TiffReadException">The value is not a string (i.e. if ANCII charset)</exception>
    [JsonIgnore]
    public string stringValue
    {
        get
        {
            if (value is string v) return v;
            throw new TiffReadException("Tag value is not a string");
        }
    }

    /// <summary>
    /// The tag's value as a single rational. This can also be accessed with the integer or real array methods
    /// if the value contains more than one rational for example for a gray-curve.
    /// </summary>
    [JsonIgnore]
    public double rationalValue
    {
        get
        {
            // Unlike intValue, real values are accepted here, and integer arrays are converted to
            // double.
            if (value is double[] d && d.Length == 1)
                return d[0];

            if (value is uint[] i && i.Length == 1)
                return i[0];

            if (value is ushort[] s && s.Length == 1)
                return s[0];

            if (value is byte[] b && b.Length == 1)
                return b[0];

            throw new TiffReadException("Tag value is not a single number");
        }
    }

    /// <summary>
    /// Returns the first tag with the id when ids repeat, or null when none matches.
    /// </summary>
    public static Tag find(Tag[] tags, TagID id)
        => tags.FirstOrDefault(t => t.id == (uint)id);
}

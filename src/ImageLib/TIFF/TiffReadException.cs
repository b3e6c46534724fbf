using System;
using System.IO.Compression;
using CALTADEX.ImageLib.TIFF.Internal;
using SixLabors.ImageSharp.Memory;

namespace CALTADEX.ImageLib.TIFF;

/// <summary>
/// Exception thrown when a tiff file is malformed or unreadable
/// </summary>
public class TiffReadException : Exception
{
    /// <summary>
    /// Apply default description "Tiff Read Exception"
    /// </summary>
    public TiffReadException() : base("Tiff Read Exception") { }

    /// <summary>
    /// Explain the problem
    /// </summary>
    /// <param name="message">The description of the problem</param>
    public TiffReadException(string message) : base(message) { }

    /// <summary>
    /// Wrap an inner exception that indicates the problem
    /// </summary>
    /// <param name="message">The description of the problem</param>
    /// <param name="inner">The exception that problem occurred</param>
    public TiffReadException(string message, Exception inner) : base(message, inner) { }
}

using System;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// This enumeration enlists the generally supported compression methods
	/// used by most archiving programs.
	/// </summary>
	/// <remarks> 
	/// <seealso cref="ICSharpCode.SharpZipLib.Zip.ZipEntry.CompressionMethod"/>
	/// <seealso href="http://www.pkware.com/business_and_developers/developer/appnote/">PKZIP Format info</seealso>
	///	</remarks>
	[CLSCompliant(false)]
	public enum CompressionMethod
	{
		/// <summary>
		/// Uncompressed 
		/// </summary>
		Stored   = 0,
		
		/// <summary>
		/// Deflated
		/// </summary>
		Deflated = 8,

		/// <summary>
		/// Deflated using a 64K window.
		/// </summary>
		Deflate64 = 9,
	
		/// <summary>
		/// BZip2
		/// </summary>
		BZip2    = 11,
		
		/// <summary>
		/// WinZip special for AES encryption
		/// </summary>
		WinZipAES = 99,
	}
}

/*
 * Defines a running checksum fed by single values or buffer slices, which can be read and reset.
 */
using System;

namespace ICSharpCode.SharpZipLib.Checksums {
	[CLSCompliant(false)]
	public interface IChecksum
	{
		long Value { get; }
		void Reset();
		void Update(int value);
		void Update(byte[] buffer);
		void Update(byte[] buffer, int offset, int count);
	}
}

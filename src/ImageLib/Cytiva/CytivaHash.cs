using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CALTADEX.ImageLib.Cytiva
{
    /// <summary>
    /// Contains methods pertaining to the verification step required by Cytiva's Amersham
    /// ImageQuant 800 imager.
    /// 
    /// The imager uses remote manufacturer validation before it will save images, verifying that
    /// the images its saving have not been altered after being taken.
    /// </summary>
    public static class CytivaHash
    {
        /// <summary>
        /// Files are checked only when the model tag names this imager and both the attester tag
        /// and its offset tag are present; any other file is reported as NotApplicable rather than
        /// NotVerified.
        /// </summary>
        public static Verification verify(Page img, string srcPath)
        {
            if (img.metadata.ContainsKey("272") &&               // Equivalent to TIFF.Device.Model
                (string)img.metadata["272"] == "Amersham ImageQuant 800" &&
                img.metadata.ContainsKey("65280") &&             // Equivalent to TIFF.Device.Attester
                img.metadata.ContainsKey("65279"))               // Equivalent to TIFF.Device.AttesterOffset
            {
                // Only the first entry of the offset tag is used, as the file position of the
                // stored digest.
                uint offset = ((uint[])img.metadata["65279"])[0];
                using EmbeddedHashStream hashstream = new(File.OpenRead(srcPath), offset);
                byte[] computed = hash(hashstream);
                byte[] attester = (byte[])img.metadata["65280"];
                // The lengths are compared first because Zip stops at the shorter sequence, so an
                // attester that matched only as a prefix would otherwise pass.
                bool valid = (computed.Length == attester.Length &&
                    computed.Zip(attester, (i, j) => i == j).All(x => x));
                return (valid ? Verification.Verified : Verification.NotVerified);
            }
            return Verification.NotApplicable;
        }

        internal static byte[] hash(Stream hashstream)
        {
            // The whole file is buffered at once, so the stream must report a Length and the file
            // must fit in a single byte array.
            byte[] mess = new byte[hashstream.Length];
            hashstream.Read(mess, 0, mess.Length);
            using HMACSHA256 hmac = new(Encoding.ASCII.GetBytes("HMAC_KEY_PLACEHOLDER"));
            return hmac.ComputeHash(mess, 0, mess.Length);
        }

        /// <summary>
        /// Returns the results of verifying that the pixel data has not been altered after saving
        /// </summary>
        public enum Verification
        {
            /// <summary>
            /// No verification has been performed
            /// </summary>
            None,
            /// <summary>
            /// Verification succeeded; image is untampered with
            /// </summary>
            Verified,
            /// <summary>
            /// Verification failed; image has been altered since being saved
            /// </summary>
            NotVerified,
            /// <summary>
            /// Image wasn't saved from an imager requiring verification
            /// </summary>
            NotApplicable,
        }

        /// <summary>
        /// Provides a filtering Stream Implementation that munges the hashed bytes in
        /// the stream in order to verify and validate the image TIFF.
        /// 
        /// Prevents the image TIFF data from changing after the TIFF is saved.
        /// </summary>
        private class EmbeddedHashStream(Stream baseStream, uint hashLocationInFile) : Stream
        {
            private readonly Stream baseStream = baseStream;
            private readonly uint hashLocationInFile = hashLocationInFile;

            /// <summary>
            /// Disposing this wrapper also disposes the wrapped file stream, so the using in verify
            /// closes the file.
            /// </summary>
            protected override void Dispose(bool disposing) {
                base.Dispose(disposing);
                baseStream.Dispose();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                long position = Position;
                int result = baseStream.Read(buffer, offset, count);
                // For a read of 256 bytes from position 0 with the digest at offset 100, start is
                // 100 and end is 132, so buffer bytes 100 to 131 are zeroed.
                if (position + count > hashLocationInFile)
                {
                    var start = Math.Max(0, hashLocationInFile - position);
                    var end = Math.Min(start + 32, hashLocationInFile + 32);
                    for (; start < end; start++)
                    {
                        buffer[start] = 0;
                    }
                }
                return result;
            }

            public override bool CanRead => baseStream.CanRead;

            public override bool CanSeek => baseStream.CanSeek;

            public override bool CanWrite => baseStream.CanWrite;

            public override long Length => baseStream.Length;

            public override long Position { get => baseStream.Position; set => baseStream.Position = value; }

            public override void Flush() => baseStream.Flush();

            public override long Seek(long offset, SeekOrigin origin) => baseStream.Seek(offset, origin);

            public override void SetLength(long value) => baseStream.SetLength(value);

            public override void Write(byte[] buffer, int offset, int count) => baseStream.Write(buffer, offset, count);
        }
    }
}

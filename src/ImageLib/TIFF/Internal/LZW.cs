using System;
using System.Collections.Generic;
using System.IO;

namespace CALTADEX.ImageLib.TIFF.Internal
{
    /// <summary>
    /// LZW Decoding Class used for TIFF image decompression
    /// </summary>
    internal class LZW : Stream
    {
        #region Private Fields

        /// <summary>
        /// Underlying stream from which to read compressed data.
        /// </summary>
        private readonly Stream stream;

        /// <summary>
        /// Indicator of whether we've uncompressed all data from the stream and output it (either as an End-Of-Information
        /// Code or by filling to the requested length).
        /// </summary>
        private bool endOfStream;

        /// <summary>
        /// The code (X) from the previous compression block (i.e. code at the start of the Output String description)
        /// </summary>
        private int oldCode;

        /// <summary>
        /// The first character of the Output String currently being produced.
        /// </summary>
        private byte character;

        /// <summary>
        /// length of the current code inputs in bits.
        /// </summary>
        private int codeLength;

        /// <summary>
        /// Valid bitmask of the current input code. i.e. a mask with codeLength bits set.
        /// </summary>
        private int codeMask;

        /// <summary>
        /// The next available value to be used when a new code is added to the table
        /// </summary>
        private int nextCode;

        /// <summary>
        /// Indicator of if we are processing the first byte from the stream. The first byte is just added into the
        /// decompression table, we don't actually have to look creating and entry or looking up a prefix, etc.
        /// </summary>
        private bool firstByte;

        #endregion

        #region Constants
        /// <summary>
        /// End Of Information code. Indicates End Of Information (EOI) code in the LZW Compression Stream
        /// </summary>
        private const int endCode = 257;

        /// <summary>
        /// Clear code. Indicates Clear Table (CT) code in LZW Decompression Stream
        /// </summary>
        private const int clearCode = 256;

        /// <summary>
        /// First free Code that we actually have to calculate. All codes lower than this code are 1-to-1 mapping to
        /// 0x00-FF (0..255).
        /// </summary>
        private const int firstCodeInTable = 258;

        /// <summary>
        /// Maximum code value in the decompression table.
        /// </summary>
        private const int maximumCode = 4096;

        /// <summary>
        /// Size of the decompression table.
        /// </summary>
        private const int tableSize = 3838;
        #endregion

        #region Private Variables
        /// <summary>
        /// Holds bit manipulation values when reading from the underlying stream.
        /// </summary>
        private uint inputBuffer;

        /// <summary>
        /// Stores the current number of bits read into the input buffer.
        /// </summary>
        private int bitsInInputBuffer;

        /// <summary>
        /// This is the decompression table (also known as the string table). It is a static array that holds string indexes (similar to
        /// Dictionary, except that it's much more memory conscious).
        /// </summary>
        private readonly DecompressionEntry[] decompressionTable;

        /// <summary>
        /// This is the stack table used for decompression and represents the current stack of bytes that has been decoded from the
        /// input string.
        /// </summary>
        private readonly Stack<byte> decompressionStack;
        #endregion

        /// <summary>
        /// Represents a Decompression Entry structure.
        /// </summary>
        private struct DecompressionEntry
        {
            /// <summary>
            /// The Last character to use when outputting this prefix.
            /// </summary>
            public byte Character;

            /// <summary>
            /// Previously discovered code that has to be used as a prefix when outputing this value.
            /// </summary>
            public int Code;
        }

        /// <summary>
        /// The table is cleared before any read, so decoding starts with 9-bit codes and expects a
        /// literal first. There are 3838 entries, one for each code from 258 to 4095.
        /// </summary>
        public LZW(Stream stream)
        {
            if(!stream.CanRead)
            {
                throw new InvalidOperationException("Stream cannot be read");
            }

            this.stream = stream;

            //this table should never have more than 4096 entries so we pre-size it that large.
            decompressionStack = new Stack<byte>(4096);

            //the decompression table is only 3838 entries long. No not ask me where the magic numbers come from, it's just the way it is.
            decompressionTable = new DecompressionEntry[tableSize];

            ClearTable();
        }

        private void SetCodeLength(int newLength)
        {
            //set the current code length. This tells us how many bits each code is long.
            //we start out at 9 bits but can go up to 12 bits. Once we reach 12 bits length we have to simply assume that all code inputs are 12 bits long.
            codeLength = newLength;
            // A 9-bit length gives a mask of 0x1FF.
            codeMask = (1 << codeLength) - 1;
        }

        /// <summary>
        /// Used to pop decompressed bytes off of the top of the output stack.
        /// </summary>
        private byte DecompressByte()
        {
            //first check if we have any decompressed bytes waiting to be output
            //if we don't then we have to go decode more data.
            if(decompressionStack.Count == 0)
            {
                FillDecompressionStack();
            }

            return decompressionStack.Pop();
        }

        /// <summary>
        /// Decodes an LZW code into a string and pushes that that string onto the decompression dream.
        /// </summary>
        private void FillDecompressionStack()
        {
            var code = GetCodeFromCompressionStream();

            // The first code after a clear is a literal. It is output as is and adds no table
            // entry, because no previous string exists yet.
            if(firstByte)
            {
                oldCode = code;
                character = (byte)oldCode;
                firstByte = false;
                decompressionStack.Push(character);
                return;
            }

            DecompressCode(code);

            //Here we merge the F(CODE) and X into a new table entry.
            //F(CODE) is to the first character of the String decoded from CODE (i.e. the top of the decompression stack after we decompress the code)
            //X is the old code (or the code we saw before).

            //in theory though, as we are only storing a single byte in the table and not the full prefix, we only have to remember the first byte of the code we just decoded.
            //remember even though we call it a stack however, we never actually remove anything from it. Code Prefixes remain intact for future re-use.
            character = decompressionStack.Peek();
            AddCode(character, oldCode);

            oldCode = code;
        }

        private int GetCodeFromCompressionStream()
        {
            // After End Of Information every further request throws. Read catches this and reports
            // how many bytes were filled.
            if(endOfStream)
            {
                throw new InvalidOperationException("IncompleteBlock");
            }

            int code = GetCode();
            if(code == endCode)
            {
                endOfStream = true;
                throw new InvalidOperationException("IncompleteBlock");
            }

            if(code == clearCode)
            {
                ClearTable();
                // A clear is followed by a literal, so the next code is read under the reset
                // table. Each consecutive clear recurses once.
                return GetCodeFromCompressionStream();
            }

            return code;
        }

        private int GetCode()
        {
            //read bytes from the input stream and put them into the input buffer until we have enough bits to form a complete code
            //codes are of variable length starting at 9 bits and increasing to a maximum of 12 bits.
            while(bitsInInputBuffer < codeLength)
            {
                // Codes are packed most significant bit first. Each new byte goes just below the
                // bits already held; at most 19 bits are held, so they fit in 32. At 9 bits, two
                // bytes fill bits 16-31 and the code is the top 9.
                inputBuffer |= GetByteFromCompressionStream() << (24 - bitsInInputBuffer);
                bitsInInputBuffer += 8;
            }

            //Peel off the next code which is codeLength bits long by taking the left 32-codelength bits and shifting them
            //32-bits - (32-codelength) = codelength bits which forms our next code into the code word.
            //and then mask off any garbage bits that may have shifted into the code word due to the shifting.
            var code = (int)((inputBuffer >> (32 - codeLength)) & codeMask);

            //shift the remaining bits left codelength bits so that the next read starts off where the last one left.
            inputBuffer <<= codeLength;
            bitsInInputBuffer -= codeLength;

            return code;
        }

        /// <summary>
        /// If the input ends before End Of Information, endOfStream stays false, so Read rethrows
        /// instead of returning a short count.
        /// </summary>
        private uint GetByteFromCompressionStream()
        {
            //read a single byte from the underlying stream and throw an exception if we try to read from it after the end of the stream.
            int data = stream.ReadByte();
            if(data < 0)
            {
                throw new InvalidOperationException("IncompleteBlock");
            }
            return (uint)data;
        }

        /// <summary>
        /// Existing entries are not wiped; they are overwritten as nextCode climbs again from 258.
        /// </summary>
        private void ClearTable()
        {
            //begin using new More codes which will get added to the end of the decompression table/
            //indexes of codes 0-255 are their own value.
            nextCode = firstCodeInTable;

            //reset the code size to the initial 9 bits.
            SetCodeLength(9);

            //reset that we should process the first byte.
            firstByte = true;
        }

        /// <summary>
        /// Takes the passed code and decompresses it into its value on the top of the decompression stack.
        /// </summary>
        /// <param name="code">the code to decompress</param>
        private void DecompressCode(int code)
        {
            //if the code is < 256 we already have the byte at code index in our decompression array.
            if(code <= 255)
            {
                decompressionStack.Push((byte)code);
                return;
            }

            //Check if we've seen this code before, this would be the case if we just did a Add operation and now here is where we process it.
            if(IsUnseen(code))
            {
                decompressionStack.Push(character);
                DecompressCodeLoop(oldCode);
                return;
            }

            //we've seen it before, yeah.
            DecompressCodeLoop(code);
        }

        private void DecompressCodeLoop(int code)
        {
            //loop through from this code to the base code adding each encoded character to the top of the decompression stack.
            while(code > 255)
            {
                //because internally our index array starts at 0 and the first code at 258 we just offset this doe by that amount
                //to get the real index into the decompression table.

                DecompressionEntry currentEntry = decompressionTable[code - firstCodeInTable];
                decompressionStack.Push(currentEntry.Character);

                code = currentEntry.Code;
            }

            decompressionStack.Push((byte)code);
        }

        /// <summary>
        /// tells us if this code is the next entry that we have to decompress
        /// </summary>
        private bool IsUnseen(int code)
        {
            return code == nextCode;
        }

        /// <summary>
        /// Adds a new code to the string table.
        /// </summary>
        /// <param name="character">next character in the input stream</param>
        /// <param name="code">old code from which to add another prefix</param>
        private void AddCode(byte character, int code)
        {
            //our index table starts off at zero but our first code is 258, so we offset it by that much.
            //it actually starts at 256 but the End of Output (EOO) is hard coded as 257;
            int index = nextCode - firstCodeInTable;
            decompressionTable[index].Character = character;
            decompressionTable[index].Code = code;

            //increment the next new code to add to the table by 1.
            nextCode++;

            //we silently increment the number of significant bits that each code is as soon as we are about to run out of
            //unique codes with the current number of bits.
            if(nextCode >= codeMask && codeLength < 12)
            {
                SetCodeLength(codeLength + 1);
            }
        }

        #region Stream Overrides
        public override bool CanRead
        {
            get
            {
                return stream.CanRead;
            }
        }

        /// <summary>
        /// The stream is forward-only; Length and Position throw, so callers must read until Read
        /// returns fewer bytes than asked.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Decodes one byte at a time. A short count means End Of Information was reached, and
        /// later calls return 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            for(int i = 0; i < count; i++)
            {
                try
                {
                    buffer[i + offset] = DecompressByte();
                }
                catch(InvalidOperationException)
                {
                    //we ran out of compressed Data, but filled the buffer
                    //this is to be expected, as they encoded more info than the image stream than they actually decoded into the image.
                    //so we read the returned count from it how many bytes we've actually read.
                    if(endOfStream)
                    {
                        return i;
                    }
                    //otherwise we ran out prematurely and have a problem.
                    throw;
                }
            }
            return count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}

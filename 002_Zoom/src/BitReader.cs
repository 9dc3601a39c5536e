/*
 * Supplies bits least significant first: each new byte is shifted in above the buffered bits, and
 * fields are masked off starting at bitOffset. AlignToByte drops any partial byte so that ReadRaw
 * can copy bytes straight from the stream.
 */
using System.IO;

internal sealed partial class Inflater
{
	private sealed class BitReader
	{
		private uint bitBuffer;

		private int bitOffset;

		private int bitCount;

		private Stream stream;

		/// <summary>
		/// Running count of bits consumed, including bits dropped by alignment; raw reads add eight
		/// per byte.
		/// </summary>
		internal long position;

		internal BitReader(Stream instream)
		{
			stream = instream;
		}

		internal int ReadBits(int count)
		{
			position += count;
			int needed = count - (bitCount - bitOffset);
			while (needed > 0)
			{
				// At end of stream ReadByte returns -1, which the checked cast turns into an
				// OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
				bitCount += 8;
				needed -= 8;
			}
			int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
			bitOffset += count;
			if (bitCount == bitOffset)
			{
				bitCount = (bitOffset = 0);
				bitBuffer = 0u;
				return result;
			}
			if (bitOffset >= 8)
			{
				bitBuffer >>= bitOffset;
				bitCount -= bitOffset;
				bitOffset = 0;
			}
			return result;
		}

		internal void AlignToByte()
		{
			if (bitCount != bitOffset)
			{
				position += bitCount - bitOffset;
			}
			bitCount = (bitOffset = 0);
			bitBuffer = 0u;
		}

		internal void ReadRaw(byte[] buffer, int offset, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, offset + read, count - read);
				if (n == 0)
				{
					throw new EndOfStreamException();
				}
				read += n;
			}
			position += read << 3;
		}
	}
}

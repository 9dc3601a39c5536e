/*
 * Decompresses a bit-packed stream of Huffman-coded and stored blocks, in the style of DEFLATE but
 * with a 4-bit block type. Inflate pulls 4096-byte chunks from a Decoder until it returns zero.
 * The Decoder parses each block header, then fills the caller's buffer from literals,
 * back-references or raw bytes. BitReader supplies bits least-significant first and counts its
 * position in bits, while OutputWindow keeps recent output for back-references to copy from.
 * Decoding state persists between Read calls, so one Decoder serves one sequential pass over its
 * input.
 */
using System;
using System.IO;

internal sealed class Inflater
{
	public static void Inflate(Stream input, Stream output)
	{
		byte[] buffer = new byte[4096];
		Inflater.Decoder decoder = new Inflater.Decoder(input);
		while (true)
		{
			int read = decoder.Read(buffer, 0, buffer.Length);
			if (read <= 0)
			{
				break;
			}
			output.Write(buffer, 0, read);
		}
	}

	public sealed class Decoder
	{
		private Inflater.BitReader reader;

		private HuffmanTrees trees;

		private bool isFinalBlock;

		private int storedRemaining;

		private long blockStartPosition;

		private long blockEndPosition;

		private bool finished;

		/// <summary>
		/// Bytes of a back-reference still to copy after the caller's buffer filled mid-match; they
		/// are finished before the next symbol is decoded.
		/// </summary>
		private int pendingLength;

		/// <summary>
		/// True once symbol 256 has been decoded; the block then yields zero bytes, which makes
		/// Read parse the next header.
		/// </summary>
		private bool blockEnded;

		private Inflater.OutputWindow window = new Inflater.OutputWindow(32769);

		/// <summary>
		/// -1 means no block is active, so Read must parse a header first.
		/// </summary>
		private int blockType = -1;

		/// <summary>
		/// Distance of the latest back-reference, kept with pendingLength so that an interrupted
		/// match resumes from the same place.
		/// </summary>
		private int matchDistance = -1;

		public Decoder(Stream input)
		{
			reader = new Inflater.BitReader(input);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || finished)
			{
				return 0;
			}
			int read = 0;
			// Keeps going until count is filled or the data ends, so a short return means decoding
			// has finished. A zero from ReadBlockData marks the block as exhausted and resets
			// blockType so that a new header is read.
			while (read < count)
			{
				while (blockType < 0 && !finished)
				{
					finished = !ReadBlockHeader();
				}
				if (finished)
				{
					return read;
				}
				int n = ReadBlockData(buffer, offset + read, count - read);
				if (n <= 0)
				{
					blockType = -1;
				}
				else
				{
					read += n;
				}
			}
			return read;
		}

		/// <summary>
		/// Returns false only when the previous block was final. It reads a 1-bit final flag and a
		/// 4-bit type. Type 4 is a stored block, type 12 uses the prebuilt DeflateTables.dbq trees,
		/// and type 5 reads its code lengths from the stream.
		/// </summary>
		private bool ReadBlockHeader()
		{
			if (isFinalBlock)
			{
				return false;
			}
			blockStartPosition = reader.position;
			isFinalBlock = reader.ReadBits(1) > 0;
			blockType = reader.ReadBits(4);
			if (blockType == 4)
			{
				// ReadBytes reads the stream directly, so the unused bits of the current byte must
				// be dropped before stored data.
				reader.AlignToByte();
				// The 16-bit field is XORed with a fixed mask to give a byte count between 0 and
				// 65535.
				storedRemaining = reader.ReadBits(16) ^ 0xCD45;
				trees = null;
				blockEnded = true;
			}
			else if (blockType == 12)
			{
				storedRemaining = 0;
				trees = DeflateTables.dbq;
				blockEnded = false;
			}
			else if (blockType == 5)
			{
				CodeEntry[] literalCodes;
				CodeEntry[] distanceCodes;
				ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
				storedRemaining = 0;
				trees = DeflateTables.dbw(literalCodes, distanceCodes);
				blockEnded = false;
			}
			blockEndPosition = reader.position;
			return true;
		}

		/// <summary>
		/// Returns the number of bytes written; zero tells Read the block is done. Stored bytes are
		/// also copied into the window so later back-references can reach them. Huffman blocks
		/// first finish any pending match, then decode symbols until count runs out or 256 ends the
		/// block.
		/// </summary>
		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 4)
			{
				if (storedRemaining > 0)
				{
					int n = Math.Min(count, storedRemaining);
					reader.ReadBytes(buffer, offset, n);
					window.WriteBytes(buffer, offset, n);
					storedRemaining -= n;
					offset += n;
				}
			}
			else if (!blockEnded)
			{
				if (pendingLength > 0)
				{
					CopyMatch(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, trees.LiteralRoot);
					blockEnded = symbol == 256;
					if (blockEnded)
					{
						break;
					}
					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count--;
					}
					else if (symbol <= 285)
					{
						// Symbols 257 to 285 begin a back-reference: a length with extra bits,
						// then a distance taken from the distance tree.
						int length = ReadLength(reader, symbol);
						matchDistance = ReadDistance(reader, trees.DistanceRoot);
						pendingLength = length;
						CopyMatch(buffer, ref offset, ref count);
					}
				}
			}
			blockEndPosition = reader.position;
			return offset - start;
		}

		/// <summary>
		/// Copies up to count bytes of the pending match. When the distance is shorter than the
		/// length, the history is shorter and repeats. For example, with distance 3, history "abc"
		/// and n 8, the output is abc, abc, then ab. Each piece is also written to the window.
		/// </summary>
		private void CopyMatch(byte[] buffer, ref int offset, ref int count)
		{
			int n = Math.Min(pendingLength, count);
			byte[] history = window.CopyHistory(matchDistance, Math.Min(n, matchDistance));
			count -= n;
			pendingLength -= n;
			while (n > history.Length)
			{
				Array.Copy(history, 0, buffer, offset, history.Length);
				offset += history.Length;
				n -= history.Length;
				window.WriteBytes(history, 0, history.Length);
			}
			Array.Copy(history, 0, buffer, offset, n);
			offset += n;
			window.WriteBytes(history, 0, n);
		}

		/// <summary>
		/// Decodes and discards count bytes; returns false if the data ended first.
		/// </summary>
		public bool SkipBytes(int count)
		{
			byte[] buffer = new byte[1024];
			while (count > 0)
			{
				int read = Read(buffer, 0, Math.Min(1024, count));
				if (read <= 0)
				{
					break;
				}
				count -= read;
			}
			return count <= 0;
		}

		/// <summary>
		/// Decodes and discards everything up to the end of the data.
		/// </summary>
		public void Drain()
		{
			byte[] buffer = new byte[1024];
			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		/// <summary>
		/// Starts at the root and moves right on a 1 bit and left on a 0 bit until a leaf is
		/// reached.
		/// </summary>
		private static int DecodeSymbol(Inflater.BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.IsLeaf)
			{
				node = reader.ReadBits(1) > 0 ? node.Right : node.Left;
			}
			return node.Symbol;
		}

		/// <summary>
		/// DeflateTables.dbw gives the base length and the number of extra bits for the symbol, and
		/// the extra bits are added to the base.
		/// </summary>
		private static int ReadLength(Inflater.BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			DeflateTables.dbw(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		/// <summary>
		/// The decoded distance symbol indexes the bases in DeflateTables.dbu and the extra-bit
		/// counts in DeflateTables.dbv.
		/// </summary>
		private static int ReadDistance(Inflater.BitReader reader, HuffmanNode root)
		{
			int symbol = DecodeSymbol(reader, root);
			int baseDistance = DeflateTables.dbu[symbol];
			int extraBits = DeflateTables.dbv[symbol];
			if (extraBits <= 0)
			{
				return baseDistance;
			}
			int extra = reader.ReadBits(extraBits);
			return baseDistance + extra;
		}

		/// <summary>
		/// Header counts range over 257–288 literal codes, 1–32 distance codes and 4–19 code-length
		/// codes.
		/// </summary>
		private void ReadDynamicCodes(Inflater.BitReader reader, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes)
		{
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] codeLengthOrder = DeflateTables.dbr;
			int[] codeLengths = new int[19];
			// Slots are filled in the order given by DeflateTables.dbr; slots beyond
			// codeLengthCount stay zero.
			for (int i = 0; i < codeLengthCount; i++)
			{
				codeLengths[codeLengthOrder[i]] = reader.ReadBits(3);
			}
			HuffmanNode codeLengthTree = DeflateTables.hez(DeflateTables.dbw(codeLengths));
			// Both alphabets are read as one sequence, so runs can cross from literal lengths into
			// distance lengths; the sequence is then split.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalCodes = new CodeEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literalCodes[i].Value = lengths[i];
			}
			DeflateTables.dbw(literalCodes);
			distanceCodes = new CodeEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
			{
				distanceCodes[i].Value = lengths[i + literalCount];
			}
			DeflateTables.dbw(distanceCodes);
		}

		/// <summary>
		/// Symbols below 16 are literal lengths. Symbol 16 repeats the previous length, while 17
		/// and 18 give runs of zeros, which already fill the fresh array.
		/// </summary>
		private static int[] ReadCodeLengths(Inflater.BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			int index = 0;
			while (index < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[index] = symbol;
				}
				else if (symbol == 16)
				{
					// 2 extra bits give 3 to 6 copies.
					int repeat = reader.ReadBits(2) + 3;
					for (int j = 0; j < repeat; j++)
					{
						lengths[index + j] = lengths[index - 1];
					}
					index += repeat - 1;
				}
				else if (symbol == 17)
				{
					// 3 extra bits give a zero run of 3 to 10.
					int repeat = reader.ReadBits(3) + 3;
					index += repeat - 1;
				}
				else if (symbol == 18)
				{
					// 7 extra bits give a zero run of 11 to 138; for example, a value of 5
					// advances index by 16.
					int repeat = reader.ReadBits(7) + 11;
					index += repeat - 1;
				}
				index++;
			}
			return lengths;
		}
	}

	/// <summary>
	/// Bits come out least-significant first: if the byte is 10110101, ReadBits(3) returns 5 and a
	/// following ReadBits(2) returns 2.
	/// </summary>
	private sealed class BitReader
	{
		private uint buffer;

		private int bitOffset;

		private int bitCount;

		private Stream stream;

		/// <summary>
		/// Count of bits consumed, including those skipped by AlignToByte.
		/// </summary>
		internal long position;

		internal BitReader(Stream input)
		{
			stream = input;
		}

		internal int ReadBits(int count)
		{
			position += count;
			int needed = count - (bitCount - bitOffset);
			while (needed > 0)
			{
				// At end of stream ReadByte returns -1, and the checked conversion throws
				// OverflowException.
				buffer = buffer | checked((uint)stream.ReadByte()) << bitCount;
				bitCount += 8;
				needed -= 8;
			}
			int result = (int)(buffer >> bitOffset) & ((1 << count) - 1);
			bitOffset += count;
			if (bitCount == bitOffset)
			{
				bitCount = (bitOffset = 0);
				buffer = 0u;
				return result;
			}
			// Drops fully consumed bytes so that the 32-bit buffer keeps room for refills.
			if (bitOffset >= 8)
			{
				buffer >>= bitOffset;
				bitCount -= bitOffset;
				bitOffset = 0;
			}
			return result;
		}

		/// <summary>
		/// After any read, fewer than 8 bits remain buffered; these are discarded.
		/// </summary>
		internal void AlignToByte()
		{
			if (bitCount != bitOffset)
			{
				position += bitCount - bitOffset;
			}
			bitCount = (bitOffset = 0);
			buffer = 0u;
		}

		/// <summary>
		/// Throws EndOfStreamException if the stream ends early, and advances position by 8 bits
		/// per byte.
		/// </summary>
		internal void ReadBytes(byte[] target, int offset, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(target, offset + read, count - read);
				if (n == 0)
				{
					throw new EndOfStreamException();
				}
				read += n;
			}
			position += (long)(read << 3);
		}
	}

	/// <summary>
	/// Circular buffer that holds the most recent size bytes of output.
	/// </summary>
	private sealed class OutputWindow
	{
		private byte[] window;

		private int writePosition;

		internal int size;

		internal long totalWritten;

		internal OutputWindow(int windowSize)
		{
			size = windowSize;
			window = new byte[windowSize];
		}

		internal void WriteByte(byte value)
		{
			window[writePosition++] = value;
			if (writePosition >= size)
			{
				writePosition = 0;
			}
			totalWritten++;
		}

		/// <summary>
		/// A write longer than the window keeps only its last size bytes. For a wrapping write,
		/// with size 10, writePosition 8 and count 5, two bytes go to 8–9, three go to 0–2, and
		/// writePosition becomes 3.
		/// </summary>
		internal void WriteBytes(byte[] source, int offset, int count)
		{
			totalWritten += count;
			if (count >= size)
			{
				Array.Copy(source, offset + count - size, window, 0, size);
				writePosition = 0;
				return;
			}
			if (writePosition + count > size)
			{
				int first = size - writePosition;
				int rest = writePosition + count - size;
				Array.Copy(source, offset, window, writePosition, first);
				Array.Copy(source, offset + first, window, 0, rest);
				writePosition = rest;
				return;
			}
			Array.Copy(source, offset, window, writePosition, count);
			writePosition += count;
			if (writePosition == size)
			{
				writePosition = 0;
			}
		}

		/// <summary>
		/// Returns length bytes starting distance back from writePosition; callers keep length no
		/// greater than distance. With size 10, writePosition 2 and distance 5, tail is 3, so bytes
		/// come from 7–9 and then from 0.
		/// </summary>
		internal byte[] CopyHistory(int distance, int length)
		{
			byte[] result = new byte[length];
			if (writePosition >= distance)
			{
				Array.Copy(window, writePosition - distance, result, 0, length);
				return result;
			}
			int tail = distance - writePosition;
			if (tail < length)
			{
				Array.Copy(window, size - tail, result, 0, tail);
				Array.Copy(window, 0, result, tail, length - tail);
				return result;
			}
			Array.Copy(window, size - tail, result, 0, length);
			return result;
		}
	}
}

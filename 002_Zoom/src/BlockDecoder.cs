/*
 * Decompresses a block-structured Huffman and back-reference stream on demand. ReadBytes reads a
 * block header when no block is active, then DecodeBlock fills the caller's buffer by copying
 * stored bytes or by walking Huffman trees for literals and matches. A zero return from
 * DecodeBlock ends the block and triggers the next header. Every output byte also goes into the
 * SlidingWindow as history, and a match cut short by the caller's count resumes on the next call
 * through copyRemaining and copyDistance.
 */
using System;
using System.IO;

internal sealed partial class Inflater
{
	public sealed partial class BlockDecoder
	{
		private BitReader reader;

		private BlockTables tables;

		private bool lastBlock;

		private int storedRemaining;

		private long blockStart;

		private long blockPosition;

		private bool finished;

		/// <summary>
		/// Bytes of the current match still owed to the output; nonzero only when a copy was cut
		/// off by the caller's count.
		/// </summary>
		private int copyRemaining;

		/// <summary>
		/// True once symbol 256 is decoded; stored blocks set it at the header so the Huffman
		/// branch is skipped.
		/// </summary>
		private bool endOfBlock;

		private SlidingWindow window = new SlidingWindow(32769);

		/// <summary>
		/// -1 means no block is active, so ReadBytes reads a header before decoding.
		/// </summary>
		private int blockType = -1;

		private int copyDistance = -1;

		public BlockDecoder(Stream instream)
		{
			reader = new BitReader(instream);
		}

		/// <summary>
		/// Returns exactly count bytes unless the last block ends first; zero means the stream is
		/// finished.
		/// </summary>
		public int ReadBytes(byte[] buffer, int offset, int count)
		{
			if (count == 0 || finished)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				while (blockType < 0 && !finished)
				{
					finished = !ReadBlockHeader();
				}
				if (finished)
				{
					break;
				}
				int read = DecodeBlock(buffer, offset + total, count - total);
				if (read > 0)
				{
					total += read;
				}
				else
				{
					// A block that yields nothing is exhausted, so clearing blockType forces a new
					// header on the next pass.
					blockType = -1;
				}
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			if (lastBlock)
			{
				return false;
			}
			blockStart = reader.position;
			// Once the final-block flag has been consumed, the next header request returns false
			// and decoding stops.
			lastBlock = reader.ReadBits(1) > 0;
			blockType = reader.ReadBits(4);
			if (blockType == 9)
			{
				// Stored data starts on a byte boundary, so the bits left in the current byte are
				// discarded.
				reader.AlignToByte();
				// The stored byte count is the 16-bit field XORed with a fixed constant.
				storedRemaining = reader.ReadBits(16) ^ 46880;
				tables = null;
				endOfBlock = true;
			}
			else if (blockType == 1)
			{
				storedRemaining = 0;
				tables = DeflateTables.FixedTables;
				endOfBlock = false;
			}
			else if (blockType == 11)
			{
				HuffmanEntry[] literalLengths;
				HuffmanEntry[] distances;
				ReadDynamicTables(reader, out literalLengths, out distances);
				storedRemaining = 0;
				tables = DeflateTables.CreateTables(literalLengths, distances);
				endOfBlock = false;
			}
			blockPosition = reader.position;
			return true;
		}

		/// <summary>
		/// Returns the number of bytes written; 0 means the block is exhausted, because either its
		/// stored count reached zero or its end symbol was already seen.
		/// </summary>
		private int DecodeBlock(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 9)
			{
				if (storedRemaining > 0)
				{
					int length = Math.Min(count, storedRemaining);
					reader.ReadRaw(buffer, offset, length);
					window.Write(buffer, offset, length);
					storedRemaining -= length;
					count -= length;
					offset += length;
				}
			}
			else if (!endOfBlock)
			{
				if (copyRemaining > 0)
				{
					// A match left over from the previous call is finished before any new symbol
					// is decoded.
					CopyMatch(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, tables.LiteralLengthTree);
					endOfBlock = symbol == 256;
					if (endOfBlock)
					{
						break;
					}
					// Symbols below 256 are literal bytes and 257 to 285 start a length/distance
					// match.
					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count--;
					}
					else if (symbol <= 285)
					{
						int length = DecodeLength(reader, symbol);
						copyDistance = DecodeDistance(reader, tables.DistanceTree);
						// A distance must be at least 1 and may reach back no further than the
						// window size or the number of bytes produced so far.
						if (copyDistance <= 0 || copyDistance > window.capacity || copyDistance > window.totalWritten)
						{
							throw new InvalidDataException("Match distance is outside the history window.");
						}
						copyRemaining = length;
						CopyMatch(buffer, ref offset, ref count);
					}
				}
			}
			blockPosition = reader.position;
			return offset - start;
		}

		/// <summary>
		/// Emits min(copyRemaining, count) match bytes. When the length exceeds the distance, the
		/// source overlaps the output, so the distance-sized chunk is repeated: with distance 2,
		/// length 5 and history ending "ab", the pieces are ab, ab, a, giving "ababa". Each piece
		/// is also written to the window so it becomes history.
		/// </summary>
		private void CopyMatch(byte[] buffer, ref int offset, ref int count)
		{
			int length = Math.Min(copyRemaining, count);
			byte[] chunk = window.ReadWindow(copyDistance, Math.Min(length, copyDistance));
			count -= length;
			copyRemaining -= length;
			while (length > chunk.Length)
			{
				Array.Copy(chunk, 0, buffer, offset, chunk.Length);
				offset += chunk.Length;
				length -= chunk.Length;
				window.Write(chunk, 0, chunk.Length);
			}
			Array.Copy(chunk, 0, buffer, offset, length);
			offset += length;
			window.Write(chunk, 0, length);
		}

		/// <summary>
		/// Decodes and drops up to count bytes in 1024-byte steps; returns false if the stream
		/// ended first.
		/// </summary>
		public bool SkipBytes(int count)
		{
			byte[] buffer = new byte[1024];
			int read;
			while (count > 0 && (read = ReadBytes(buffer, 0, Math.Min(1024, count))) > 0)
			{
				count -= read;
			}
			return count <= 0;
		}

		public void DiscardAll()
		{
			byte[] buffer = new byte[1024];
			while (ReadBytes(buffer, 0, 1024) > 0)
			{
			}
		}

		/// <summary>
		/// Walks from the root one bit per edge, 1 to One and 0 to Zero, until a leaf gives the
		/// symbol.
		/// </summary>
		private static int DecodeSymbol(BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.IsLeaf)
			{
				node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
			}
			return node.Value;
		}

		/// <summary>
		/// The length is the symbol's base from GetLengthBase plus its extra bits read as an
		/// unsigned number.
		/// </summary>
		private static int DecodeLength(BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			DeflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int DecodeDistance(BitReader reader, HuffmanNode tree)
		{
			int code = DecodeSymbol(reader, tree);
			int baseDistance = DeflateTables.DistanceBase[code];
			int extraBits = DeflateTables.DistanceExtraBits[code];
			if (extraBits > 0)
			{
				return baseDistance + reader.ReadBits(extraBits);
			}
			return baseDistance;
		}

		/// <summary>
		/// Reads the literal/length count (257 plus 5 bits), the distance count (1 plus 5 bits) and
		/// the code-length count (4 plus 4 bits). Code-length code lengths arrive 3 bits each in
		/// CodeLengthOrder's index order, with unsent entries left at 0. The tree built from them
		/// decodes one combined list, which is split into the two tables.
		/// </summary>
		private void ReadDynamicTables(BitReader reader, out HuffmanEntry[] literalLengths, out HuffmanEntry[] distances)
		{
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = DeflateTables.CodeLengthOrder;
			int[] codeLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				codeLengths[order[i]] = reader.ReadBits(3);
			}
			HuffmanNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateEntries(codeLengths));
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalLengths = new HuffmanEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literalLengths[i].Length = lengths[i];
			}
			DeflateTables.AssignCodes(literalLengths);
			distances = new HuffmanEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
			{
				distances[i].Length = lengths[i + literalCount];
			}
			DeflateTables.AssignCodes(distances);
		}

		/// <summary>
		/// Lengths 0 to 15 are taken as they are; 16 repeats the previous length 3 to 6 times, 17
		/// leaves 3 to 10 zeros and 18 leaves 11 to 138 zeros.
		/// </summary>
		private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			for (int i = 0; i < count; i++)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
				}
				else if (symbol == 16)
				{
					int repeat = reader.ReadBits(2) + 3;
					// A repeat needs a previous length and must fit within count.
					if (i == 0 || i + repeat > count)
					{
						throw new InvalidDataException("Code length repeat is out of range.");
					}
					for (int j = 0; j < repeat; j++)
					{
						lengths[i + j] = lengths[i - 1];
					}
					// With extra bits 2 at i = 5, repeat is 5, so slots 5 to 9 are filled and i
					// becomes 9; the loop's increment resumes at 10.
					i += repeat - 1;
				}
				else if (symbol == 17)
				{
					int zeros = reader.ReadBits(3) + 3;
					// Zero runs only advance i because a new int array already holds zeros.
					i += zeros - 1;
				}
				else if (symbol == 18)
				{
					int zeros = reader.ReadBits(7) + 11;
					i += zeros - 1;
				}
			}
			return lengths;
		}
	}
}

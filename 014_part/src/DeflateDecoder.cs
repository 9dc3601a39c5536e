/*
 * Inflates a bit-packed compressed stream into an output stream, which CopyStream fills in
 * 4096-byte chunks. InflaterStream reads a block header through BitReader, then either copies raw
 * bytes or decodes literals and back-references with the block's code tree. Every byte it produces
 * is also written to an OutputWindow, so later back-references can copy from recent output. A
 * match longer than the caller's remaining buffer is kept in matchRemaining and matchDistance and
 * finished on the next Read.
 */
using System;
using System.IO;

internal sealed class DeflateDecoder {
  public static void CopyStream(Stream input, Stream output) {
    var buffer = new byte[4096];

    var inflaterStream = new InflaterStream(input);
    // Read returns zero only after the final block is finished, so a zero read ends the copy.
    while (true) {
      int read = inflaterStream.Read(buffer, 0, buffer.Length);
      if (read > 0)
        output.Write(buffer, 0, read);
      else
        return;
    }
  }

  public sealed class InflaterStream {
    private readonly BitReader reader;
    private HuffmanTree tree;
    private bool isFinalBlock;
    private int storedRemaining;
    private long blockStart;
    private long blockEnd;
    private bool isEndOfStream;
    private int matchRemaining;
    private bool isBlockDone;
    private readonly OutputWindow window = new OutputWindow(32769);
    /// <summary>
    /// A value of -1 means no block is open, so Read must parse a header before decoding more data.
    /// </summary>
    private int blockType = -1;
    private int matchDistance = -1;

    public InflaterStream(Stream input) {
      this.reader = new BitReader(input);
    }

    public int Read(byte[] buffer, int offset, int count) {
      if (count == 0)
        return 0;
      if (this.isEndOfStream)
        return 0;

      var total = 0;
      while (total < count) {
        // When a block yields no bytes, blockType is reset to -1 and this loop reads the next
        // header; after the final block ReadBlockHeader returns false, which sets end of stream.
        while (this.blockType < 0 && !this.isEndOfStream)
          this.isEndOfStream = !this.ReadBlockHeader();

        if (this.isEndOfStream)
          break;

        int read = this.ReadBlockData(buffer, offset + total, count - total);
        if (read > 0)
          total += read;
        else
          this.blockType = -1;
      }
      return total;
    }

    /// <summary>
    /// Returns false once a block with the final flag has been read; otherwise it consumes one
    /// final-flag bit and three type bits.
    /// </summary>
    private bool ReadBlockHeader() {
      if (this.isFinalBlock)
        return false;

      this.blockStart = this.reader.position;
      this.isFinalBlock = this.reader.ReadBits(1) > 0;
      this.blockType = this.reader.ReadBits(3);

      // The stored branch drops any partial-byte bits, so the 16-bit length and the raw bytes that
      // follow start on a byte boundary; isBlockDone is set so the symbol decoder is never
      // entered.
      if (this.blockType == 6) {
        this.reader.AlignToByte();
        this.storedRemaining = this.reader.ReadBits(16) ^ 9236;
        this.tree = null;
        this.isBlockDone = true;
      }
      else if (this.blockType == 4) {
        this.storedRemaining = 0;
        this.tree = k.l;
        this.isBlockDone = false;
      }
      else if (this.blockType == 3) {
        CodeEntry[] literalCodes;
        CodeEntry[] distanceCodes;
        this.ReadDynamicTables(this.reader, out literalCodes, out distanceCodes);
        this.storedRemaining = 0;
        this.tree = k.ae(literalCodes, distanceCodes);
        this.isBlockDone = false;
      }

      this.blockEnd = this.reader.position;
      return true;
    }

    /// <summary>
    /// Returns the number of bytes placed in buffer; zero tells Read that the block is exhausted.
    /// </summary>
    private int ReadBlockData(byte[] buffer, int offset, int count) {
      var start = offset;

      if (this.blockType == 6) {
        if (this.storedRemaining > 0) {
          var length = Math.Min(count, this.storedRemaining);
          this.reader.ReadBytes(buffer, offset, length);
          this.window.Write(buffer, offset, length);
          this.storedRemaining -= length;
          offset += length;
        }
      }
      else if (!this.isBlockDone) {
        // A match left unfinished by the previous call is completed before any new symbol is
        // decoded.
        if (this.matchRemaining > 0)
          this.CopyMatch(buffer, ref offset, ref count);

        while (count > 0) {
          var symbol = DecodeSymbol(this.reader, this.tree.a);
          // Symbol 256 ends the block; isBlockDone stays true, so the next call returns zero.
          this.isBlockDone = symbol == 256;
          if (this.isBlockDone)
            break;

          if (symbol < 256) {
            buffer[offset++] = (byte)symbol;
            this.window.WriteByte((byte)symbol);
            count -= 1;
          }
          else if (symbol <= 285) {
            var length = DecodeLength(this.reader, symbol);
            var distance = DecodeDistance(this.reader, this.tree.d);
            // The distance must reach back no further than both the window size and the total
            // output so far.
            if (distance <= 0 || distance > this.window.capacity || distance > this.window.totalWritten)
              throw new InvalidDataException("Invalid back-reference distance.");
            this.matchDistance = distance;
            this.matchRemaining = length;
            this.CopyMatch(buffer, ref offset, ref count);
          }
        }
      }

      this.blockEnd = this.reader.position;
      return offset - start;
    }

    /// <summary>
    /// Copies min(matchRemaining, count) bytes; history holds at most distance bytes, so
    /// overlapping matches repeat it. Example: distance 3 over "abc", length 7: two full copies
    /// leave 1, and the last copy gives "abcabca".
    /// </summary>
    private void CopyMatch(byte[] buffer, ref int offset, ref int count) {
      var length = Math.Min(this.matchRemaining, count);
      var history = this.window.ReadHistory(this.matchDistance, Math.Min(length, this.matchDistance));
      // Counters are reduced before copying, so a match cut short by the buffer resumes next call
      // with the remainder.
      count -= length;
      this.matchRemaining -= length;

      while (length > history.Length) {
        Array.Copy(history, 0, buffer, offset, history.Length);
        offset += history.Length;
        length -= history.Length;
        this.window.Write(history, 0, history.Length);
      }

      Array.Copy(history, 0, buffer, offset, length);
      offset += length;
      this.window.Write(history, 0, length);
    }

    /// <summary>
    /// Returns true when all count bytes were decoded and false if the stream ended first.
    /// </summary>
    public bool Skip(int count) {
      var buffer = new byte[1024];
      int read;
      while (count > 0 && (read = this.Read(buffer, 0, Math.Min(1024, count))) > 0)
        count -= read;
      return count <= 0;
    }

    public void Drain() {
      var buffer = new byte[1024];
      while (this.Read(buffer, 0, 1024) > 0) {
      }
    }

    /// <summary>
    /// Walks down one bit at a time, taking b on 1 and i on 0, and returns d of the node where the
    /// walk stops.
    /// </summary>
    private static int DecodeSymbol(BitReader reader, HuffmanNode node) {
      while (node != null && !node.a)
        node = reader.ReadBits(1) > 0 ? node.b : node.i;
      return node.d;
    }

    /// <summary>
    /// Extra bits are read only when k.ah reports a nonzero count, and they are added to the base
    /// length.
    /// </summary>
    private static int DecodeLength(BitReader reader, int symbol) {
      int baseLength;
      int extraBits;
      k.ah(symbol, out baseLength, out extraBits);
      if (extraBits > 0)
        return baseLength + reader.ReadBits(extraBits);
      return baseLength;
    }

    private static int DecodeDistance(BitReader reader, HuffmanNode node) {
      var code = DecodeSymbol(reader, node);
      var baseDistance = k.en[code];
      var extraBits = k.h[code];
      if (extraBits > 0)
        return baseDistance + reader.ReadBits(extraBits);
      return baseDistance;
    }

    /// <summary>
    /// Header counts: 5 bits plus 257 literal codes, 5 bits plus 1 distance code, and 4 bits plus 4
    /// code-length entries. Entries are placed in the positions given by k.m, and entries that are
    /// not listed stay zero.
    /// </summary>
    private void ReadDynamicTables(BitReader reader, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes) {
      var literalCount = reader.ReadBits(5) + 257;
      var distanceCount = reader.ReadBits(5) + 1;
      var codeLengthCount = reader.ReadBits(4) + 4;
      var order = k.m;

      var codeLengthLengths = new int[19];
      for (var i = 0; i < codeLengthCount; i++)
        codeLengthLengths[order[i]] = reader.ReadBits(3);

      var codeLengthTree = k.af(k.ac(codeLengthLengths));
      // Both alphabets come from one length sequence that is split afterwards, so a repeat run can
      // cross from literal lengths into distance lengths.
      var lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

      literalCodes = new CodeEntry[literalCount];
      for (var i = 0; i < literalCount; i++)
        literalCodes[i].d = lengths[i];
      k.ad(literalCodes);

      distanceCodes = new CodeEntry[distanceCount];
      for (var i = 0; i < distanceCount; i++)
        distanceCodes[i].d = lengths[i + literalCount];
      k.ad(distanceCodes);
    }

    /// <summary>
    /// Symbols 0-15 are lengths; 16 repeats the previous length 3-6 times, 17 gives 3-10 zeros and
    /// 18 gives 11-138 zeros. Zero runs only skip ahead, because the array already holds zeros.
    /// </summary>
    private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count) {
      var lengths = new int[count];
      var index = 0;
      while (index < count) {
        var symbol = DecodeSymbol(reader, tree);
        if (symbol < 16) {
          lengths[index] = symbol;
        }
        else if (symbol == 16) {
          var repeat = reader.ReadBits(2) + 3;
          // A repeat needs an earlier entry to copy and must fit within count; with bits 2 it
          // repeats 5 times.
          if (index == 0 || index + repeat > count)
            throw new InvalidDataException("Invalid code length repeat.");
          for (var i = 0; i < repeat; i++)
            lengths[index + i] = lengths[index - 1];
          // The loop's own index++ supplies the final step of the run.
          index += repeat - 1;
        }
        else if (symbol == 17) {
          var zeros = reader.ReadBits(3) + 3;
          index += zeros - 1;
        }
        else if (symbol == 18) {
          var zeros = reader.ReadBits(7) + 11;
          index += zeros - 1;
        }
        index++;
      }
      return lengths;
    }
  }

  /// <summary>
  /// Bits are taken least-significant first; bitCount is the number of buffered bits, bitIndex the
  /// number consumed, and position a running total in bits.
  /// </summary>
  private sealed class BitReader {
    private uint bitBuffer;
    private int bitIndex;
    private int bitCount;
    private readonly Stream stream;
    internal long position;

    internal BitReader(Stream stream) {
      this.stream = stream;
    }

    internal int ReadBits(int count) {
      this.position += count;

      // Example: 5 buffered, 2 consumed, 6 requested gives needed 3, so one byte is loaded and
      // bitCount becomes 13.
      var needed = count - (this.bitCount - this.bitIndex);
      while (needed > 0) {
        // At end of input ReadByte returns -1, and the checked cast then throws OverflowException.
        this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
        this.bitCount += 8;
        needed -= 8;
      }

      var result = (int)(this.bitBuffer >> this.bitIndex) & ((1 << count) - 1);
      this.bitIndex += count;
      if (this.bitCount == this.bitIndex) {
        this.bitCount = this.bitIndex = 0;
        this.bitBuffer = 0u;
        return result;
      }
      // Consumed bits are shifted out so the buffer stays within 32 bits.
      if (this.bitIndex >= 8) {
        this.bitBuffer >>= this.bitIndex;
        this.bitCount -= this.bitIndex;
        this.bitIndex = 0;
      }
      return result;
    }

    /// <summary>
    /// Buffered bits are always whole stream bytes, so discarding the remainder puts the next read
    /// at a byte boundary.
    /// </summary>
    internal void AlignToByte() {
      if (this.bitCount != this.bitIndex)
        this.position += this.bitCount - this.bitIndex;
      this.bitCount = this.bitIndex = 0;
      this.bitBuffer = 0u;
    }

    /// <summary>
    /// Reads the stream directly, so the bit buffer must be empty; the aligned 16-bit length read
    /// leaves it empty.
    /// </summary>
    internal void ReadBytes(byte[] buffer, int offset, int count) {
      while (count > 0) {
        var read = this.stream.Read(buffer, offset, count);
        if (read <= 0)
          throw new EndOfStreamException();
        this.position += read << 3;
        offset += read;
        count -= read;
      }
    }
  }

  /// <summary>
  /// A ring buffer: pos is the next write slot, and totalWritten counts every byte ever written.
  /// </summary>
  private sealed class OutputWindow {
    private readonly byte[] buffer;
    private int pos;
    internal int capacity;
    internal long totalWritten;

    internal OutputWindow(int size) {
      this.capacity = size;
      this.buffer = new byte[size];
    }

    internal void WriteByte(byte value) {
      this.buffer[this.pos++] = value;
      if (this.pos >= this.capacity)
        this.pos = 0;
      this.totalWritten++;
    }

    internal void Write(byte[] data, int offset, int count) {
      this.totalWritten += count;

      // Only the last capacity bytes are kept, stored from index 0 so the oldest comes first.
      if (count >= this.capacity) {
        Array.Copy(data, offset + count - this.capacity, this.buffer, 0, this.capacity);
        this.pos = 0;
        return;
      }

      // Example: capacity 10, pos 8, count 5 stores 2 bytes at 8-9 and 3 at 0-2, leaving pos 3.
      if (this.pos + count > this.capacity) {
        var firstPart = this.capacity - this.pos;
        var secondPart = this.pos + count - this.capacity;
        Array.Copy(data, offset, this.buffer, this.pos, firstPart);
        Array.Copy(data, offset + firstPart, this.buffer, 0, secondPart);
        this.pos = secondPart;
        return;
      }

      Array.Copy(data, offset, this.buffer, this.pos, count);
      this.pos += count;
      if (this.pos == this.capacity)
        this.pos = 0;
    }

    /// <summary>
    /// Returns length bytes starting distance back from pos; callers pass a length no greater than
    /// distance. Example: capacity 10, pos 2, distance 5, length 4 takes 3 bytes from 7-9, then 1
    /// from 0.
    /// </summary>
    internal byte[] ReadHistory(int distance, int length) {
      var result = new byte[length];
      if (this.pos >= distance) {
        Array.Copy(this.buffer, this.pos - distance, result, 0, length);
        return result;
      }

      var wrapped = distance - this.pos;
      if (wrapped >= length) {
        Array.Copy(this.buffer, this.capacity - wrapped, result, 0, length);
        return result;
      }

      Array.Copy(this.buffer, this.capacity - wrapped, result, 0, wrapped);
      Array.Copy(this.buffer, 0, result, wrapped, length - wrapped);
      return result;
    }
  }
}

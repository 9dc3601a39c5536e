/*
 * Keeps recent output in a fixed-size ring so matches can copy from history. writePosition is the
 * next slot to overwrite, so the byte at distance d lies d slots before it, wrapping to the end.
 * totalWritten counts every byte ever written.
 */
using System;

internal sealed partial class Inflater
{
	private sealed class SlidingWindow
	{
		private byte[] buffer;

		private int writePosition;

		internal int capacity;

		internal long totalWritten;

		internal SlidingWindow(int size)
		{
			capacity = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[writePosition++] = value;
			if (writePosition >= capacity)
			{
				writePosition = 0;
			}
			totalWritten++;
		}

		internal void Write(byte[] data, int offset, int count)
		{
			totalWritten += count;
			if (count >= capacity)
			{
				// Only the last capacity bytes are kept; they fill the ring from slot 0, and
				// writePosition returns to slot 0, which holds the oldest of them.
				Array.Copy(data, offset + count - capacity, buffer, 0, capacity);
				writePosition = 0;
				return;
			}
			if (writePosition + count > capacity)
			{
				int first = capacity - writePosition;
				int rest = writePosition + count - capacity;
				Array.Copy(data, offset, buffer, writePosition, first);
				Array.Copy(data, offset + first, buffer, 0, rest);
				writePosition = rest;
				return;
			}
			Array.Copy(data, offset, buffer, writePosition, count);
			writePosition += count;
			if (writePosition == capacity)
			{
				writePosition = 0;
			}
		}

		internal byte[] ReadWindow(int distance, int length)
		{
			byte[] result = new byte[length];
			if (writePosition >= distance)
			{
				Array.Copy(buffer, writePosition - distance, result, 0, length);
				return result;
			}
			int tail = distance - writePosition;
			// With capacity 10, writePosition 2, distance 5 and length 4, tail is 3, so slots 7 to
			// 9 are copied and then slot 0.
			if (tail < length)
			{
				Array.Copy(buffer, capacity - tail, result, 0, tail);
				Array.Copy(buffer, 0, result, tail, length - tail);
			}
			else
			{
				Array.Copy(buffer, capacity - tail, result, 0, length);
			}
			return result;
		}
	}
}

/*
 * Decompresses all of inStream into outStream in 4096-byte chunks until the decoder returns zero.
 */
using System.IO;

internal sealed partial class Inflater
{
	public static void Decompress(Stream inStream, Stream outStream)
	{
		byte[] buffer = new byte[4096];
		BlockDecoder decoder = new BlockDecoder(inStream);
		int read;
		while ((read = decoder.ReadBytes(buffer, 0, buffer.Length)) > 0)
		{
			outStream.Write(buffer, 0, read);
		}
	}
}

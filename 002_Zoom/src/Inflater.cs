using System.IO;

internal sealed partial class Inflater
{
	public static void Decompress(Stream inStream, Stream outStream)
	{
		byte[] array = new byte[4096];
		BlockDecoder decoder = new BlockDecoder(inStream);
		int num;
		// Pulls decoded data in 4096-byte chunks until the decoder reports zero bytes, which
		// happens only after the final block is drained.
		while ((num = decoder.ReadBytes(array, 0, array.Length)) > 0)
		{
			outStream.Write(array, 0, num);
		}
	}
}

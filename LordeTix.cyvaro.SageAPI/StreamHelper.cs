/*
 * Reads a stream from its current position to the end into a new byte array.
 */
using System.IO;

namespace LordeTix.cyvaro.SageAPI
{
    public static class StreamHelper
	{
		public static byte[] ReadAllBytes(this Stream stream)
		{
			using (var memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
		}
	}
}

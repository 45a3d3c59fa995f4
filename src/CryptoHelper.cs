// Decrypt is a stand-in. The real installer hides its embedded data with a cipher that this
// project does not reproduce, so Decrypt hands its input back unchanged and the embedded .enc
// resources are blank placeholders. DecompressGZip is real gzip decompression.
using System.IO;
using System.IO.Compression;

namespace FatalFrameIICZ
{
    internal static class CryptoHelper
    {
        public static byte[] Decrypt(byte[] data) => data;

        public static byte[] DecompressGZip(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}

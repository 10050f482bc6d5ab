/*
 * Converts text to and from GZip-compressed UTF-8 bytes. Zip encodes the string and writes it
 * through a compressing stream into memory. Unzip reverses this, so it expects Zip's output.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace Norritec.Shared.Utilities
{
    public class CompressString
    {
        public static byte[] Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    msi.CopyTo(gs);
                }

                // The GZip stream is disposed before this read, which flushes its last block into
                // mso; reading inside that using block could return incomplete data.
                return mso.ToArray();
            }
        }

        public static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    gs.CopyTo(mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
    }
}

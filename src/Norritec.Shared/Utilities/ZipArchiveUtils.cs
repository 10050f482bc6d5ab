using System;
using System.IO;
using System.IO.Compression;

namespace Norritec.Shared.Utilities
{
    /// <summary>
    /// Provides methods to save and load binary blocks in zip archives.
    /// </summary>
    static public class ZipArchiveUtils
    {
        /// <summary>
        /// Saves a binary block to the given archive.
        /// </summary>
        /// <param name="archive">Archive to write the binary block to.</param>
        /// <param name="file">Identifier or name of the binary block.</param>
        /// <param name="data">The block of data to save.</param>
        /// <returns>True on success, false on failure.</returns>
        static public bool SaveBinary(ZipArchive archive, string file, byte[] data)
        {
            using (Stream ds = archive.CreateEntry(file).Open())
            {
                // write size of data
                ds.Write(BitConverter.GetBytes(data.Length), 0, 4);

                // write data
                ds.Write(data, 0, data.Length);
            }

            return true;
        }

        /// <summary>
        /// Loads a binary block from the given archive.
        /// </summary>
        /// <param name="archive">Archive containing the binary block.</param>
        /// <param name="file">Identifier or name of the binary block.</param>
        /// <param name="data">The block of data saved.</param>
        /// <returns>True on success, false on failure.</returns>
        static public bool LoadBinary(ZipArchive archive, string file, out byte[] data)
        {
            data = null;

            try
            {
                ZipArchiveEntry entry = archive.GetEntry(file); 
                if (entry == null)
                {
                    return false;
                }

                using (Stream ds = entry.Open())
                {
                    byte[] sizeBytes = new byte[4];

                    // read size of data
                    ds.Read(sizeBytes, 0, 4);
                    int size = BitConverter.ToInt32(sizeBytes, 0);

                    // something's terribly wrong in the matrix
                    if (size <= 0)
                    {
                        return false;
                    }

                    data = new byte[size];

                    // read data
                    int offset = 0;
                    while (offset < size)
                    {
                        int read = ds.Read(data, offset, size - offset);
                        if (read <= 0)
                        {
                            data = null;
                            return false;
                        }
                        offset += read;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}

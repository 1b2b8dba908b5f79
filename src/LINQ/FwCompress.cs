using TORDAFEN.NET.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TORDAFEN.NET.LINQ
{
    public static class FwCompress
    {
        /// <summary>
        /// GZip compressor for ByteArray..
        /// bufSize : (default 4K)
        /// </summary>
        public static byte[] FwZip(this byte[] source, int bufsizeKb = 4)
        {
            // The buffer size only sets the starting capacity; the stream grows as needed.
            using (var memoryStream = new MemoryStream(bufsizeKb * 1024))
            {
                // The GZipStream must be closed before ToArray, because closing it writes the
                // final block and trailer.
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                {
                    gZipStream.Write(source, 0, source.Length);
                }

                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// GZip compressor for string (default bufsize = 1K)
        /// bufSize : (default 1K)
        /// </summary>
        public static string FwZip(this string source, int bufsizeKb = 1)
        {
            // Text is encoded as UTF-8 and the compressed bytes are returned as Base64.
            var bb = source.bytesOf(Encoding.UTF8);
            return Convert.ToBase64String(bb.FwZip(bufsizeKb));
        }

        /// <summary>
        /// GZip decompress, "H4" prefix is the sign of zip-string..
        /// </summary>
        public static string FwUnzip(this string source)
        {
            // Null or empty input gives an empty string. Base64 of a GZip stream, which starts
            // with bytes 0x1f 0x8b, always begins with "H4"; any other text is returned unchanged.
            if (source.empty())
                return string.Empty;
            else if (!source.StartsWith("H4"))     // not zip String
                return source;

            var ab = Convert.FromBase64String(source);
            using (var memoryStream = new MemoryStream(ab))
            {
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    // StreamReader reads UTF-8 by default, which matches the encoding used by
                    // FwZip.
                    using (var sr = new StreamReader(gZipStream))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        ///  GZIP header { 0x1f 0x8b ...}
        /// </summary>
        static bool GZipHeader(params byte[] bb)
        {
            // A GZip stream is recognised only by its two magic bytes.
            return bb.Length >= 2 && bb[0] == 0x1f && bb[1] == 0x8b;
        }

        /// <summary>
        /// GZip decompress for byteArr (default bufsize = 4KB)
        /// </summary>
        public static byte[] FwUnzip(this byte[] source, int bufsizeKb = 4)
        {
            // Data without the GZip header is returned as the same array, not a copy.
            if (!GZipHeader(source))
                return source;

            using (var memoryStream = new MemoryStream(source))
            {
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    using (var output = new MemoryStream(bufsizeKb * 1024))
                    {
                        gZipStream.CopyTo(output);
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Serialize to byte[]..
        /// </summary>
        public static byte[] FwSz(this object source)
        {
            return SznUtils.Serialize(source);
        }

        /// <summary>
        /// Deserialize to object..
        /// </summary>
        public static object FwDsz(this byte[] source)
        {
            return SznUtils.Deserialize(source);
        }
    }
}

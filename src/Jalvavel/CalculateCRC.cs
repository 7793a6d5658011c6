// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) over buffers and files.
using System.IO;

namespace Jalvavel
{
    public class CalculateCRC
    {
        public const uint kCRCSeed = 0xFFFFFFFF;
        private const uint kPolynomial = 0xEDB88320;

        private uint[] table;

        /// <summary>Builds the lookup table; call once before the other members.</summary>
        public void Init()
        {
            table = new uint[256];
            for (uint i = 0; i < 256; ++i)
            {
                uint c = i;
                for (int k = 0; k < 8; ++k)
                    c = (c & 1) != 0 ? kPolynomial ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
        }

        /// <summary>Feeds count bytes of buffer from offset into a running CRC (start with kCRCSeed).</summary>
        public uint updateCRC(uint crc, byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; ++i)
                crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public uint finalCRC(uint crc) { return crc ^ 0xFFFFFFFF; }

        /// <summary>
        /// CRC of the whole stream, read in blocks of maxBlockSize bytes. blocks[i] is the CRC of the
        /// file up to the end of block i, so the last one equals the whole-file CRC.
        /// </summary>
        public uint calculateCRCFromFile(Stream stream, uint maxBlockSize, uint blocksCount, out uint[] blocks)
        {
            blocks = new uint[blocksCount];
            var buffer = new byte[maxBlockSize];
            uint crc = kCRCSeed;
            for (uint b = 0; b < blocksCount; ++b)
            {
                int read = 0, n;
                while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
                    read += n;
                crc = updateCRC(crc, buffer, 0, read);
                blocks[b] = finalCRC(crc);
            }
            return finalCRC(crc);
        }
    }
}

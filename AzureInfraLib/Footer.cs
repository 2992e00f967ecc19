using System;
using DiscUtils;

namespace AzureInfraLib
{
    /// <summary>
    /// The 512-byte footer at the end of a VHD file (big-endian fields, as the VHD format lays them out).
    /// Fields that are not read here are kept as they were.
    /// </summary>
    public class Footer
    {
        /// <summary>
        /// The whole footer is kept here, so fields that are not parsed are written back unchanged
        /// by ToBytes.
        /// </summary>
        private readonly byte[] m_Bytes = new byte[512];

        public long OriginalSize;
        public long CurrentSize;
        public Geometry Geometry;
        public uint Checksum;

        public static Footer FromBytes(byte[] buffer, int offset)
        {
            Footer footer = new Footer();
            Array.Copy(buffer, offset, footer.m_Bytes, 0, 512);
            footer.OriginalSize = (long)footer.Read(40, 8);
            footer.CurrentSize = (long)footer.Read(48, 8);
            // Cylinders take two bytes; heads and sectors take one byte each.
            footer.Geometry = new Geometry((int)footer.Read(56, 2), footer.m_Bytes[58], footer.m_Bytes[59]);
            footer.Checksum = (uint)footer.Read(64, 4);
            return footer;
        }

        /// <summary>
        /// The checksum is the ones' complement of the sum of all footer bytes without the checksum.
        /// </summary>
        public void UpdateChecksum()
        {
            // Zeroing first means the four checksum bytes add nothing to the sum taken over the
            // serialized footer.
            Checksum = 0;
            byte[] bytes = new byte[512];
            ToBytes(bytes, 0);
            uint sum = 0;
            foreach (byte b in bytes)
            {
                // The sum cannot overflow, since 512 bytes of at most 255 each total at most
                // 130560.
                sum += b;
            }
            Checksum = ~sum;
        }

        public void ToBytes(byte[] buffer, int offset)
        {
            Write(40, 8, (ulong)OriginalSize);
            Write(48, 8, (ulong)CurrentSize);
            Write(56, 2, (ulong)Geometry.Cylinders);
            m_Bytes[58] = (byte)Geometry.HeadsPerCylinder;
            m_Bytes[59] = (byte)Geometry.SectorsPerTrack;
            Write(64, 4, Checksum);
            Array.Copy(m_Bytes, 0, buffer, offset, 512);
        }

        private ulong Read(int at, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                // Big-endian: the first byte is the most significant, so bytes 0x01 0x02 read as
                // 258.
                value = (value << 8) | m_Bytes[at + i];
            }
            return value;
        }

        private void Write(int at, int count, ulong value)
        {
            // Fills from the last byte backwards, so the low byte lands at the highest offset;
            // bits above count bytes are dropped.
            for (int i = count - 1; i >= 0; i--, value >>= 8)
            {
                m_Bytes[at + i] = (byte)value;
            }
        }
    }
}

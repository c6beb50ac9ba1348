using System.IO;

namespace ImageDownloader
{
    /// <summary>
    /// Finds an image file's format from its signature and its size from its header, without
    /// decoding the image.
    /// </summary>
    public static class ImageHeader
    {
        /// <summary>
        /// Type is NotAnImage for an unknown signature. SizeDetected is false when the header
        /// holds no size or the file ends first; Width and Height are then 0.
        /// </summary>
        public struct ImageInfo
        {
            public HTMLParser.ImageType Type;
            public int Width;
            public int Height;
            public bool SizeDetected;
        }

        /// <summary>
        /// Reads from the reader's current position, which should be the start of the file, and
        /// leaves it somewhere in the header.
        /// </summary>
        public static ImageInfo GetDimensionsAndFormat(BinaryReader reader)
        {
            ImageInfo info = new ImageInfo();
            try
            {
                byte[] head = reader.ReadBytes(2);
                if (Matches(head, "\u00FF\u00D8"))
                {
                    info.Type = HTMLParser.ImageType.Jpeg;
                    ReadJpegSize(reader, ref info);
                }
                else if (Matches(head, "BM"))
                {
                    info.Type = HTMLParser.ImageType.Bmp;
                    // The rest of the file header: file size, reserved, offset of the pixels.
                    reader.ReadBytes(12);
                    if (reader.ReadInt32() == 12)
                    {
                        // BITMAPCOREHEADER: 16-bit sizes.
                        info.Width = reader.ReadInt16();
                        info.Height = reader.ReadInt16();
                    }
                    else
                    {
                        // BITMAPINFOHEADER and later: a negative height means top-down rows.
                        info.Width = reader.ReadInt32();
                        info.Height = reader.ReadInt32();
                        if (info.Height < 0)
                            info.Height = -info.Height;
                    }
                    info.SizeDetected = true;
                }
                else if (Matches(head, "GI") && Matches(reader.ReadBytes(4), "F8"))
                {
                    info.Type = HTMLParser.ImageType.Gif;
                    // Logical screen size, little-endian, right after "GIF87a" or "GIF89a".
                    info.Width = reader.ReadUInt16();
                    info.Height = reader.ReadUInt16();
                    info.SizeDetected = true;
                }
                else if (Matches(head, "\u0089P") && Matches(reader.ReadBytes(6), "NG\r\n\u001A\n"))
                {
                    info.Type = HTMLParser.ImageType.Png;
                    // The first chunk must be IHDR: length, type, then big-endian width and height.
                    reader.ReadInt32();
                    if (Matches(reader.ReadBytes(4), "IHDR"))
                    {
                        info.Width = ReadBigEndian(reader, 4);
                        info.Height = ReadBigEndian(reader, 4);
                        info.SizeDetected = true;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                info.Width = info.Height = 0;
                info.SizeDetected = false;
            }
            return info;
        }

        /// <summary>
        /// Walks the segments after SOI until a start-of-frame marker (C0 to CF except C4, C8 and
        /// CC), whose header holds the precision, then height and width. Stops without a size at a
        /// scan, the end of the image, or bytes that are not a marker.
        /// </summary>
        private static void ReadJpegSize(BinaryReader reader, ref ImageInfo info)
        {
            while (reader.ReadByte() == 0xFF)
            {
                byte marker = reader.ReadByte();
                // Any number of 0xFF fill bytes may come before a marker.
                while (marker == 0xFF)
                    marker = reader.ReadByte();
                if (marker == 0xD9 || marker == 0xDA)
                    return;
                // Standalone markers (TEM, RST0 to RST7, SOI) have no length.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
                    continue;
                int length = ReadBigEndian(reader, 2);
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    reader.ReadByte();
                    info.Height = ReadBigEndian(reader, 2);
                    info.Width = ReadBigEndian(reader, 2);
                    info.SizeDetected = true;
                    return;
                }
                if (length < 2)
                    return;
                reader.ReadBytes(length - 2);
            }
        }

        private static int ReadBigEndian(BinaryReader reader, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | reader.ReadByte();
            return value;
        }

        /// <summary>
        /// True when bytes begins with the signature, each char standing for one byte.
        /// </summary>
        private static bool Matches(byte[] bytes, string signature)
        {
            if (bytes.Length < signature.Length)
                return false;
            for (int i = 0; i < signature.Length; i++)
            {
                if (bytes[i] != signature[i])
                    return false;
            }
            return true;
        }
    }
}

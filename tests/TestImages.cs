/*
 * Builds small single-colour test images in memory: JPEG, PNG and BMP through StbImageWriteSharp
 * from one shared pixel buffer, and GIF by hand. The GIF writer packs its own LZW codes and splits
 * them into length-prefixed blocks.
 */
using System.IO;
using StbImageWriteSharp;

namespace ImageDownloader.Tests
{
    /// <summary>
    /// Small one-colour images in each format the app handles.
    /// </summary>
    public static class TestImages
    {
        public static byte[] Jpeg(int width, int height)
        {
            return Write(width, height, (w, p, s) => w.WriteJpg(p, width, height, ColorComponents.RedGreenBlue, s, 90));
        }

        public static byte[] Png(int width, int height)
        {
            return Write(width, height, (w, p, s) => w.WritePng(p, width, height, ColorComponents.RedGreenBlue, s));
        }

        public static byte[] Bmp(int width, int height)
        {
            return Write(width, height, (w, p, s) => w.WriteBmp(p, width, height, ColorComponents.RedGreenBlue, s));
        }

        /// <summary>
        /// A GIF whose LZW data sends a clear code before every two pixels, so the codes stay
        /// three bits wide.
        /// </summary>
        public static byte[] Gif(int width, int height)
        {
            var data = new MemoryStream();
            var codes = new System.Collections.Generic.List<int>();
            // For every even pixel the clear code comes first, then code 0 for the pixel; a
            // three-pixel image gives 4, 0, 0, 4, 0.
            for (int i = 0; i < width * height; i++)
            {
                if (i % 2 == 0)
                    codes.Add(4);
                codes.Add(0);
            }
            codes.Add(5);
            int bits = 0, count = 0;
            foreach (int code in codes)
            {
                // Codes are packed least-significant bit first: each is shifted in above the bits
                // still waiting, and whole bytes are written once eight or more are held. For 4,
                // 0, 0 the count reaches 9, so byte 4 is written and one bit stays.
                bits |= code << count;
                for (count += 3; count >= 8; count -= 8, bits >>= 8)
                    data.WriteByte((byte)bits);
            }
            // Writes the remaining bits, padded with zeros, as the last byte.
            data.WriteByte((byte)bits);
            var gif = new BinaryWriter(new MemoryStream());
            gif.Write("GIF89a".ToCharArray());
            // BinaryWriter writes shorts little-endian, the byte order GIF uses.
            gif.Write((short)width);
            gif.Write((short)height);
            gif.Write(new byte[] { 0x80, 0, 0, 200, 30, 30, 0, 0, 0, 0x2C, 0, 0, 0, 0 });
            gif.Write((short)width);
            gif.Write((short)height);
            gif.Write(new byte[] { 0, 2 });
            byte[] lzw = data.ToArray();
            // The LZW bytes go out in blocks of at most 255, each led by its length byte: 600
            // bytes give 255, 255 and 90.
            for (int i = 0; i < lzw.Length; i += 255)
            {
                int length = System.Math.Min(255, lzw.Length - i);
                gif.Write((byte)length);
                gif.Write(lzw, i, length);
            }
            gif.Write(new byte[] { 0, 0x3B });
            return ((MemoryStream)gif.BaseStream).ToArray();
        }

        private static byte[] Write(int width, int height, System.Action<ImageWriter, byte[], Stream> write)
        {
            // Three bytes per pixel, RGB, with only the red byte set, so a 40 by 30 image is 3600
            // bytes of one colour.
            var pixels = new byte[width * height * 3];
            for (int i = 0; i < pixels.Length; i += 3)
                pixels[i] = 200;
            var stream = new MemoryStream();
            write(new ImageWriter(), pixels, stream);
            return stream.ToArray();
        }
    }
}

// Stand-in for the ImageTools library: decoding and JPEG encoding handed on to StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace ImageTools
{
    /// <summary>
    /// Decodes any image StbImageSharp can read into RGBA pixels and writes JPEG through
    /// StbImageWriteSharp; each format's decoder here accepts every format, unlike ImageTools, and
    /// registered decoder types are only recorded.
    /// </summary>
    public class ExtendedImage
    {
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        /// <summary>RGBA, 4 bytes a pixel, row by row.</summary>
        public byte[] Pixels { get; set; }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
        void Decode(ExtendedImage image, Stream stream);
    }

    public static class Decoders
    {
        private static readonly HashSet<Type> types = new HashSet<Type>();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder, new()
        {
            lock (types)
            {
                types.Add(typeof(TDecoder));
            }
        }
    }

    /// <summary>The shared decoder: StbImageSharp reads JPEG, PNG, GIF (first frame) and BMP alike.</summary>
    public abstract class StbImageDecoder : IImageDecoder
    {
        public void Decode(ExtendedImage image, Stream stream)
        {
            ImageResult r = ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            image.PixelWidth = r.Width;
            image.PixelHeight = r.Height;
            image.Pixels = r.Data;
        }
    }
}

namespace ImageTools.IO.Jpeg
{
    public class JpegDecoder : StbImageDecoder
    {
    }

    public class JpegEncoder
    {
        public int Quality { get; set; } = 90;

        public void Encode(ExtendedImage image, Stream stream)
        {
            new ImageWriter().WriteJpg(image.Pixels, image.PixelWidth, image.PixelHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha,
                stream, Math.Clamp(Quality, 1, 100));
        }
    }
}

namespace ImageTools.IO.Png
{
    public class PngDecoder : StbImageDecoder
    {
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : StbImageDecoder
    {
    }
}

namespace ImageTools.IO.Bmp
{
    public class BmpDecoder : StbImageDecoder
    {
    }
}

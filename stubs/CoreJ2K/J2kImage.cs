// Stand-in for the CoreJ2K JPEG 2000 codec (J2kImage, PortableImage and the J2K encoder), which no
// registry here serves: it hands the JPEG 2000 decoding and encoding to Magick.NET and gives the
// pixels to SkiaSharp.
using System;
using System.IO;
using CoreJ2K.Util;
using ImageMagick;
using SkiaSharp;

namespace CoreJ2K
{
    /// <summary>
    /// Decodes JPEG 2000 images: a JP2 file or a bare J2C codestream.
    /// </summary>
    public static class J2kImage
    {
        public static PortableImage FromBytes(byte[] data)
        {
            using var image = new MagickImage(data);
            return new PortableImage((int)image.Width, (int)image.Height, (int)image.ChannelCount,
                image.GetPixels().ToByteArray(PixelMapping.RGBA));
        }

        public static PortableImage FromStream(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return FromBytes(memory.ToArray());
        }
    }
}

namespace CoreJ2K.Util
{
    /// <summary>
    /// A decoded image: its size, the number of components it was coded with, and its pixels as
    /// red, green, blue and alpha bytes, row by row from the top.
    /// </summary>
    public class PortableImage(int width, int height, int numberOfComponents, byte[] rgba)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        public int NumberOfComponents { get; } = numberOfComponents;
        public byte[] Rgba { get; } = rgba;

        /// <summary>
        /// The image as a SkiaSharp bitmap.
        /// </summary>
        public T As<T>()
        {
            if (typeof(T) != typeof(SKBitmap)) throw new NotSupportedException(typeof(T).Name);
            var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            System.Runtime.InteropServices.Marshal.Copy(Rgba, 0, bitmap.GetPixels(), Rgba.Length);
            return (T)(object)bitmap;
        }
    }

    /// <summary>
    /// Encodes a bitmap as a JPEG 2000 codestream, losslessly.
    /// </summary>
    public static class J2K
    {
        public static byte[] ToBytes(SKBitmap bitmap)
        {
            using var rgba = bitmap.Copy(SKColorType.Rgba8888);
            var settings = new PixelReadSettings((uint)rgba.Width, (uint)rgba.Height, StorageType.Char, PixelMapping.RGBA);
            using var image = new MagickImage(rgba.Bytes, settings);
            image.Format = MagickFormat.J2k;
            return image.ToByteArray();
        }
    }
}

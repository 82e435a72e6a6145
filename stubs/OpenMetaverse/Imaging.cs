// Part of the stand-in for the OpenMetaverse library: images as the library holds them (one plane
// per channel) and the Targa (TGA) format, uncompressed or run-length coded, 24 or 32 bits.
using System;
using System.IO;
using CoreJ2K.Util;
using SkiaSharp;

namespace OpenMetaverse.Imaging
{
    /// <summary>
    /// An image as planes of red, green, blue and alpha, row by row from the top.
    /// </summary>
    public class ManagedImage
    {
        public ManagedImage(PortableImage image)
        {
            Width = image.Width;
            Height = image.Height;
            var pixels = Width * Height;
            Red = new byte[pixels];
            Green = new byte[pixels];
            Blue = new byte[pixels];
            Alpha = new byte[pixels];
            for (var i = 0; i < pixels; ++i)
            {
                Red[i] = image.Rgba[i * 4];
                Green[i] = image.Rgba[i * 4 + 1];
                Blue[i] = image.Rgba[i * 4 + 2];
                Alpha[i] = image.Rgba[i * 4 + 3];
            }
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Red { get; }
        public byte[] Green { get; }
        public byte[] Blue { get; }
        public byte[] Alpha { get; }
    }

    public static class Targa
    {
        /// <summary>
        /// An uncompressed 32-bit Targa image, stored from the top row.
        /// </summary>
        public static byte[] Encode(ManagedImage image)
        {
            var data = new byte[18 + image.Width * image.Height * 4];
            data[2] = 2;
            BitConverter.TryWriteBytes(data.AsSpan(12), (ushort)image.Width);
            BitConverter.TryWriteBytes(data.AsSpan(14), (ushort)image.Height);
            data[16] = 32;
            data[17] = 0x28;
            for (var i = 0; i < image.Width * image.Height; ++i)
            {
                data[18 + i * 4] = image.Blue[i];
                data[19 + i * 4] = image.Green[i];
                data[20 + i * 4] = image.Red[i];
                data[21 + i * 4] = image.Alpha[i];
            }

            return data;
        }

        /// <summary>
        /// Reads a true-colour Targa image, uncompressed (type 2) or run-length coded (type 10).
        /// </summary>
        public static SKBitmap Decode(Stream stream)
        {
            using var reader = new BinaryReader(stream);
            var header = reader.ReadBytes(18);
            if (header.Length != 18 || header[2] is not (2 or 10) || header[16] is not (24 or 32))
                throw new InvalidDataException("Not a true-colour Targa image.");
            int width = BitConverter.ToUInt16(header, 12), height = BitConverter.ToUInt16(header, 14);
            int depth = header[16] / 8;
            var topDown = (header[17] & 0x20) != 0;
            reader.ReadBytes(header[0] + (header[1] == 0 ? 0 : BitConverter.ToUInt16(header, 5) * (header[7] / 8)));
            var pixels = new byte[width * height * depth];
            for (var filled = 0; filled < pixels.Length;)
            {
                var count = 1;
                var raw = true;
                if (header[2] == 10)
                {
                    var packet = reader.ReadByte();
                    count = (packet & 0x7F) + 1;
                    raw = (packet & 0x80) == 0;
                }

                var pixel = raw ? null : reader.ReadBytes(depth);
                for (var i = 0; i < count && filled < pixels.Length; ++i, filled += depth)
                    (raw ? reader.ReadBytes(depth) : pixel).CopyTo(pixels, filled);
            }

            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            for (var y = 0; y < height; ++y)
            for (var x = 0; x < width; ++x)
            {
                var at = ((topDown ? y : height - 1 - y) * width + x) * depth;
                bitmap.SetPixel(x, y, new SKColor(pixels[at + 2], pixels[at + 1], pixels[at],
                    depth == 4 ? pixels[at + 3] : (byte)255));
            }

            return bitmap;
        }
    }
}

/*
 * Converts texture data between JPEG 2000 and common image formats. Jpeg2000ToImage decodes the
 * JPEG 2000 bytes once, then writes Targa, PNG or JPEG into a memory stream, or copies the input
 * unchanged for Jp2. ImageToJpeg2000 decodes Targa, PNG, JPEG or JPEG 2000 input into an SKBitmap
 * and re-encodes it with J2K. Both methods log any exception as a warning and return null instead
 * of throwing, so callers must check for null.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;
using Corrade.Commands;
using Corrade.Constants;
using Corrade.Logging;
using CoreJ2K.Util;
using OpenMetaverse.Imaging;
using SkiaSharp;

namespace Corrade.Helpers.Imaging
{
    public static class Converters
    {
        public static async Task<byte[]> Jpeg2000ToImage(this byte[] assetData, ImageFormat format, Log log)
        {
            try
            {
                // Decoding happens before the switch, so even a Jp2 request returns null when the
                // input does not parse as JPEG 2000.
                PortableImage portableImage = CoreJ2K.J2kImage.FromBytes(assetData);
                ManagedImage image = new ManagedImage(portableImage);
                using (var stream = new MemoryStream())
                {
                    switch (format)
                    {
                        case ImageFormat.Tga:
                            using (var targaStream = new MemoryStream(Targa.Encode(image)))
                            {
                                await targaStream.CopyToAsync(stream);
                            }

                            break;
                        case ImageFormat.Png:
                            // PNG and JPEG are encoded through SkiaSharp from the decoded image,
                            // while Targa is encoded from the ManagedImage wrapper.
                            SKBitmap skBitmapForPng = portableImage.As<SKBitmap>();
                            SKData pngSkData = skBitmapForPng.Encode(SKEncodedImageFormat.Png, 100);
                            pngSkData.SaveTo(stream);
                            break;
                        case ImageFormat.Jpg:
                            SKBitmap skBitmapForJpeg = portableImage.As<SKBitmap>();
                            SKData jpgSkData = skBitmapForJpeg.Encode(SKEncodedImageFormat.Jpeg, 100);
                            jpgSkData.SaveTo(stream);
                            break;
                        case ImageFormat.Jp2:
                            using (var targaStream = new MemoryStream(assetData))
                            {
                                await targaStream.CopyToAsync(stream);
                            }

                            break;
                        case ImageFormat.None:
                            // This throw and the one below are caught by the handler at the end,
                            // so an unsupported format yields null rather than an exception.
                            throw new CommandException(Error.UnknownImageFormatRequested);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(format));
                    }

                    stream.Position = 0;
                    // The encoded bytes replace the parameter, which is returned once the using
                    // block has disposed the stream.
                    assetData = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Warn(new LogMessage(Properties.Strings.Could_not_convert_image, ex));
                return null;
            }

            return assetData;
        }

        public static byte[] ImageToJpeg2000(byte[] assetData, ImageFormat format, Log log)
        {
	        try
            {
                using (MemoryStream mem = new MemoryStream(assetData))
                {
                    mem.Position = 0;
	                switch (format)
	                {
		                case ImageFormat.Jp2:
			            {
				            // A Jp2 input is fully decoded and re-encoded rather than returned as
				            // is, so the output bytes can differ from the input.
				            PortableImage portableImage = CoreJ2K.J2kImage.FromStream(mem);
				            SKBitmap skBitmapToUse = portableImage.As<SKBitmap>();
				            return J2K.ToBytes(skBitmapToUse);
			            }
			            case ImageFormat.Tga:
						{
							SKBitmap skBitmapToUse = Targa.Decode(mem);
							return J2K.ToBytes(skBitmapToUse);
						}
		                case ImageFormat.Png:
		                case ImageFormat.Jpg:
						{
							// PNG and JPEG share one path because SKImage works out the encoding
							// from the data itself.
							SKImage skImage = SKImage.FromEncodedData(mem);
							SKBitmap skBitmapToUse = SKBitmap.FromImage(skImage);
							return J2K.ToBytes(skBitmapToUse);
						}
		                case ImageFormat.None:
		                    throw new CommandException(Error.UnknownImageFormatRequested);
		                default:
			                throw new ArgumentOutOfRangeException(nameof(format));
	                }
                }
            }
	        catch (Exception ex)
	        {
		        log.Warn(new LogMessage(Properties.Strings.Could_not_convert_image, ex));
		        return null;
	        }
        }
    }
}

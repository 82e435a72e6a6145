/*
 * Five-member enum; None, declared first, is zero and the default.
 */
namespace Corrade.Helpers.Imaging;

public enum ImageFormat
{
    None,
    Jp2,
    Png,
    Jpg,
    Tga
}

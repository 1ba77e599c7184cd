/*
 * Lists file formats that can be told apart by their leading bytes, grouped as images, video and
 * other.
 */
namespace Monitor.Detection;

internal enum FileMagicKind
{
    /// <summary>
    /// Zero is the default value, so an unset field reads as Unknown.
    /// </summary>
    Unknown = 0,

    // Images
    Jpeg,
    Png,
    Gif87a,
    Gif89a,
    Bmp,
    TiffLittleEndian,
    TiffBigEndian,
    Webp,
    Ico,
    Heif,
    Avif,

    // Video
    Mp4,
    Mov,
    Avi,
    Mkv,
    Asf,
    Flv,
    MpegPs,
    MpegEs,
    RealMedia,
    Ogg,

    // Other
    Jpeg2000,
    JpegXl,
    Psd,
}

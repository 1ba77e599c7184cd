/*
 * Groups media into image, audio or video, with Unknown as default.
 */
namespace Monitor.Detection;

internal enum MediaCategory
{
    Unknown = 0,
    Image,
    Audio,
    Video,
}

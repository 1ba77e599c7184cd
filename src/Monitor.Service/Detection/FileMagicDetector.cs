/*
 * Classifies a file's real media format by comparing its first bytes against known signatures. The
 * handle-based TryDetect reads up to 64 bytes from offset 0 and passes only the filled prefix to
 * the span-based TryDetect. That method tries the Signatures table in array order, then the RIFF
 * form-type check, then the ISO base media brand check, and returns the first hit. Every
 * comparison goes through Matches, which treats a header too short for a signature as a mismatch
 * rather than an error, so truncated or empty files simply end as Unknown. The class keeps no
 * state besides the static signature table.
 */
using Microsoft.Win32.SafeHandles;

namespace Monitor.Detection;

/// <summary>
/// Identifies a file's actual format from its leading magic bytes, independent of
/// its extension, using the well-known first-bytes signatures of common image,
/// audio and video containers.
/// </summary>
internal static class FileMagicDetector
{
    /// <summary>Maximum header bytes to read — covers every signature here with margin.</summary>
    private const int MaxHeaderSize = 64;

    /// <summary>
    /// Offset is the header position where Bytes must appear; every entry in the table uses 0. Kind
    /// and Category are returned together, and one kind can appear in more than one entry with
    /// different byte patterns, as JpegXl does.
    /// </summary>
    private readonly record struct MagicSignature(FileMagicKind Kind, MediaCategory Category, int Offset, byte[] Bytes);

    // Ordered: more specific RIFF-based entries resolved separately below.
    private static readonly MagicSignature[] Signatures =
    [
        // ---------------- Still images ----------------
        new()
        {
            Kind = FileMagicKind.Jpeg, Category = MediaCategory.Image, Offset = 0,
            Bytes = [0xFF, 0xD8, 0xFF],
        },
        new()
        {
            Kind = FileMagicKind.Png, Category = MediaCategory.Image, Offset = 0,
            Bytes = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A],
        },
        new()
        {
            Kind = FileMagicKind.Gif87a, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'7', (byte)'a'],
        },
        new()
        {
            Kind = FileMagicKind.Gif89a, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a'],
        },
        new()
        {
            Kind = FileMagicKind.Bmp, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'B', (byte)'M'],
        },
        new()
        {
            Kind = FileMagicKind.TiffLittleEndian, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'I', (byte)'I', 0x2A, 0x00],
        },
        new()
        {
            Kind = FileMagicKind.TiffBigEndian, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'M', (byte)'M', 0x00, 0x2A],
        },
        new()
        {
            Kind = FileMagicKind.Ico, Category = MediaCategory.Image, Offset = 0,
            Bytes = [0x00, 0x00, 0x01, 0x00],
        },

        // ---------------- Video containers ----------------
        new()
        {
            // Matroska / WebM share the EBML root element.
            Kind = FileMagicKind.Mkv, Category = MediaCategory.Video, Offset = 0,
            Bytes = [0x1A, 0x45, 0xDF, 0xA3],
        },
        new()
        {
            // ASF GUID — WMV/WMA.
            Kind = FileMagicKind.Asf, Category = MediaCategory.Video, Offset = 0,
            Bytes =
            [
                0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11,
                0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C,
            ],
        },
        new()
        {
            Kind = FileMagicKind.Flv, Category = MediaCategory.Video, Offset = 0,
            Bytes = [(byte)'F', (byte)'L', (byte)'V', 0x01],
        },
        new()
        {
            Kind = FileMagicKind.MpegPs, Category = MediaCategory.Video, Offset = 0,
            Bytes = [0x00, 0x00, 0x01, 0xBA],
        },
        new()
        {
            Kind = FileMagicKind.MpegEs, Category = MediaCategory.Video, Offset = 0,
            Bytes = [0x00, 0x00, 0x01, 0xB3],
        },
        new()
        {
            Kind = FileMagicKind.RealMedia, Category = MediaCategory.Video, Offset = 0,
            Bytes = [(byte)'.', (byte)'R', (byte)'M', (byte)'F'],
        },
        new()
        {
            Kind = FileMagicKind.Ogg, Category = MediaCategory.Video, Offset = 0,
            Bytes = [(byte)'O', (byte)'g', (byte)'g', (byte)'S'],
        },

        // ---------------- Other image families ----------------
        new()
        {
            Kind = FileMagicKind.Jpeg2000, Category = MediaCategory.Image, Offset = 0,
            Bytes =
            [
                0x00, 0x00, 0x00, 0x0C,
                (byte)'j', (byte)'P', (byte)' ', (byte)' ',
                0x0D, 0x0A, 0x87, 0x0A,
            ],
        },
        new()
        {
            Kind = FileMagicKind.JpegXl, Category = MediaCategory.Image, Offset = 0,
            Bytes = [0xFF, 0x0A],
        },
        new()
        {
            // JPEG XL container: its signature box comes before the ftyp box.
            Kind = FileMagicKind.JpegXl, Category = MediaCategory.Image, Offset = 0,
            Bytes =
            [
                0x00, 0x00, 0x00, 0x0C,
                (byte)'J', (byte)'X', (byte)'L', (byte)' ',
                0x0D, 0x0A, 0x87, 0x0A,
            ],
        },
        new()
        {
            Kind = FileMagicKind.Psd, Category = MediaCategory.Image, Offset = 0,
            Bytes = [(byte)'8', (byte)'B', (byte)'P', (byte)'S'],
        },
    ];

    /// <summary>
    /// Reads the leading <see cref="MaxHeaderSize"/> bytes via
    /// <see cref="RandomAccess.Read(SafeFileHandle, Span{byte}, long)"/> and
    /// classifies the file's actual format.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when a known signature was matched; otherwise
    /// <see langword="false"/> with <see cref="FileMagicKind.Unknown"/> /
    /// <see cref="MediaCategory.Unknown"/>.
    /// </returns>
    /// <remarks>
    /// Access, missing-file and disposed-handle failures are caught so the caller can
    /// fall back to extension-based detection.
    /// </remarks>
    public static bool TryDetect(SafeFileHandle handle, out FileMagicKind kind, out MediaCategory category)
    {
        // Only the four caught exception types become Unknown; any other exception from the read,
        // such as a general IOException, propagates to the caller.
        try
        {
            // The buffer holds 64 bytes, but only the first bytesRead are passed on, so unfilled
            // tail bytes can never take part in a match.
            Span<byte> header = stackalloc byte[MaxHeaderSize];
            // The read uses an explicit file offset of 0, so the result does not depend on where
            // the handle's current position happens to be.
            int bytesRead = RandomAccess.Read(handle, header, fileOffset: 0);
            // An empty file reads 0 bytes and is reported as Unknown without running any matcher.
            if (bytesRead <= 0)
            {
                kind = FileMagicKind.Unknown;
                category = MediaCategory.Unknown;
                return false;
            }

            // A short file, for example one of 10 bytes, yields a 10-byte slice; longer signatures
            // such as the 16-byte ASF entry then fail in Matches instead of comparing bytes that
            // were never read.
            return TryDetect(header[..bytesRead], out kind, out category);
        }
        catch (UnauthorizedAccessException)
        {
            // Each catch sets both outputs to Unknown and returns false, giving the same result as
            // an empty file.
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false; // let the caller fall back to extension-based detection
        }
        catch (FileNotFoundException)
        {
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false;
        }
        catch (ObjectDisposedException)
        {
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false;
        }
    }

    /// <summary>
    /// Classifies a header buffer (exposed for tests, which should not need a real file).
    /// </summary>
    internal static bool TryDetect(ReadOnlySpan<byte> header, out FileMagicKind kind, out MediaCategory category)
    {
        // The first matching entry wins, so an entry placed earlier in the table takes precedence
        // over any later entry whose bytes also match the header.
        foreach (var signature in Signatures)
        {
            if (Matches(header, signature.Offset, signature.Bytes))
            {
                kind = signature.Kind;
                category = signature.Category;
                return true;
            }
        }

        // RIFF and ftyp files are checked after the table because they need a second comparison at
        // offset 8, which a single table entry cannot express.
        if (TryDetectRiffBased(header, out kind, out category))
        {
            return true;
        }

        // Reached only when the RIFF check failed, including RIFF files whose form type is neither
        // AVI nor WebP.
        if (TryDetectIsoBaseMedia(header, out kind, out category))
        {
            return true;
        }

        kind = FileMagicKind.Unknown;
        category = MediaCategory.Unknown;
        return false;
    }

    /// <summary>
    /// WebP and AVI both use the RIFF container at offset 0 and are distinguished by
    /// their form type (bytes 8..12).
    /// </summary>
    private static bool TryDetectRiffBased(ReadOnlySpan<byte> header, out FileMagicKind kind, out MediaCategory category)
    {
        // The header must start with 'RIFF' and have at least 12 bytes, so that the form type at
        // bytes 8 to 11 is present; bytes 4 to 7 are not examined.
        if (!Matches(header, 0, [(byte)'R', (byte)'I', (byte)'F', (byte)'F']) || header.Length < 12)
        {
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false;
        }

        if (Matches(header, 8, [(byte)'A', (byte)'V', (byte)'I', (byte)' ']))
        {
            kind = FileMagicKind.Avi;
            category = MediaCategory.Video;
            return true;
        }

        if (Matches(header, 8, [(byte)'W', (byte)'E', (byte)'B', (byte)'P']))
        {
            kind = FileMagicKind.Webp;
            category = MediaCategory.Image;
            return true;
        }

        // A RIFF file with any other form type is not guessed; it returns false and TryDetect goes
        // on to the ISO base media check.
        kind = FileMagicKind.Unknown;
        category = MediaCategory.Unknown;
        return false;
    }

    /// <summary>
    /// HEIF/AVIF (still images) and MP4/MOV/3GP (video) all use an ISO Base Media
    /// File Format container with a <c>ftyp</c> box at offset 4 and a 4-character
    /// brand at offset 8.
    /// </summary>
    private static bool TryDetectIsoBaseMedia(ReadOnlySpan<byte> header, out FileMagicKind kind, out MediaCategory category)
    {
        // Twelve bytes cover 'ftyp' at bytes 4 to 7 and the brand at bytes 8 to 11; bytes 0 to 3
        // are not checked.
        if (header.Length < 12 || !Matches(header, 4, [(byte)'f', (byte)'t', (byte)'y', (byte)'p']))
        {
            kind = FileMagicKind.Unknown;
            category = MediaCategory.Unknown;
            return false;
        }

        // Brand comparisons are exact, case-sensitive byte matches, so 'M4A ' and 'm4a ' differ,
        // and shorter brands must include their trailing spaces to match.
        ReadOnlySpan<byte> brand = header.Slice(8, 4);

        // Groups are tested as AVIF, HEIF, QuickTime, M4A, MP4 family, then JPEG XL; no brand
        // value appears in two groups, so the order does not change the result.
        if (Matches(brand, 0, [(byte)'a', (byte)'v', (byte)'i', (byte)'f'])
            || Matches(brand, 0, [(byte)'a', (byte)'v', (byte)'i', (byte)'s']))
        {
            kind = FileMagicKind.Avif;
            category = MediaCategory.Image;
            return true;
        }

        if (Matches(brand, 0, [(byte)'h', (byte)'e', (byte)'i', (byte)'c'])
            || Matches(brand, 0, [(byte)'h', (byte)'e', (byte)'i', (byte)'x'])
            || Matches(brand, 0, [(byte)'h', (byte)'e', (byte)'v', (byte)'c'])
            || Matches(brand, 0, [(byte)'h', (byte)'e', (byte)'v', (byte)'x'])
            || Matches(brand, 0, [(byte)'m', (byte)'i', (byte)'f', (byte)'1'])
            || Matches(brand, 0, [(byte)'m', (byte)'s', (byte)'f', (byte)'1']))
        {
            kind = FileMagicKind.Heif;
            category = MediaCategory.Image;
            return true;
        }

        if (Matches(brand, 0, [(byte)'q', (byte)'t', (byte)' ', (byte)' ']))
        {
            kind = FileMagicKind.Mov;
            category = MediaCategory.Video;
            return true;
        }

        if (Matches(brand, 0, [(byte)'M', (byte)'4', (byte)'A', (byte)' ']))
        {
            // MPEG-4 audio (m4a) — audio, but still an MP4 container family member.
            kind = FileMagicKind.Mp4;
            // Only the category differs from the video group below: the kind stays Mp4, so callers
            // that need to tell audio from video must read the category, not the kind.
            category = MediaCategory.Audio;
            return true;
        }

        // Any of these fifteen brands maps to Mp4 video; a brand found in no group falls through
        // to Unknown, even inside a valid ftyp box.
        if (Matches(brand, 0, [(byte)'i', (byte)'s', (byte)'o', (byte)'m'])
            || Matches(brand, 0, [(byte)'i', (byte)'s', (byte)'o', (byte)'2'])
            || Matches(brand, 0, [(byte)'m', (byte)'p', (byte)'4', (byte)'1'])
            || Matches(brand, 0, [(byte)'m', (byte)'p', (byte)'4', (byte)'2'])
            || Matches(brand, 0, [(byte)'a', (byte)'v', (byte)'c', (byte)'1'])
            || Matches(brand, 0, [(byte)'d', (byte)'a', (byte)'s', (byte)'h'])
            || Matches(brand, 0, [(byte)'3', (byte)'g', (byte)'p', (byte)'4'])
            || Matches(brand, 0, [(byte)'3', (byte)'g', (byte)'p', (byte)'5'])
            || Matches(brand, 0, [(byte)'3', (byte)'g', (byte)'p', (byte)'6'])
            || Matches(brand, 0, [(byte)'M', (byte)'S', (byte)'N', (byte)'V'])
            || Matches(brand, 0, [(byte)'m', (byte)'p', (byte)'7', (byte)'1'])
            || Matches(brand, 0, [(byte)'i', (byte)'s', (byte)'o', (byte)'6'])
            || Matches(brand, 0, [(byte)'M', (byte)'4', (byte)'V', (byte)' '])
            || Matches(brand, 0, [(byte)'f', (byte)'4', (byte)'v', (byte)' '])
            || Matches(brand, 0, [(byte)'f', (byte)'4', (byte)'p', (byte)' ']))
        {
            kind = FileMagicKind.Mp4;
            category = MediaCategory.Video;
            return true;
        }

        // This catches JPEG XL data whose ftyp box sits at offset 4 with brand 'JXL '; the table
        // entry earlier instead needs 'JXL ' itself at bytes 4 to 7, so the two checks match
        // different layouts.
        if (Matches(brand, 0, [(byte)'J', (byte)'X', (byte)'L', (byte)' ']))
        {
            kind = FileMagicKind.JpegXl;
            category = MediaCategory.Image;
            return true;
        }

        kind = FileMagicKind.Unknown;
        category = MediaCategory.Unknown;
        return false;
    }

    /// <summary>
    /// Returns false instead of throwing when the signature would run past the header. For example,
    /// a 4-byte magic at offset 8 needs a header of at least 12 bytes, so an 11-byte header fails
    /// the check.
    /// </summary>
    private static bool Matches(ReadOnlySpan<byte> header, int offset, ReadOnlySpan<byte> magic)
    {
        if (offset < 0 || header.Length < offset + magic.Length)
        {
            return false;
        }

        // SequenceEqual compares exactly magic.Length bytes, so a header longer than the signature
        // still matches on its prefix.
        return header.Slice(offset, magic.Length).SequenceEqual(magic);
    }
}

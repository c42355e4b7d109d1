using System;
using System.IO;
using SkiaSharp;

namespace Contacts.Services;

/// <summary>Gets a chosen picture into the shape a card stores it in.</summary>
/// <remarks>
/// Stored resized and re-encoded: a vCard's PHOTO is a base64 blob inline in the file, so a
/// full-size camera photo would be exchanged on every sync. The decode goes through SkiaSharp,
/// which is already here.
/// </remarks>
public static class PhotoTools
{
    /// <summary>The longest side a photo is stored at.</summary>
    public const int Size = 512;

    /// <summary>
    /// Decodes, crops to the middle square, resizes to at most <see cref="Size"/>, and encodes.
    /// A PNG's transparency is flattened onto white, the backdrop an address book's contacts
    /// read against — so JPEG: without an alpha channel to lose, it compresses a photo to a
    /// fraction of PNG's size.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not a picture Contacts can read.</exception>
    public static (byte[] Data, string MediaType) Prepare(string path)
    {
        using var source = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("This file isn't a picture Contacts can read. Choose a JPEG, PNG, HEIC or similar.");

        // The middle square, so the picture keeps its shape when the card draws it in a circle.
        var side = Math.Min(source.Width, source.Height);
        // Left, top, right, bottom of the centred square: a 4000×3000 picture gives side 3000 and
        // the rect (500, 0, 3500, 3000).
        var crop = new SKRectI(
            (source.Width - side) / 2,
            (source.Height - side) / 2,
            (source.Width - side) / 2 + side,
            (source.Height - side) / 2 + side);

        // Never larger than the crop itself: a small picture is not blown up.
        var size = Math.Min(Size, side);
        // Premultiplied RGBA so the source's alpha blends onto the white cleared below.
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);

        using (var canvas = new SKCanvas(bitmap))
        {
            // Cleared before drawing so transparent areas end up white instead of black once JPEG
            // drops the alpha.
            canvas.Clear(SKColors.White);
            using var image = SKImage.FromBitmap(source);
            // Scales the crop into the square in one draw: the 3000-pixel square above becomes
            // 512×512, while a 300×200 picture stays at 200×200.
            canvas.DrawImage(image, new SKRect(crop.Left, crop.Top, crop.Right, crop.Bottom),
                new SKRect(0, 0, size, size), new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }

        // Quality 88 on SkiaSharp's 0 to 100 scale; a null result means encoding failed and is
        // raised as the same exception type as a failed decode.
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, 88)
            ?? throw new InvalidDataException("Contacts couldn't prepare the picture.");

        return (encoded.ToArray(), "image/jpeg");
    }
}

/*
 * Turns a picked image file into a full-size JPEG and a thumbnail JPEG, and shows stored recipe
 * photos in cards and detail headers. Prepare reads the file's orientation, rotates the pixels
 * upright, scales each copy with PhotoForm.Fit and lowers JPEG quality until the bytes fit a
 * limit. LoadAsync fetches photo bytes through App.Api, decodes them into a Bitmap and keeps it in
 * a static cache. Thumb and Header return a holder that shows the recipe icon first and replace it
 * on the UI thread once the photo has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using ZaldaDex.Core;
using ZaldaDex.Cookbook.Data;

namespace ZaldaDex.Cookbook;

public static class Photos {
    /// <summary>
    /// Returns null for an unreadable file, an undecodable image, any exception or a failed
    /// encoding of either size, so the caller gets both files or neither.
    /// </summary>
    public static PhotoFiles? Prepare(string path) {
        try {
            using var codec = SkiaSharp.SKCodec.Create(path);
            if (codec == null) {
                return null;
            }
            // The origin is read from the codec before decoding because the decoded bitmap holds
            // the pixels as stored, with no orientation.
            var origin = codec.EncodedOrigin;
            using var decoded = SkiaSharp.SKBitmap.Decode(codec);
            if (decoded == null) {
                return null;
            }
            using var source = Orient(decoded, origin);
            var full = Jpeg(source, PhotoForm.MaxSide, PhotoForm.MaxBytes);
            var thumb = Jpeg(source, PhotoForm.ThumbSide, PhotoForm.MaxThumbBytes);
            return full != null && thumb != null ? new PhotoFiles(full, thumb) : null;
        } catch (Exception) { return null; }
    }

    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // Only these three origins rotate, and mirrored and other origins map to 0 and pass
        // through as stored.
        var rotate = origin switch {
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };

        // A copy is returned because the caller disposes both this result and the decoded bitmap.
        if (rotate == 0) return source.Copy();

        // A 90 or 270 degree turn swaps the sides, so a 4000x3000 bitmap stored with RightTop
        // becomes 3000x4000.
        var swap = rotate is not 180;
        var target = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height, isOpaque: false);
        using var canvas = new SKCanvas(target);
        // Moves the origin to the target's centre, rotates there, then shifts back by half the
        // source size, so the source centre lands on the target centre.
        canvas.Translate(target.Width / 2f, target.Height / 2f);
        canvas.RotateDegrees(rotate);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return target;
    }

    private static byte[]? Jpeg(SKBitmap source, int side, int limit)
    {
        var (width, height) = PhotoForm.Fit(source.Width, source.Height, side);
        // When no scaling is needed a copy is made, so disposing scaled never disposes the
        // caller's source.
        using var scaled = width == source.Width && height == source.Height
            ? source.Copy()
            : source.Resize(new SKImageInfo(width, height), SKFilterQuality.High);
        if (scaled == null) {
            return null;
        }
        using var image = SKImage.FromBitmap(scaled);
        // Quality steps through 88, 76, 64, 52 and 40, and at 40 the bytes are returned whatever
        // their size, so the limit is only a target.
        var quality = 88;
        while (true) {
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (encoded == null) {
                return null;
            }
            if (encoded.Size <= limit || quality <= 40) {
                return encoded.ToArray();
            }
            quality -= 12;
        }
    }

    /// <summary>
    /// Keyed by recipe id, photo version and size, so a new photo version gets a new entry; entries
    /// are never removed.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new();

    public static async Task<Bitmap?> LoadAsync(Recipe recipe, bool thumb) {
        if (!recipe.Photo.HasValue) {
            return null;
        }
        var version = recipe.Photo.Value;
        // For recipe 12 with photo version 3, the thumbnail key is "12:3:True".
        var key = $"{recipe.Id}:{version}:{thumb}";
        // A hit is the Bitmap that was already shown — never re-decoded from bytes.
        if (Cache.TryGetValue(key, out var cached)) {
            return cached;
        }
        // A null download or a decode failure below stores nothing, so the next call fetches
        // again.
        var data = await App.Api.PhotoAsync(recipe, thumb);
        if (data == null) {
            return null;
        }
        try {
            await using var stream = new MemoryStream(data);
            return Cache[key] = new Avalonia.Media.Imaging.Bitmap(stream);
        } catch (Exception) { return null; }
    }

    /// Card thumbnail: photo when present, stage icon otherwise — equal footprint either way.
    public static Control Thumb(Recipe recipe, double size) {
        // The icon at 64% of the box size fills the same square the photo will later fill.
        var holder = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(8), ClipToBounds = true };
        holder.Child = new TextBlock { Text = recipe.Icon, FontSize = size * 0.64, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Not awaited, so the card is returned at once and the photo arrives later.
        if (recipe.Photo.HasValue) ShowAsync(recipe, thumb: true, holder);
        return holder;
    }

    /// Detail header: full photo, or the recipe's icon.
    public static Control Header(Recipe recipe) {
        var holder = new Border {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        holder.Child = new TextBlock { Text = recipe.Icon, FontSize = 40, VerticalAlignment = VerticalAlignment.Center };
        if (recipe.Photo.HasValue) ShowAsync(recipe, thumb: false, holder);
        return holder;
    }

    /// <summary>
    /// When no photo loads, the icon placeholder stays in place.
    /// </summary>
    private static async Task ShowAsync(Recipe recipe, bool thumb, Border holder) {
        var image = await LoadAsync(recipe, thumb);
        if (image == null) {
            return;
        }
        // Controls are changed only on the UI thread, so the swap is posted there.
        Dispatcher.UIThread.Post(() => {
            if (!thumb) {
                // Only the header gets a fixed 480x270 box, and UniformToFill crops the photo to
                // fill it; thumbnails keep their square size.
                holder.Width = 480;     // 16:9
                holder.Height = 270;
            }
            holder.Child = new Image { Source = image, Stretch = Stretch.UniformToFill };
        });
    }
}

using System.Net.Http;

namespace ZaldaDex.Cookbook.Data;

/// The server's photo rules: the picture's longest side 1600 at most, the 320 px card
/// thumbnail, and the byte caps for each.
public static class PhotoForm
{
    public const int MaxSide = 1600;
    public const int ThumbSide = 320;
    public const int MaxBytes = 1_900_000;
    public const int MaxThumbBytes = 380_000;

    /// Scale width × height down so the longer side is at most maxSide, keeping the proportions
    /// (800 × 533 into 320 gives 320 × 213); never enlarges, never below 1 px.
    public static (int Width, int Height) Fit(int width, int height, int maxSide)
    {
        // The scale comes from the longer side: 4000 × 3000 into 1600 gives 0.4, so 1600 × 1200.
        double scale = (double)maxSide / Math.Max(width, height);
        // A scale of 1 or more means the image already fits, so it is returned unchanged and never
        // upscaled.
        if (scale >= 1) return (width, height);
        // Each side is rounded and held at 1 px or more, so a very thin image, such as 5000 × 2
        // into 1600, keeps a 1 px height.
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// The `photo` and `thumb` parts of the server's photo `POST`.
    public static MultipartFormDataContent Form(PhotoFiles files)
    {
        var form = new MultipartFormDataContent();
        // The part names "photo" and "thumb" are the field names the server's photo POST reads.
        foreach ((string part, byte[] bytes) in new[] { ("photo", files.Photo), ("thumb", files.Thumb) })
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            // Both parts are labelled JPEG with a matching ".jpg" file name.
            form.Add(file, part, part + ".jpg");
        }
        return form;
    }
}

/*
 * Replacement of the SixLabors.ImageSharp and ImageSharp.Drawing members the captcha calls
 * (Drawing is paid and not used here): an RGBA image whose pixels are drawn with SkiaSharp.
 * Mutate holds the image's lock, so it may be called from several threads at once.
 */
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace SixLabors.ImageSharp.PixelFormats
{
    /// <summary>
    /// This Rgba32 has no R, G, B or A fields and serves only as a type argument, unlike
    /// ImageSharp's, which holds the four channel bytes.
    /// </summary>
    public struct Rgba32;
}

namespace SixLabors.ImageSharp.Formats
{
    public interface IImageEncoder
    {
        internal SKEncodedImageFormat Format { get; }
    }
}

namespace SixLabors.ImageSharp.Formats.Png
{
    public class PngEncoder : IImageEncoder
    {
        SKEncodedImageFormat IImageEncoder.Format => SKEncodedImageFormat.Png;
    }
}

namespace SixLabors.ImageSharp.Formats.Jpeg
{
    public class JpegEncoder : IImageEncoder
    {
        SKEncodedImageFormat IImageEncoder.Format => SKEncodedImageFormat.Jpeg;
    }
}

namespace SixLabors.ImageSharp
{
    public readonly struct Color(SKColor value)
    {
        internal SKColor Value { get; } = value;
        public static readonly Color Transparent = new(SKColors.Transparent);
        public static readonly Color White = new(SKColors.White);
        public static readonly Color Black = new(SKColors.Black);
        public static readonly Color Blue = new(SKColors.Blue);
        public static readonly Color Red = new(SKColors.Red);
        public static readonly Color Green = new(SKColors.Green);
        public static readonly Color Brown = new(SKColors.Brown);
        public static readonly Color Gray = new(SKColors.Gray);
        public static readonly Color LightGray = new(SKColors.LightGray);
    }

    public readonly record struct PointF(float X, float Y)
    {
        public static implicit operator PointF(Vector2 v) => new(v.X, v.Y);
    }

    public abstract class Image : IDisposable
    {
        internal SKBitmap Bitmap { get; set; }

        /// <summary>
        /// Pixels are kept premultiplied by alpha in Skia's RGBA layout, unlike ImageSharp's
        /// Rgba32, which stores straight alpha.
        /// </summary>
        protected Image(int width, int height) { Bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul); }

        public int Width => Bitmap.Width;
        public int Height => Bitmap.Height;

        public void Save(Stream stream, IImageEncoder encoder)
        {
            lock (this)
            {
                using var image = SKImage.FromBitmap(Bitmap);
                // JPEG output always uses quality 90 and the encoders carry no settings, unlike
                // ImageSharp, whose encoders expose options such as Quality.
                using var data = image.Encode(encoder.Format, 90);
                data.SaveTo(stream);
            }
        }

        public void Dispose() => Bitmap.Dispose();
    }

    /// <summary>
    /// TPixel is ignored, and every image uses the same RGBA bitmap whatever pixel type is named,
    /// unlike ImageSharp, which stores pixels in TPixel's format.
    /// </summary>
    public sealed class Image<TPixel>(int width, int height) : Image(width, height) where TPixel : struct;
}

namespace SixLabors.ImageSharp.Processing
{
    public class AffineTransformBuilder
    {
        internal SKMatrix Matrix { get; private set; } = SKMatrix.Identity;

        public AffineTransformBuilder PrependRotationDegrees(float degrees, PointF origin)
        {
            Matrix = SKMatrix.Concat(Matrix, SKMatrix.CreateRotationDegrees(degrees, origin.X, origin.Y));
            return this;
        }
    }

    public interface IImageProcessingContext
    {
        internal Image Image { get; }
    }

    internal sealed class ProcessingContext(Image image) : IImageProcessingContext
    {
        public Image Image { get; } = image;
    }

    public static class ProcessingExtensions
    {
        public static void Mutate(this Image image, Action<IImageProcessingContext> operation)
        {
            lock (image) operation(new ProcessingContext(image));
        }

        internal static IImageProcessingContext Draw(this IImageProcessingContext ctx, Action<SKCanvas> draw)
        {
            using var canvas = new SKCanvas(ctx.Image.Bitmap);
            draw(canvas);
            return ctx;
        }

        /// <summary>Paints the colour behind what is already drawn.</summary>
        public static IImageProcessingContext BackgroundColor(this IImageProcessingContext ctx, Color color) =>
            ctx.Draw(c => c.DrawColor(color.Value, SKBlendMode.DstOver));

        /// <summary>Moves the image's content by the transform, keeping its size.</summary>
        public static IImageProcessingContext Transform(this IImageProcessingContext ctx, AffineTransformBuilder builder)
        {
            var source = ctx.Image.Bitmap;
            var target = new SKBitmap(source.Info);
            using (var canvas = new SKCanvas(target))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.SetMatrix(builder.Matrix);
                canvas.DrawBitmap(source, 0, 0);
            }
            ctx.Image.Bitmap = target;
            source.Dispose();
            return ctx;
        }

        public static IImageProcessingContext DrawImage(this IImageProcessingContext ctx, Image image, float opacity)
        {
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(opacity * 255)) };
            lock (image) return ctx.Draw(c => c.DrawBitmap(image.Bitmap, 0, 0, paint));
        }

        public static IImageProcessingContext Resize(this IImageProcessingContext ctx, int width, int height)
        {
            var source = ctx.Image.Bitmap;
            // Resizing uses bilinear sampling, unlike ImageSharp, whose Resize defaults to a
            // bicubic resampler.
            ctx.Image.Bitmap = source.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear));
            source.Dispose();
            return ctx;
        }
    }
}

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public static class DrawingExtensions
    {
        /// <summary>Draws the text with its top-left corner at location.</summary>
        public static IImageProcessingContext DrawText(this IImageProcessingContext ctx, string text, Font font, Color color, PointF location)
        {
            using var skFont = font.ToSkia();
            using var paint = new SKPaint { Color = color.Value, IsAntialias = true };
            return ctx.Draw(c => c.DrawText(text, location.X, location.Y - skFont.Metrics.Ascent, skFont, paint));
        }

        /// <summary>Joins the points with round-capped lines, so a line of one point is a dot.</summary>
        public static IImageProcessingContext DrawLine(this IImageProcessingContext ctx, Color color, float thickness, params PointF[] points)
        {
            using var paint = new SKPaint { Color = color.Value, StrokeWidth = thickness, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
            return ctx.Draw(c =>
            {
                for (var i = 1; i < points.Length; i++) c.DrawLine(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, paint);
            });
        }
    }
}

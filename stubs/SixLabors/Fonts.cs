/*
 * Replacement of the SixLabors.Fonts members the captcha calls (Fonts 2 is paid and not used
 * here): a font loaded from a stream and text measured with SkiaSharp.
 */
using SkiaSharp;

namespace SixLabors.Fonts;

public enum FontStyle { Regular, Bold, Italic, BoldItalic }

public class FontCollection
{
    public FontFamily Add(Stream stream) => new(SKTypeface.FromData(SKData.Create(stream)));
}

public class FontFamily(SKTypeface typeface)
{
    public Font CreateFont(float size, FontStyle style) => new(typeface, size, style);
}

public class Font(SKTypeface typeface, float size, FontStyle style)
{
    public float Size { get; } = size;

    internal SKFont ToSkia() => new(typeface, Size)
    {
        Embolden = style is FontStyle.Bold or FontStyle.BoldItalic,
        SkewX = style is FontStyle.Italic or FontStyle.BoldItalic ? -0.25f : 0
    };
}

public class TextOptions(Font font)
{
    public Font Font { get; } = font;
}

public readonly record struct FontRectangle(float X, float Y, float Width, float Height);

public static class TextMeasurer
{
    public static FontRectangle MeasureSize(string text, TextOptions options)
    {
        using var font = options.Font.ToSkia();
        return new FontRectangle(0, 0, font.MeasureText(text), font.Spacing);
    }
}

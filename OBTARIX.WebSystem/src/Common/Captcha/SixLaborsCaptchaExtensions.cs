/*
 * Maps the captcha encoder setting to an ImageSharp encoder and to its MIME type. Only Jpeg and
 * Png are handled, and any other value throws ArgumentException.
 */
using System;
using System.Text;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace OBTARIX.WebSystem.Common.Captcha
{
    /// <summary>
    /// 扩展
    /// </summary>
    public static class SixLaborsCaptchaExtensions
    {
        internal static IImageEncoder GetEncoder(this EncoderTypes encoderType)
        {
            return encoderType switch
            {
                EncoderTypes.Jpeg => new JpegEncoder(),
                EncoderTypes.Png => new PngEncoder(),
                _ => throw new ArgumentException($"Encoder '{encoderType}' not found!"),
            };
        }

        /// <summary>
        /// Keep these cases in step with GetEncoder, so that the reported type matches the encoded
        /// bytes.
        /// </summary>
        internal static string GetMimeType(this EncoderTypes encoderType)
        {
            return encoderType switch
            {
                EncoderTypes.Jpeg => "image/jpeg",
                EncoderTypes.Png => "image/png",
                _ => throw new ArgumentException($"Encoder '{encoderType}' not found!"),
            };
        }
    }
}

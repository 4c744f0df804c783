/*
 * Captcha drawing settings. The defaults draw a readable four-character code in the embedded font
 * (DejaVu Sans Bold, from Debian's fonts-dejavu-core) on a white ground.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;

namespace OBTARIX.WebSystem.Common.Captcha
{
    /// <summary>
    /// 图片编码类型
    /// </summary>
    public enum EncoderTypes
    {
        Jpeg,
        Png
    }

    /// <summary>
    /// 验证码选项
    /// </summary>
    public class SixLaborsCaptchaOptions
    {
        public EncoderTypes EncoderType { get; set; } = EncoderTypes.Png;

        public IImageEncoder Encoder => EncoderType.GetEncoder();

        public int Width { get; set; } = 120;

        public int Height { get; set; } = 48;

        public float FontSize { get; set; } = 30;

        public FontStyle FontStyle { get; set; } = FontStyle.Regular;

        public Color[] TextColor { get; set; } = [Color.Blue, Color.Black, Color.Brown, Color.Red, Color.Green];

        public Color[] BackgroundColor { get; set; } = [Color.White];

        public ushort DrawLines { get; set; } = 3;

        public Color[] DrawLinesColor { get; set; } = [Color.Blue, Color.Green, Color.Gray];

        public float MinLineThickness { get; set; } = 0.7f;

        public float MaxLineThickness { get; set; } = 2.0f;

        public ushort NoiseRate { get; set; } = 200;

        public Color[] NoiseRateColor { get; set; } = [Color.Gray, Color.LightGray];

        public byte MaxRotationDegrees { get; set; } = 5;
    }
}

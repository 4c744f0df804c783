/*
 * Draws a captcha image for given text and returns it as encoded bytes or as Base64. Characters go
 * one by one onto a transparent layer, which is rotated and laid at 80% opacity over a coloured
 * background crossed by random lines. Noise points follow, and the image is scaled to the
 * configured size. Options are read once in the constructor, and the embedded font is loaded on
 * first use and then reused.
 */
using System;
using System.IO;
using OBTARIX.WebCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing.Processing;
using System.Numerics;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Reflection;

namespace OBTARIX.WebSystem.Common.Captcha
{
    [DependencyInjection(AsType = typeof(ISixLaborsCaptcha), Lifetime = ServiceLifetime.Singleton)]
    public class SixLaborsCaptcha : ISixLaborsCaptcha
    {
        private readonly SixLaborsCaptchaOptions options;
        /// <summary>
        /// Lazy makes the font load once per instance; the first manifest resource whose name ends
        /// in .ttf is used.
        /// </summary>
        private readonly Lazy<FontFamily> lazyFontFamily = new Lazy<FontFamily>(() =>
        {
            FontCollection fontCollection = new FontCollection();

            //加载字体
            Assembly assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".ttf"));
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            return fontCollection.Add(stream);
        });

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="configuration"></param>
        public SixLaborsCaptcha(IConfiguration configuration) { options = configuration.GetConfig<CaptchaConfig>(); }

        /// <summary>
        /// 生成验证码
        /// </summary>
        /// <param name="stringText"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public byte[] Generate(string stringText, out string contentType)
        {
            // The MIME type is resolved first, so an EncoderType other than Jpeg or Png throws
            // before any drawing.
            contentType = options.EncoderType.GetMimeType();
            using Image<Rgba32> imgText = new Image<Rgba32>(options.Width, options.Height);

            float offsetX = 0f;

            // Shared is safe to use from the parallel loops below.
            Random random = Random.Shared;
            byte drawPointX = (byte)random.Next(5, 10);

            imgText.Mutate(ctx => ctx.BackgroundColor(Color.Transparent));

            var font = lazyFontFamily.Value.CreateFont(options.FontSize, options.FontStyle);

            foreach (var item in stringText)
            {
                // Each character starts 5 to 9 pixels in, plus the widths already drawn, at a
                // random y of 6 to 12. Its colour comes from TextColor, so every colour array in
                // the options needs at least one entry.
                PointF location = new PointF(drawPointX + offsetX, random.Next(6, 13));

                imgText.Mutate(ctx => ctx.DrawText(item.ToString(),
                                                    font,
                                                    options.TextColor[random.Next(0, options.TextColor.Length)],
                                                    location));

                //此处不能使用宽度乘以字体大小 因为字体大小不定 会造成重叠  
                offsetX += TextMeasurer.MeasureSize(item.ToString(), new TextOptions(font)).Width;
            }

            // The layer turns about a random point by 0 up to MaxRotationDegrees minus one
            // degrees.
            var rotation = getRotation();

            imgText.Mutate(ctx => ctx.Transform(rotation));

            //获取文本长度
            var textLeng = (ushort)TextMeasurer.MeasureSize(stringText, new TextOptions(font)).Width;

            // The background is the measured text width plus 15 pixels, e.g. text 80 pixels wide
            // gives 95, before the final resize.
            using Image<Rgba32> img = new Image<Rgba32>(textLeng + 10 + 5, options.Height);

            img.Mutate(ctx => ctx.BackgroundColor(options.BackgroundColor[random.Next(0, options.BackgroundColor.Length)]));

            //画字符干扰线 
            Parallel.For(0, options.DrawLines, i =>
            {
                // x0 falls near the left edge: the inner call picks a bound below 30, and the
                // outer one picks a value below that bound (0 when the bound is 0).
                int x0 = random.Next(0, random.Next(0, 30));
                int y0 = random.Next(10, img.Height);
                // x1 falls in the rightmost quarter, so each line spans most of the width.
                int x1 = random.Next(img.Width - random.Next(0, (int)(img.Width * 0.25)), img.Width);
                int y1 = random.Next(0, img.Height);

                var color = options.DrawLinesColor[random.Next(0, options.DrawLinesColor.Length)];
                var thickness = GenerateNextFloat(options.MinLineThickness, options.MaxLineThickness);

                // One drawing on the image at a time.
                lock (img) img.Mutate(ctx => ctx.DrawLine(color,
                                                thickness,
                                                [new PointF(x0, y0), new PointF(x1, y1)]));
            });

            // Drawn after the lines and before the noise, the text sits over the lines and under
            // the dots.
            img.Mutate(ctx => ctx.DrawImage(imgText, 0.8f));

            //画图片的噪声点 
            Parallel.For(0, options.NoiseRate, i =>
            {
                int x0 = random.Next(0, img.Width);
                int y0 = random.Next(0, img.Height);

                var color = options.NoiseRateColor[random.Next(0, options.NoiseRateColor.Length)];

                // Both ends of the line are the same point, so it leaves a dot 0.5 to 1.5 pixels
                // thick.
                lock (img) img.Mutate(ctx => ctx.DrawLine(color,
                                                GenerateNextFloat(0.5, 1.5),
                                                [new Vector2(x0, y0), new Vector2(x0, y0)]));
            });

            // Every captcha ends at Width by Height, whatever the length of the text.
            img.Mutate(x => x.Resize(options.Width, options.Height));

            using MemoryStream ms = new MemoryStream();

            img.Save(ms, options.Encoder);

            return ms.ToArray();
        }

        /// <summary>
        /// 生成验证码图片， <see cref="string"/>为图片Base64形式
        /// </summary>
        /// <param name="stringText"></param>
        /// <param name="includeDataUriPrefix"></param>
        /// <returns></returns>
        public string GenerateBase64(string stringText, bool includeDataUriPrefix = true)
        {
            var img = Generate(stringText, out string contentType);
            var imgBase64String = Convert.ToBase64String(img);
            // With the prefix, the result is a data URI such as data:image/png;base64, followed by
            // the bytes.
            if (includeDataUriPrefix) return $"data:{contentType};base64,{imgBase64String}";
            else return imgBase64String;
        }

        /// <summary>
        /// 提供最大角度
        /// </summary>
        /// <returns></returns>
        private AffineTransformBuilder getRotation()
        {
            Random random = new Random();
            AffineTransformBuilder affineTransformBuilder = new AffineTransformBuilder();
            // Random.Next throws when the upper bound is below the lower one, so Width and Height
            // must be at least 10 and MaxRotationDegrees at least 0.
            int rx = random.Next(10, options.Width);
            int ry = random.Next(10, options.Height);
            PointF pf = new PointF(rx, ry);

            int rRotate = random.Next(0, options.MaxRotationDegrees);
            return affineTransformBuilder.PrependRotationDegrees(rRotate, pf);
        }

        /// <summary>
        /// 生成下一个随机浮点
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        private float GenerateNextFloat(double min = float.MinValue, double max = float.MaxValue)
        {
            Random random = new Random();
            var range = max - min;
            // Maps NextDouble, which is in [0, 1), onto [min, max). With min 0.5 and max 1.5, a
            // draw of 0.3 gives 0.8.
            return (float)(random.NextDouble() * range + min);
        }
    }
}

namespace OBTARIX.WebSystem.Common.Captcha
{
    /// <summary>
    /// 图形验证码
    /// </summary>
    public interface ISixLaborsCaptcha
    {
        /// <summary>
        /// 生成验证码图片
        /// </summary>
        byte[] Generate(string stringText, out string contentType);

        /// <summary>
        /// 生成验证码图片的Base64形式
        /// </summary>
        string GenerateBase64(string stringText, bool includeDataUriPrefix = true);
    }
}

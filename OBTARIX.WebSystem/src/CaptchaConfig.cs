/*
 * Names Captcha as the configuration section for these inherited captcha options.
 */
using OBTARIX.WebSystem.Common.Captcha;
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem;

[ConfigSectionName("Captcha")]
public class CaptchaConfig : SixLaborsCaptchaOptions
{
}

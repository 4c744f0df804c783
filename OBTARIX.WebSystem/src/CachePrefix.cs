namespace OBTARIX.WebSystem;

/// <summary>
/// Cache键值前缀
/// </summary>
public class CachePrefix
{
    /// <summary>
    /// 默认密码
    /// </summary>
    public const string SysPassword = "sys_password";
    /// <summary>
    /// 二次登录验证
    /// </summary>
    public const string SysSecondVer = "sys_second_ver";
    /// <summary>
    /// 图形验证码
    /// </summary>
    public const string SysCaptcha = "sys_captcha";
    /// <summary>
    /// 开启水印
    /// </summary>
    public const string SysWatermark = "sys_watermark";
    /// <summary>
    /// 操作日志
    /// </summary>
    public const string SysOpLog = "sys_oplog";
    /// <summary>
    /// Token过期时间
    /// </summary>
    public const string SysTokenExpire = "sys_token_expire";
    /// <summary>
    /// Token过期方式
    /// </summary>
    public const string SysTokenSlidingExpire = "sys_token_sliding_expire";
    /// <summary>
    /// 单设备登录
    /// </summary>
    public const string SysSingleLogin = "sys_single_login";
    /// <summary>
    /// 管理员角色名
    /// </summary>
    public const string SysAdminRole = "sys_admin";
    /// <summary>
    /// 授权重定向地址
    /// </summary>
    public const string SysAuthorizationRedirection = "sys_authorization_redirection";
}

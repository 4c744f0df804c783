/*
 * Supplies the fixed system configuration rows seeded into SysConfig, each keyed by a CachePrefix
 * code and marked SysFlag. Values are stored as strings: flags as "True" or "False", and the token
 * lifetime as "86400" seconds, which is 24 hours. According to the remarks, a change to the
 * operation log setting takes effect only after a service restart, and a True value for the
 * sliding expire setting means sliding expiration.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 系统配置表种子数据
/// </summary>
public class SysConfigSeedData : IEntitySeedData<SysConfig>
{
    public IEnumerable<SysConfig> HasData()
    {
        // Ids are written out explicitly, not generated, so they must not clash with other
        // SysConfig rows. Code reuses the CachePrefix constants, so renaming a constant changes
        // the code stored for newly seeded rows.
        return [
            new SysConfig {
                Id = 1300000000102,
                Name = "默认密码",
                Code = CachePrefix.SysPassword,
                Value = "123456",
                SysFlag = true,
                Remark = "默认密码"
            },
            new SysConfig {
                Id = 1300000000103,
                Name = "Token过期时间",
                Code = CachePrefix.SysTokenExpire,
                Value = "86400",
                SysFlag = true,
                Remark = "Token过期时间（秒钟），默认86400秒"
            },
            new SysConfig {
                Id = 1300000000104,
                Name = "操作日志",
                Code = CachePrefix.SysOpLog,
                Value = "True",
                SysFlag = true,
                Remark = "开启操作日志，修改该配置需要重启服务"
            },
            new SysConfig {
                Id = 1300000000105,
                Name = "单设备登录",
                Code = CachePrefix.SysSingleLogin,
                Value = "False",
                SysFlag = true,
                Remark = "开启单设备登录"
            },
            new SysConfig {
                Id = 1300000000106,
                Name = "登录二次验证",
                Code = CachePrefix.SysSecondVer,
                Value = "False",
                SysFlag = true,
                Remark = "登录二次验证"
            },
            new SysConfig {
                Id = 1300000000107,
                Name = "开启图形验证码",
                Code = CachePrefix.SysCaptcha,
                Value = "True",
                SysFlag = true,
                Remark = "开启图形验证码"
            },
            new SysConfig {
                Id = 1300000000108,
                Name = "Token滑动过期",
                Code = CachePrefix.SysTokenSlidingExpire,
                Value = "True",
                SysFlag = true,
                Remark = "Token过期方式，为True时代表滑动过期"
            },
            new SysConfig {
                Id = 1300000000109,
                Name = "授权重定向",
                Code = CachePrefix.SysAuthorizationRedirection,
                Value = "http://webapp.example:5173/#/pages/automatic",
                SysFlag = true,
                Remark = "微信公众号网页授权重定向地址"
            }
        ];
    }
}

/*
 * Seeds a single login identity, superadmin, for the default user. The salt is produced once per
 * HasData call and is stored beside the credential. The credential is built with GetMD5 and Salt
 * from a fixed initial password and that same salt.
 */
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 身份表种子数据
/// </summary>
public class SysIdentitySeedData : IEntitySeedData<SysIdentity>
{
    public IEnumerable<SysIdentity> HasData()
    {
        var salt = OBTARIX.WebCore.Extensions.RandomString(12);
        return [
            new SysIdentity {
                Id = Constants.DefaultIdentityId,
                UserId = Constants.DefaultUserId,
                Identifier = "superadmin",
                Credential = OBTARIX.WebCore.Extensions.GetMD5("123456", true).Salt(salt),
                Salt = salt
            }
        ];
    }
}

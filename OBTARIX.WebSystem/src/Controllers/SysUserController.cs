/*
 * Serves user management endpoints: an anonymous phone-uniqueness check, paged and full listings
 * mapped to SysUserInfo, create or update with role links, status changes, deletion, single-user
 * lookups, role binding and password change or reset. Passwords live on SysIdentity as an MD5
 * value salted with a per-identity salt, and new users start with the configured default password.
 * Whenever role links are replaced on an existing user, links to SysFlag roles are kept. The
 * request and result classes after the controller carry data for these endpoints.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers
{
    /// <summary>
    /// 用户controller
    /// </summary>
    [Authorize, ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
    public class SysUserController : GeneralController
    {
        #region 查询相关
        /// <summary>
        /// 验证手机号重复
        /// </summary>
        /// <param name="phone">phone</param>
        /// <returns></returns>
        [HttpGet, AllowAnonymous]
        public async Task<bool> DuplicatePhone([FromQuery, Phone(ErrorMessage = "请输入正确的手机号")] string phone)
        {
            // Returns true as soon as any user already has this exact phone; anonymous callers may
            // use it.
            return await Db.Queryable<SysUser>().AnyAsync(o => o.Phone == phone);
        }
        /// <summary>
        /// 分页查询全部
        /// </summary>
        /// <param name="paging"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<PagingResult<SysUserInfo>> Page([FromQuery] UserQuery paging)
        {
            // The keyword is matched against name, phone and remark; serial number and name match
            // as substrings, while phone must match exactly. Empty strings skip their filter.
            // Results are newest first, with org and roles attached before mapping each user to
            // SysUserInfo, and Return wraps the mapped page together with the paging data.
            List<SysUserInfo> list = (await Db.Queryable<SysUser>()
                .WhereIF(!string.IsNullOrEmpty(paging.Keyword),
                    o => o.Name.Contains(paging.Keyword) || o.Phone.Contains(paging.Keyword) || o.Remark.Contains(paging.Keyword))
                .WhereIF(!string.IsNullOrEmpty(paging.SerialNumber), o => o.SerialNumber.Contains(paging.SerialNumber))
                .WhereIF(!string.IsNullOrEmpty(paging.Name), o => o.Name.Contains(paging.Name))
                .WhereIF(!string.IsNullOrEmpty(paging.Phone), o => o.Phone.Equals(paging.Phone))
                .OrderBy(o => o.CreateTime, OrderByType.Desc)
                .Includes(o => o.SysOrg)
                .Includes(o => o.SysRoles)
                .ToPageListAsync(paging.Page, paging.PageSize, paging.Total)).Select(p => p.Adapt<SysUserInfo>()).ToList();

            return paging.Return(list);
        }
        /// <summary>
        /// 获取所有列表
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<List<SysUserInfo>> List()
        {
            // Same ordering and includes as Page, but with no filters and no paging, so every user
            // row is returned.
            return (await Db.Queryable<SysUser>()
                .OrderBy(o => o.CreateTime, OrderByType.Desc)
                .Includes(o => o.SysOrg)
                .Includes(o => o.SysRoles)
                .ToListAsync()).Select(p => p.Adapt<SysUserInfo>()).ToList();
        }
        #endregion

        #region 数据修改相关
        /// <summary>
        /// Save
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task Save(SaveUserInfo info)
        {
            // A nonzero Id means update; Id 0 creates a new user.
            if (info.Id != 0)
            {
                var user = info.Adapt<SysUser>();

                // Null properties are not written, so they keep their stored values, and
                // AccountType is never changed through this endpoint.
                await Db.Storageable(user).ToStorage().AsUpdateable.
                    IgnoreNullColumns().IgnoreColumns(it => new { it.AccountType })
                    .ExecuteCommandAsync();

                var roles = info.RoleIds.Select(roleId => new SysUserRole
                {
                    UserId = info.Id,
                    RoleId = roleId
                }).ToList();


                // ClearFilter drops the queryable's global filters so that every SysFlag role id
                // is found before deciding which links to delete.
                var sysRoles = await Db.Queryable<SysRole>().ClearFilter().Where(t => t.SysFlag).Select(t => t.Id).ToListAsync();

                // Removes the user's links except those to system roles, then inserts the
                // requested ones. For example, a user linked to a tenant's SysFlag role and role
                // 5, saved with RoleIds [7], ends up with the system role and 7.
                await Db.Deleteable<SysUserRole>(t => t.UserId == info.Id && !sysRoles.Contains(t.RoleId)).ExecuteCommandAsync();
                await Db.Insertable(roles).ExecuteCommandAsync();
            }
            else
            {
                // A new user's phone is checked for duplicates only when one is given; the phone
                // also becomes the identity's Identifier.
                var phone = info.Phone;
                if (!string.IsNullOrEmpty(phone)) 
                {
                    //手机号码重复
                    if (await GeneralControllerExtensions.DuplicatePhone(this, phone)) throw new Exception($"Duplicate {phone}");
                }

                var salt = Extensions.RandomString(12);
                string passwd = await this.GetConfigAsync(CachePrefix.SysPassword);

                var credential = Extensions.GetMD5(passwd).Salt(salt);
                var userEntity = info.Adapt<SysUser>();
                var identity = new SysIdentity()
                {
                    User = userEntity,
                    Identifier = phone,
                    Salt = salt,
                    Credential = credential
                };
                
                // InsertNav writes the identity together with its User navigation; the role links
                // below read userEntity.Id after this call.
                await Db.InsertNav(identity).Include(t => t.User).ExecuteReturnEntityAsync();

                var roles = info.RoleIds.Select(roleId => new SysUserRole
                {
                    UserId = userEntity.Id,
                    RoleId = roleId
                }).ToList();

                // Clears any links already stored under the new id before inserting the requested
                // set.
                await Db.Deleteable<SysUserRole>(t => t.UserId == userEntity.Id).ExecuteCommandAsync();
                await Db.Insertable(roles).ExecuteCommandAsync();
            }
            
        }
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="id"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task Status([FromQuery] long id, [FromQuery] bool status)
        {
            // Missing users raise an exception; otherwise the whole loaded row is written back
            // with only Status changed.
            var user = await Db.Queryable<SysUser>().InSingleAsync(id);
            if (user == null)
            {
                throw new Exception("用户已删除或不存在!");
            }
            user.Status = status;
            await Db.Updateable(user).ExecuteCommandAsync();
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task Delete([FromQuery] long id)
        {
            // The user is loaded first so a missing id fails with a clear message before
            // SafeDeleteAsync receives the entity.
            var user = await Db.Queryable<SysUser>().InSingleAsync(id);
            if (user == null)
            {
                throw new Exception("用户已删除或不存在!");
            }
            await Db.SafeDeleteAsync(user);
        }
        #endregion

        #region 获取用户信息相关
        /// <summary>
        /// 根据id获取用户信息
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SysUser> GetUserInfoById([FromQuery] string userId)
        {
            // The id arrives as a string and is converted with ToSafeLong; only the org is
            // attached, and the raw SysUser is returned without roles.
            long id = userId.ToSafeLong();
            var user = await Db.Queryable<SysUser>()
                .Includes(o => o.SysOrg)
                .FirstAsync(o => o.Id == id);
            if (user == null) throw new Exception("无效用户");
            return user;
        }
        /// <summary>
        /// 获取当前登陆用户信息
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<SysUserInfo> GetUserInfo()
        {
            // CurrentUserId.Value throws if the request carries no user id; the result includes
            // org and roles and is mapped to SysUserInfo.
            var user = await Db.Queryable<SysUser>()
                .Includes(o => o.SysOrg)
                .Includes(t => t.SysRoles)
                .InSingleAsync(CurrentUserId.Value);
            if (user == null) throw new Exception("无效用户");
            return user.Adapt<SysUserInfo>();
        }
        #endregion

        #region 角色绑定
        /// <summary>
        /// 绑定角色
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task BindRole([FromQuery] long userId, List<long> roleIds)
        {
            // Deleting old links and inserting new ones share one transaction, so a failure leaves
            // the previous links in place.
            try
            {
                Db.Ado.BeginTran();

                // Links to SysFlag roles survive the delete; an empty roleIds list therefore
                // leaves the user with only those links.
                var sysRoles = await Db.Queryable<SysRole>().Where(t => t.SysFlag).Select(t => t.Id).ToListAsync();

                await Db.Deleteable<SysUserRole>(t => t.UserId == userId && !sysRoles.Contains(t.RoleId)).ExecuteCommandAsync();

                if (roleIds.Count > 0)
                {
                    var userRoles = roleIds.Select(id => new SysUserRole()
                    {
                        RoleId = id,
                        UserId = userId
                    }).ToList();
                    await Db.Insertable(userRoles).ExecuteCommandAsync();
                }
                Db.Ado.CommitTran();
                // Called only after the commit has succeeded, with the bound user's id and false.
                await this.GetUserRoleIds(userId, false);
            }
            catch (Exception e)
            {
                Db.Ado.RollbackTran();
                throw(e);
            }
        }
        #endregion

        #region 修改密码相关
        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task ChangePassword(ChangePasswordInfo info)
        {
            
            // Looks up the identity of the signed-in caller by its identifier.
            var identity = await Db.Queryable<SysIdentity>()
                .Includes(o => o.User)
                .FirstAsync(o => o.Identifier == CurrentIdentifier);

            if (identity == null) throw new Exception("Identity 不存在");

            // The old password is salted and compared with the stored credential. Because stored
            // credentials are built from the MD5 of a password, the client must send passwords
            // already in that MD5 form.
            if(identity.Credential != info.OldPassword.Salt(identity.Salt))
                throw new Exception("旧密码错误");
            identity.Credential = info.NewPassword.Salt(identity.Salt);

            await Db.Updateable(identity).ExecuteCommandAsync();
        }
        /// <summary>
        /// 重置指定用户的密码为默认密码
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task ResetPassword([FromQuery] long userId)
        {

            var identity = await Db.Queryable<SysIdentity>()
                .Includes(o => o.User)
                .FirstAsync(o => o.UserId == userId);

            if (identity == null) throw new Exception("Identity 不存在");

            // Puts back the configured default password, salted with the identity's existing salt,
            // so the salt stays unchanged.
            identity.Credential = Extensions.GetMD5(await this.GetConfigAsync(CachePrefix.SysPassword)).Salt(identity.Salt);

            await Db.Updateable(identity).ExecuteCommandAsync();
        }
        #endregion
    }

    #region 加密
    /// <summary>
    /// 通过手机号登录
    /// </summary>
    public class UserLoginByPhone
    {
        /// <summary>
        /// 手机号码
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DefaultValue("superadmin")]
        public string Account { get; set; } = string.Empty;
        /// <summary>
        /// 密码
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DefaultValue("e10adc3949ba59abbe56e057f20f883e")]
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// 标识码
        /// </summary>
        public string UniqueId { get; set; } = string.Empty;
        /// <summary>
        /// 安全码
        /// </summary>
        public string SecurityCode { get; set; } = string.Empty;
    }
    /// <summary>
    /// 用户登录结果
    /// </summary>
    public class UserLoginResult
    {
        /// <summary>
        /// 访问令牌过期时间(分钟)
        /// </summary>
        public int AccessExpiration { get; set; }
        /// <summary>
        /// 刷新令牌过期时间(天)
        /// </summary>
        public int RefreshExpiration { get; set; }
        /// <summary>
        /// 访问令牌
        /// </summary>
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// 刷新令牌
        /// </summary>
        public string RefreshToken { get; set; } = string.Empty;
    }
    #endregion

    #region 用户相关
    /// <summary>
    /// Fields used when creating or saving a user; Status defaults to true.
    /// </summary>
    public class AddUserInfo
    {
        public long OrgId { get; set; }
        [MaxLength(32)]
        public virtual string Name { get; set; } = string.Empty;
        [MaxLength(512)]
        public virtual string Avatar { get; set; } = string.Empty;
        public virtual string SerialNumber { get; set; } = string.Empty;
        public string Sex { get; set; } = string.Empty;
        [MaxLength(11)]
        public virtual string Phone { get; set; } = string.Empty;
        public virtual string Remark { get; set; } = string.Empty;
        /// <summary>
        /// RoleIds has no default value, and Save enumerates it in both branches.
        /// </summary>
        public List<long> RoleIds { get; set; }
        public virtual bool Status { get; set; } = true;
    }
    public class SaveUserInfo: AddUserInfo
    {
        public long Id { get; set; }
    }
    /// <summary>
    /// Adds computed fields to SysUser for responses.
    /// </summary>
    public class SysUserInfo: SysUser
    {
        /// <summary>
        /// True only when the account type is SuperAdmin.
        /// </summary>
        public bool Super => AccountType == AccountTypeEnum.SuperAdmin;
        public List<string> RoleIds
        {
            get
            {
                // With no roles loaded the list is empty; otherwise each role id becomes its
                // decimal string, so id 42 gives "42".
                if (SysRoles == null)
                    return new List<string>();
                return SysRoles.Select(role => role.Id.ToString()).ToList();
            }
        }
    }
    /// <summary>
    /// Adds serial number, name and phone filters to keyword paging; Page skips each filter left
    /// empty.
    /// </summary>
    public class UserQuery : KeywordPaging
    {
        public virtual string SerialNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
    }
    #endregion

    /// <summary>
    /// Both values are salted and compared against or stored as the credential by ChangePassword.
    /// </summary>
    public class ChangePasswordInfo
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
    /// <summary>
    /// Adds a Path string, empty by default, to keyword and status paging.
    /// </summary>
    public class SysWhiteListQueryModel : KeywordAndStatusPaging
    {
        public string Path { get; set; } = string.Empty;
    }
}

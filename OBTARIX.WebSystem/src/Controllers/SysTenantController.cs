/*
 * Serves the tenant administration endpoints on top of the generic controller base, which supplies
 * paging, status changes and soft delete for SysTenant. Listing is narrowed by
 * ApplyQueryConditions, which the base Page uses through this override. Add builds a whole tenant
 * in one transaction: the tenant row, its admin user, a phone-based login identity with the
 * configured default password, a per-tenant system role and two role links. Save upserts tenant
 * fields without touching which user administers the tenant.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers
{
    /// <summary>
    /// 租户controller
    /// </summary>
    [Authorize, ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
    public class SysTenantController : GeneralController<SysTenant, KeywordAndStatusPaging>
    {
        /// <summary>
        /// An empty keyword or a null status skips that filter. Otherwise the keyword matches
        /// either the tenant admin user's name or the tenant remark. Newest tenants come first, and
        /// Includes attaches each tenant's User to the returned rows.
        /// </summary>
        protected override ISugarQueryable<SysTenant> ApplyQueryConditions
            (ISugarQueryable<SysTenant> queryable, KeywordAndStatusPaging model)
        {
            return queryable
                .WhereIF(!string.IsNullOrEmpty(model.Keyword),
                    t => t.User.Name.Contains(model.Keyword) || t.Remark.Contains(model.Keyword))
                .WhereIF(model.Status != null, o => o.Status == model.Status)
                .OrderBy(o => o.CreateTime, OrderByType.Desc)
                .Includes(o => o.User);
        }
        /// <summary>
        /// 租户分页
        /// </summary>
        /// <param name="paging"></param>
        /// <returns></returns>
        [HttpGet]
        public override Task<PagingResult<SysTenant>> Page([FromQuery] KeywordAndStatusPaging paging) => base.Page(paging);
        #region 数据修改相关
        /// <summary>
        /// 添加租户
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task Add(AddTenantInfo info)
        {
            //手机号码重复
            if (await this.DuplicatePhone(info.Phone)) throw new Exception($"Duplicate phone: {info.Phone}");
            // The phone check runs first, so a duplicate phone is reported even to callers who are
            // not super admins; only super admin callers get past this point.
            if (!CurrentSuper)
                throw new Exception("仅支持超级管理员添加租户");

            // All four ids are drawn before any insert because the rows point at each other: the
            // tenant stores the user id while the user stores the tenant id, and the identity,
            // role and role links need them too.
            var userId = SnowFlakeSingle.Instance.NextId();

            long tenantId = SnowFlakeSingle.Instance.NextId(), identityId = SnowFlakeSingle.Instance.NextId(),
                commonRoleId = SnowFlakeSingle.Instance.NextId();
            // The credential is the MD5 of the configured default password salted with a fresh
            // 12-character salt. SysUserController uses the same scheme for new users and resets,
            // so the new admin signs in with that default.
            var salt = Extensions.RandomString(12);
            var passwd = await this.GetConfigAsync(CachePrefix.SysPassword);
            var credential = Extensions.GetMD5(passwd).Salt(salt);

            var tenant = new SysTenant()
            {
                Id = tenantId,
                UserId = userId,
            };
            var user = new SysUser
            {
                Id = userId,
                TenantId = tenantId,
                Name = $"租户-{info.Name}",
                AccountType = AccountTypeEnum.SysAdmin,
                Remark = info.Remark,
                Phone = info.Phone
            };
            // Identifier is the phone, so the tenant admin logs in with the phone number given in
            // the request.
            var identity = new SysIdentity()
            {
                Id = identityId,
                Identifier = info.Phone,
                UserId = userId,
                Credential = credential,
                Salt = salt
            };
            // SysFlag marks this role as a system role; SysUserController keeps links to SysFlag
            // roles when it replaces a user's role links.
            var commonRole = new SysRole()
            {
                Id = commonRoleId,
                TenantId = tenantId,
                Name = "通用",
                DataScope = DataScopeEnum.Self,
                Remark = $"【租户-{info.Name}】系统自动创建",
                SysFlag = true
            };
            // The admin gets the shared default admin role plus the tenant's own new role.
            var roles = new SysUserRole[]
            {
                new SysUserRole()
                {
                    UserId = userId,
                    RoleId = Constants.DefaultAdminRoleId
                },
                new SysUserRole()
                {
                    UserId = userId,
                    RoleId = commonRoleId
                }
            };

            // A failure in any of the five inserts rolls all of them back and rethrows the
            // original exception.
            await Db.Ado.BeginTranAsync();
            try
            {
                await Db.Insertable(tenant).ExecuteCommandAsync();
                await Db.Insertable(user).ExecuteCommandAsync();
                await Db.Insertable(commonRole).ExecuteCommandAsync();
                await Db.Insertable(roles).ExecuteCommandAsync();
                await Db.Insertable(identity).ExecuteCommandAsync();
                await Db.Ado.CommitTranAsync();
            }
            catch
            {
                await Db.Ado.RollbackTranAsync();
                throw;
            }
        }
        /// <summary>
        /// Save
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task Save(SaveTenantInfo info)
        {
            // Storageable sorts the model into an insert set or an update set by whether its key
            // already exists, and both commands run, so exactly one of them has rows to write.
            var model = info.Adapt<SysTenant>();
            // SaveTenantInfo has no UserId, so an update keeps the tenant's admin user.
            var storage = Db.Storageable(model).ToStorage();
            await storage.AsInsertable.ExecuteCommandAsync();
            await storage.AsUpdateable.IgnoreColumns(it => new { it.UserId }).ExecuteCommandAsync();
        }
        /// <summary>
        /// 修改租户状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [HttpPut]
        public override Task Status([FromQuery] long id, [FromQuery] bool status) => base.Status(id, status);
        /// <summary>
        /// 安全删除租户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public override Task SafeDelete([FromQuery] long id) => base.SafeDelete(id);
        #endregion
    }


    /// <summary>
    /// Name is capped at 32 characters by validation.
    /// </summary>
    public class UpgradeTenantInfo
    {
        [MaxLength(32)]
        public virtual string Name { get; set; } = string.Empty;
    }
    public class AddTenantInfo
    {
        [MaxLength(32)]
        public virtual string Name { get; set; } = string.Empty;
        /// <summary>
        /// Phone must pass format validation and be at most 11 characters; Add uses it as the login
        /// identifier.
        /// </summary>
        [MaxLength(11), Phone]
        public virtual string Phone { get; set; } = string.Empty;
        public virtual string Remark { get; set; } = string.Empty;
    }
    public class SaveTenantInfo: AddTenantInfo
    {
        /// <summary>
        /// Id picks the tenant row that Save updates; Status starts true when the request omits it.
        /// </summary>
        public long Id { get; set; }
        public bool Status { get; set; } = true;
    }
}

/*
 * Registers SqlSugar query filters on one client: a soft-delete filter, a tenant filter, and
 * data-permission filters. The data-permission filters come from the row's creator and org, plus
 * any entity properties marked with DataScopeAttribute. The attribute lookup is built once by
 * reflecting over Utils.GetEntityTypes and is shared by every client. Each call adds to that
 * client's QueryFilter, so the filters apply to queries run on it afterwards.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;

using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// 统一数据层
/// </summary>
internal static class UnifiedDbScopeInternalExtensions
{
    /// <summary>
    /// 添加数据权限
    /// </summary>
    /// <param name="db"></param>
    /// <param name="user"></param>
    public static void AddDataScopeFilter(this SqlSugarClient db, ClaimsPrincipal user)
    {
        if (!user.Identity.IsAuthenticated)
        {
            // An anonymous user gets a filter that is always false, so IDataScope tables return no
            // rows; returning here also skips the attribute-based filters below.
            db.QueryFilter.AddTableFilter<IDataScope>(t => false);
            return;
        }

        var userId = user.Claims.GetUserId();

        var dataScope = user.Claims.GetDataScope();
        // DataScopeEnum is read as flags, and All skips the creator filter entirely. Otherwise
        // DeptChild is checked before Dept, so Dept|DeptChild takes the org-list branch; with
        // neither flag, only rows the user created are visible.
        if (!dataScope.HasFlag(DataScopeEnum.All))
        {
            if (dataScope.HasFlag(DataScopeEnum.DeptChild))
            {
                var orgIds = user.Claims.GetOrgIds();
                var orgid = user.Claims.GetOrgId();
                // The OrgIds claim holds only the subordinate orgs, so the user's own org is
                // added here. CreateOrgId is nullable, so it is checked before reading Value; a
                // row with no org stays visible to its creator.
                db.QueryFilter.AddTableFilter<IDataScope>(t => t.CreateUserId == userId || t.CreateOrgId == orgid || (t.CreateOrgId != null && orgIds.Contains(t.CreateOrgId.Value)));
            }
            else if (dataScope.HasFlag(DataScopeEnum.Dept))
            {
                var orgid = user.Claims.GetOrgId();
                db.QueryFilter.AddTableFilter<IDataScope>(t => t.CreateUserId == userId || t.CreateOrgId == orgid);
            }
            else
            {
                db.QueryFilter.AddTableFilter<IDataScope>(t => t.CreateUserId == userId);
            }
        }

        #region 扩展

        //各表实体对应的权限相关属性信息
        var dataScopeDictionary = DataScopeDictionary.Value;

        // With no attribute-marked entities there is nothing more to add.
        if (dataScopeDictionary.Count == 0) return;

        var customPermissions = user.Claims.GetCustomPermissions();

        foreach (var item in dataScopeDictionary)
        {
            var type = item.Key;
            var dataScopePropertys = item.Value;

            for (int i = 0; i < dataScopePropertys.Length; i++)
            {
                var property = dataScopePropertys[i];

                var dictType = property.Attr.DictType;
                // The attribute's DictType picks the user's allowed values, which are OR-ed into a
                // string lambda. For example, values A and B on property Status give it.Status ==
                // "A" || it.Status == "B".
                if (customPermissions.ContainsKey(dictType))
                {
                    var dataScopeArray = customPermissions[dictType];

                    string str = string.Join("||", dataScopeArray.Select(val => $@" it.{property.PropertyName} == ""{val}"" "));

                    db.QueryFilter.AddTableFilter(type, "it", FormattableStringFactory.Create($" it =>  {str}"));
                }
                else//不显示
                {
                    // When the user has no entry for that DictType, the table is hidden
                    // completely.
                    db.QueryFilter.AddTableFilter(type, (Expression<Func<bool>>)(() => false));
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// 添加租户
    /// </summary>
    /// <param name="db"></param>
    /// <param name="user"></param>
    public static void AddTenantFilter(this SqlSugarClient db, ClaimsPrincipal user)
    {
        long? tenantId = user.Claims.GetTenantId();
        // The filter is added only when a tenant claim exists; a null tenant leaves rows
        // unrestricted by tenant.
        db.QueryFilter.AddTableFilterIF<ITenantId>(tenantId != null, u => u.TenantId == tenantId);
    }

    /// <summary>
    /// 软删除过滤条件
    /// </summary>
    /// <param name="db"></param>
    public static void AddSafeDeleted(this SqlSugarClient db)
    {
        // A row counts as deleted once DeleteTime is set.
        db.QueryFilter.AddTableFilter<ISafeDeleted>(t => t.DeleteTime == null);
    }

    // 各表实体对应的权限相关属性信息
    private static Lazy<Dictionary<Type, DataScopeProperty[]>> DataScopeDictionary = new Lazy<Dictionary<Type, DataScopeProperty[]>>(() =>
    {
        Dictionary<Type, DataScopeProperty[]> temp = new Dictionary<Type, DataScopeProperty[]>();

        Utils.GetEntityTypes().ForEach(type =>
        {
            DataScopeProperty[] properties = type.GetProperties().Select(p =>
            {
                var attr = p.GetCustomAttribute<DataScopeAttribute>();
                return new DataScopeProperty() { Attr = attr, PropertyName = p.Name, HasAttr = attr != null };

            }).Where(p => p.HasAttr).ToArray();

            if (properties.Length > 0) temp.Add(type, properties);
        });

        return temp;
    });

    /// <summary>
    /// 数据权限
    /// </summary>
    private struct DataScopeProperty
    {
        /// <summary>
        /// HasAttr is only used to drop properties without the attribute while building the array.
        /// </summary>
        public string PropertyName { get; set; }
        public DataScopeAttribute Attr { get; set; }
        public bool HasAttr { get; set; }
    }
}

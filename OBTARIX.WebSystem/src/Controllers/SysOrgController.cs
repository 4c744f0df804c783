/*
 * Manages organisations. Paging and tree views come from GeneralController, filtered by
 * ApplyQueryConditions. Save maps a SaveOrgInfo onto SysOrg with Mapster and upserts it.
 * SaveOrgInfo carries no TenantId, and updates skip that column, so an existing organisation keeps
 * its stored tenant.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 机构管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysOrgController : GeneralController<SysOrg, KeywordPaging>
{
    protected override ISugarQueryable<SysOrg> ApplyQueryConditions(ISugarQueryable<SysOrg> queryable, KeywordPaging model)
    {
        // Keyword is matched against name, code or remark; rows sort by TenantId, then by OrderNo
        // within each tenant.
        return queryable.WhereIF(!string.IsNullOrEmpty(model.Keyword), o => o.Name.Contains(model.Keyword)
                                                                            || o.Code.Contains(model.Keyword)
                                                                            || o.Remark.Contains(model.Keyword))
                        .OrderBy(t => t.TenantId)
                        .OrderBy(t => t.OrderNo);
    }

    [HttpGet]
    public async override Task<PagingResult<SysOrg>> Page([FromQuery] KeywordPaging paging)
    {
        return await base.Page(paging);
    }

    [HttpGet]
    public async override Task<List<SysOrg>> Tree([FromQuery] KeywordPaging model, [FromQuery] long rootId = 0)
    {
        return await base.Tree(model, rootId);
    }

    [HttpPost]
    public async Task Save(SaveOrgInfo info)
    {
        var model = info.Adapt<SysOrg>();
        // Storageable sorts the mapped row into an insert set or an update set, depending on
        // whether it already exists, so only one of the two commands below has a row to write.
        var page = Db.Storageable(model).ToStorage();

        await page.AsInsertable.ExecuteCommandAsync();

        // Leaving TenantId out of the update keeps the stored tenant for organisations that
        // already exist.
        await page.AsUpdateable
                  .IgnoreColumns(t => t.TenantId)
                  .ExecuteCommandAsync();
    }

    [HttpDelete]
    public override async Task Delete([FromQuery] long id)
    {
        await base.Delete(id);
    }
}

/// <summary>
/// Input for organisation saves. Name is required, up to 64 characters, and the defaults give a new
/// organisation OrderNo 100, active Status and an empty Code and Remark.
/// </summary>
public class SaveOrgInfo
{
    /// <summary>
    /// 主键
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 父节点ID
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    [Required]
    [MaxLength(64)]
    public virtual string Name { get; set; }

    /// <summary>
    /// 负责人
    /// </summary>
    public long? DirectorId { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    [MaxLength(64)]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// 排序
    /// </summary>
    public int OrderNo { get; set; } = 100;

    /// <summary>
    /// 状态
    /// </summary>
    public bool Status { get; set; } = true;

    /// <summary>
    /// 备注
    /// </summary>
    [MaxLength(128)]
    public string Remark { get; set; } = string.Empty;
}

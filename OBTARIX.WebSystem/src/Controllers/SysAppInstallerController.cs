/*
 * Manages app release records for automatic upgrades. The generic base class supplies paging,
 * saving, status changes and deletion; this class adds filters for paging, derives a sortable
 * VersionNumber on save, and limits writes to super administrators. Every save stores the record
 * disabled, so a release reaches the anonymous Latest endpoint only after Status enables it.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// APP自动升级管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysAppInstallerController : GeneralController<SysAppInstaller, SysAppInstallerQueryModel>
{
    /// <summary>
    /// 应用查询条件
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="model"></param>
    /// <returns></returns>
    protected override ISugarQueryable<SysAppInstaller> ApplyQueryConditions(ISugarQueryable<SysAppInstaller> queryable, SysAppInstallerQueryModel model)
    {
        // Keyword is matched as a substring against Code, Version and ReleaseDate together, while
        // Status and Code filter exactly; newest-created records come first.
        return queryable
                .WhereIF(!string.IsNullOrEmpty(model.Keyword), o => o.Code.Contains(model.Keyword) || o.Version.Contains(model.Keyword) || o.ReleaseDate.Contains(model.Keyword))
                .WhereIF(model.Status is not null, o => o.Status == model.Status)
                .WhereIF(!string.IsNullOrEmpty(model.Code), o => o.Code == model.Code)
                .OrderByDescending(o => o.CreateTime);
    }

    /// <summary>
    /// 分页查询
    /// </summary>
    /// <param name="paging"></param>
    /// <returns></returns>
    [HttpGet]
    public override Task<PagingResult<SysAppInstaller>> Page([FromQuery] SysAppInstallerQueryModel paging)
    {
        return base.Page(paging);
    }

    /// <summary>
    /// 获取应用最新版本
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    public async Task<SysAppInstaller> Latest([FromQuery][Required(ErrorMessage = "必须填写应用编号")] string code)
    {
        // Ordering by the numeric VersionNumber rather than CreateTime means a later upload of an
        // older version does not replace a newer one.
        return await Db.Queryable<SysAppInstaller>()
            .Where(o => o.Code == code && o.Status == true)
            .OrderByDescending(o => o.VersionNumber)
            .FirstAsync();
    }

    /// <summary>
    /// 新增或修改
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public override async Task Save(SysAppInstaller model)
    {
        // The super-administrator check runs first, so nothing is computed or written when it
        // fails.
        this.CurrentSuper.ThrowIfFalse("仅允许超级管理员操作");
        // 计算版本号
        var versions = model.Version.Split(".");
        // Minor and patch are left-padded to three digits, e.g. "1.2.3" gives "1002003" and
        // "1.10.0" gives "1010000", so numeric order matches version order while those parts stay
        // within 999; a version with fewer than three dotted parts throws on indexing, and a
        // fourth part is ignored.
        var newVersion = $"{versions[0]}{versions[1].PadLeft(3, '0')}{versions[2].PadLeft(3, '0')}";
        model.VersionNumber = newVersion.ToSafeInt();
        // Edits are reset to disabled as well as inserts, so a changed release must be enabled
        // again before Latest returns it.
        model.Status = false;
        await base.Save(model);
    }

    /// <summary>
    /// 设置是否启用
    /// </summary>
    /// <param name="id"></param>
    /// <param name="status"></param>
    /// <returns></returns>
    [HttpPut]
    public override Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        this.CurrentSuper.ThrowIfFalse("仅允许超级管理员操作");
        return base.Status(id, status);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpDelete]
    public override async Task Delete([FromQuery] long id)
    {
        this.CurrentSuper.ThrowIfFalse("仅允许超级管理员操作");
        await base.Delete(id);
    }
}

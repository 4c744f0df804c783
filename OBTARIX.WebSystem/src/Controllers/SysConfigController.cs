/*
 * Maintains system configuration records. It offers paged keyword search over name, code and
 * remark, and reads a single value by key through the shared config lookup. Saving is an upsert
 * that keeps codes unique and protects system records, after which the value is reread with
 * fromCache false.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 系统配置
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysConfigController : GeneralController<SysConfig, KeywordPaging>
{
    /// <summary>
    /// 分页查询
    /// </summary>
    /// <param name="paging"></param>
    /// <returns></returns>
    [HttpGet]
    public override Task<PagingResult<SysConfig>> Page([FromQuery] KeywordPaging paging)
    {
        return base.Page(paging);
    }
    /// <summary>
    /// 获取配置参数
    /// </summary>
    /// <param name="configKey"></param>
    /// <param name="fromCache"></param>
    /// <returns></returns>
    [HttpGet("{configKey}")]
    public Task<string> GetConfig([FromRoute][Required(ErrorMessage = "configKey 是必须的")] string configKey,
                                    [FromQuery][DefaultValue(true)] bool fromCache = true)
    {
        // With fromCache false the value is read fresh, the same route Save takes after writing.
        return this.GetConfigAsync(configKey, fromCache);
    }

    /// <summary>
    /// 新增或修改
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    [HttpPost]
    public async Task Save(SaveConfigInfo info)
    {
        // Excluding the record's own Id lets an update keep its code; for a new record with Id 0,
        // any existing row with that code is a conflict.
        if (await Db.Queryable<SysConfig>().Where(o => o.Id != info.Id && o.Code == info.Code).AnyAsync())
        {
            throw new Exception($"系统编码 {info.Code} 已存在");
        }
        if (info.Id != 0)
        {
            var entity = await Db.Queryable<SysConfig>().InSingleAsync(info.Id);
            // Records with SysFlag set keep their stored code, silently replacing whatever code
            // was submitted.
            if (entity is not null && entity.SysFlag == true)
            {
                // 编码不能修改
                info.Code = entity.Code;
            }
        }
        var model = info.Adapt<SysConfig>();
        // Taken after the code may have been reset above, so the refresh targets the key actually
        // stored.
        var configKey = model.Code;
        // Storageable sorts the model into insert or update by whether its key already exists, so
        // for this single model only one of the two commands writes a row.
        var storageable = Db.Storageable(model).ToStorage();
        await storageable.AsInsertable.ExecuteCommandAsync();
        // SysFlag is ignored on update, so editing through this endpoint cannot change whether a
        // record counts as a system record.
        await storageable.AsUpdateable.IgnoreColumns(t => t.SysFlag).ExecuteCommandAsync();

        // 刷新缓存
        await this.GetConfigAsync(configKey, fromCache: false);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpDelete]
    public override Task Delete([FromQuery] long id)
    {
        return base.Delete(id);
    }

    /// <summary>
    /// 应用查询条件
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="model"></param>
    /// <returns></returns>
    protected override ISugarQueryable<SysConfig> ApplyQueryConditions(ISugarQueryable<SysConfig> queryable, KeywordPaging model)
    {
        // Keyword is matched as a substring against Name, Code and Remark together; no ordering is
        // applied here.
        return queryable
                .WhereIF(!string.IsNullOrEmpty(model.Keyword), o => o.Name.Contains(model.Keyword) || o.Code.Contains(model.Keyword) || o.Remark.Contains(model.Keyword));
    }
}

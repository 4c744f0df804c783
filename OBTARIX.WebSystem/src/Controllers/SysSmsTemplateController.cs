/*
 * Manages SMS templates by querying Db directly. It offers a filtered page, a status switch, an
 * upsert and a delete. The status switch and the delete first load the row and throw if it is
 * missing.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 短信模板
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysSmsTemplateController : GeneralController
{
    /// <summary>
    /// Filters for Page; an empty TemplateType or TemplateCode adds no condition.
    /// </summary>
    public class SmsTemplatePaging : KeywordPaging
    {
        /// <summary>
        /// 状态
        /// </summary>
        public bool? Status { get; set; }
        public string TemplateType { get; set; } = string.Empty;
        public string TemplateCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// 短信模板列表
    /// </summary>
    /// <param name="paging"></param>
    /// <returns></returns>
    [HttpGet]
    public async Task<PagingResult<SysSmsTemplate>> Page([FromQuery] SmsTemplatePaging paging)
    {
        // Keyword matches content or name, type and code must match exactly, and Status by
        // equality. ToPageListAsync fills paging.Total with the count of matching rows before
        // Return builds the result.
        var data = await Db.Queryable<SysSmsTemplate>()
            .WhereIF(!string.IsNullOrEmpty(paging.Keyword), o => o.TemplateContent.Contains(paging.Keyword) || o.TemplateName.Contains(paging.Keyword))
            .WhereIF(!string.IsNullOrEmpty(paging.TemplateType), o => o.TemplateType.Equals(paging.TemplateType))
            .WhereIF(!string.IsNullOrEmpty(paging.TemplateCode), o => o.TemplateCode.Equals(paging.TemplateCode))
            .WhereIF(paging.Status.HasValue, o => o.Status == paging.Status)
            .ToPageListAsync(paging.Page, paging.PageSize, paging.Total);

        return paging.Return(data);
    }

    [HttpPatch]
    public async Task ModifyStatus([FromQuery] long id, [FromQuery] bool Status)
    {
        var info = await Db.Queryable<SysSmsTemplate>().InSingleAsync(id);
        // A missing template ends the request with an exception and nothing is updated.
        if (info == null)
        {
            throw new Exception("短信模板不存在");
        }

        info.Status = Status;

        await Db.Updateable(info).ExecuteCommandAsync();
    }

    [HttpPost]
    public async Task Save(SysSmsTemplate model)
    {
        // Unlike the organisation save, no column is ignored on update, so the client's full model
        // replaces the stored row.
        var page = Db.Storageable(model).ToStorage();

        await page.AsInsertable.ExecuteCommandAsync();
        await page.AsUpdateable.ExecuteCommandAsync();
    }

    [HttpDelete]
    public async Task Delete([FromQuery] long id)
    {
        // Loading first lets a missing id fail with a clear message, and SafeDeleteAsync then
        // receives the full entity.
        var info = await Db.Queryable<SysSmsTemplate>().InSingleAsync(id);
        if (info == null)
        {
            throw new Exception("短信模板不存在");
        }

        await Db.SafeDeleteAsync(info);
    }
}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using OBTARIX.WebSystem;
using OBTARIX.WebSystem.Attributes;
using SqlSugar;

namespace OBTARIX.Tests;

/// <summary>A host app's own entity: data-scoped, with a [DataScope] property.</summary>
public class TestRecord : EntityBaseData
{
    public string Name { get; set; } = string.Empty;

    [DataScope("test_grade")]
    public string Grade { get; set; } = string.Empty;
}

/// <summary>A host app's own controller.</summary>
[Authorize]
public class TestAppController : GeneralController
{
    [HttpPost]
    public async Task<TestRecord> AddRecord(TestRecord record)
    {
        await Db.Insertable(record).ExecuteCommandAsync();
        return record;
    }

    [HttpGet]
    public Task<List<TestRecord>> Records() => Db.Queryable<TestRecord>().OrderBy(t => t.Name).ToListAsync();

    /// <summary>Inserts a record in a transaction, then fails and rolls it back.</summary>
    [HttpPost]
    public async Task AddRecordAndFail(TestRecord record)
    {
        Db.Ado.BeginTran();
        await Db.Insertable(record).ExecuteCommandAsync();
        Db.Ado.RollbackTran();
        throw new Exception("rolled back");
    }

    [HttpPost, OperationLog("logged", OperationActionEnum.Add)]
    public void Logged([FromQuery] string dataId, [FromQuery] bool fail = false)
    {
        this.AttachOperationLog(OperationActionEnum.Update, "changed", dataId);
        if (fail) throw new Exception("failed");
    }

    [HttpPost, OperationLog("not logged"), NonUseOperationLog]
    public void NotLogged() { }

    [HttpGet, SafetyBehavior, OperationLog("signed")]
    public string Signed() => "ok";
}

/// <summary>A host app's own action hook, run inside OperationLogFilter (Order 1).</summary>
[DependencyInjection(AsType = typeof(IActionFilterHook), Order = 2)]
public class TestActionHook : IActionFilterHook
{
    public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next) => next();
}

/*
 * Hands out SqlSugar clients configured for the current request. Each client gets a command
 * timeout and, when EnableConsoleSql is set, console logging for executed, failed and slow SQL. An
 * insert/update hook fills generated ids and creator fields, and the filters from
 * UnifiedDbScopeInternalExtensions are added. The user is read from IHttpContextAccessor at the
 * moment the context is built. Without an HttpContext an unauthenticated principal is used, so no
 * creator fields are filled and only the soft-delete filter applies.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// 统一数据层
/// </summary>
public class UnifiedDbScope : SqlSugarScope, IUnifiedDb
{
    /// <summary>
    /// config supplies EnableConsoleSql; snowflakeId supplies new primary-key values on insert.
    /// </summary>
    private readonly DbConfig config;
    private readonly IHttpContextAccessor accessor;
    private readonly ISnowflakeId snowflakeId;

    /// <summary>
    /// 构造方法
    /// </summary>
    /// <param name="connectionConfig"></param>
    /// <param name="config"></param>
    /// <param name="accessor"></param>
    /// <param name="snowflakeId"></param>
    public UnifiedDbScope(ConnectionConfig connectionConfig, DbConfig config,
        IHttpContextAccessor accessor, ISnowflakeId snowflakeId)
                                : base(connectionConfig)
    {
        this.config = config;
        this.accessor = accessor;
        this.snowflakeId = snowflakeId;
    }

    /// <summary>
    /// Each run reattaches the Aop handlers and filters using whichever user the accessor returns
    /// at that moment.
    /// </summary>
    protected override SqlSugarClient GetContext()
    {     
        var db = base.GetContext();
        var connectionConfig = db.CurrentConnectionConfig;

        // Commands time out after 30 seconds.
        db.Ado.CommandTimeOut = 30;

        if (config.EnableConsoleSql)
        {
            //处理日志事件
            db.Aop.OnLogExecuting = (sql, pars) =>
            {
                // The console colour is saved and restored so later output is not tinted. SELECT
                // prints green, UPDATE/INSERT yellow and DELETE red; any other statement keeps the
                // current colour.
                var old = Console.ForegroundColor;
                if (sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)) Console.ForegroundColor = ConsoleColor.Green;
                if (sql.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) || sql.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase)) Console.ForegroundColor = ConsoleColor.Yellow;
                if (sql.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase)) Console.ForegroundColor = ConsoleColor.Red;
                // GetSqlString inlines the parameter values into the SQL so the printed statement
                // is readable as-is.
                Console.WriteLine("【" + DateTime.Now.ToString() + "——执行SQL】\r\n" + UtilMethods.GetSqlString(connectionConfig.DbType, sql, pars) + "\r\n");
                Console.ForegroundColor = old;
            };

            //执行SQL错误事件
            db.Aop.OnError = (ex) =>
            {
                // Errors without parameters are not printed at all.
                if (ex.Parametres == null) return;
                var old = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.DarkRed;
                db.Utilities.SerializeObject(((SugarParameter[])ex.Parametres).ToDictionary(it => it.ParameterName, it => it.Value));
                Console.WriteLine("【" + DateTime.Now.ToString() + "——错误SQL】\r\n" + UtilMethods.GetSqlString(connectionConfig.DbType, ex.Sql, (SugarParameter[])ex.Parametres) + "\r\n");
                Console.ForegroundColor = old;
            };

            //执行时间超过5秒时
            db.Aop.OnLogExecuted = (sql, pars) =>
            {
                // Only statements taking strictly more than 5 seconds are printed; exactly 5.0 is
                // not.
                if (db.Ado.SqlExecutionTime.TotalSeconds > 5)
                {
                    // SqlStackTrace gives the first calling frame, so the printed file, line and
                    // method point at the code that issued the query.
                    var fileName = db.Ado.SqlStackTrace.FirstFileName; //代码文件名称
                    var firstLine = db.Ado.SqlStackTrace.FirstLine; //代码行数
                    var firstMethodName = db.Ado.SqlStackTrace.FirstMethodName; //方法名
                    var str = $"【所在文件名】：{fileName}\r\n【代码行数】：{firstLine}\r\n【方法名】：{firstMethodName}\r\n" +
                    $"【sql语句】：{UtilMethods.GetSqlString(connectionConfig.DbType, sql, pars)}";
                    var old = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    Console.WriteLine(str);
                    Console.ForegroundColor = old;
                }
            };
        }

        // A ClaimsIdentity built with no authentication type reports IsAuthenticated as false, so
        // every authenticated-only branch below is skipped for it.
        var user = accessor.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());

        //设置默认值
        db.Aop.DataExecuting = (oldValue, entityInfo) =>
        {
            //新增数据添加
            if (entityInfo.OperationType == DataFilterType.InsertByObject)
            {
                //如果主键是long类型 而且主键为0时，需要赋值一个雪花id进去
                if (entityInfo.EntityColumnInfo.IsPrimarykey && entityInfo.PropertyName == "Id")
                {
                    // DataExecuting runs once per column, so this block only acts on the
                    // primary-key column whose property is named Id; the value is read through
                    // dynamic to cover both string and long keys.
                    var val = ((dynamic)entityInfo.EntityValue).Id;
                    if (entityInfo.EntityColumnInfo.PropertyInfo.PropertyType == typeof(string))
                    {
                        // A null or empty string id is replaced by a snowflake id converted to
                        // text.
                        if (string.IsNullOrEmpty(val))
                        {
                            entityInfo.SetValue(snowflakeId.NextId().ToString());
                        }
                    }
                    else if (entityInfo.EntityColumnInfo.PropertyInfo.PropertyType == typeof(long))
                    {
                        // A long id of 0 gets a new snowflake id, while any non-zero id set by the
                        // caller is kept.
                        if (val == 0 || val == null)
                        {
                            entityInfo.SetValue(snowflakeId.NextId());
                        }
                    }
                }

                // Creator fields are filled only for signed-in users, and only when the entity's
                // value is empty, so values set by the caller survive.
                if (user.Identity.IsAuthenticated)
                {
                    if (entityInfo.PropertyName == nameof(ITenantId.TenantId))
                    {
                        var val = entityInfo.EntityValue as ITenantId;
                        if (val != null)
                        {
                            if (!val.TenantId.HasValue)
                            {
                                // If the tenant claim is absent as well, TenantId stays null.
                                entityInfo.SetValue(user.Claims.GetTenantId());
                            }
                        }
                    }
                    else
                    if (entityInfo.PropertyName == nameof(IUserId.CreateUserId))
                    {
                        var val = entityInfo.EntityValue as IUserId;
                        if (val != null)
                        {
                            if (!val.CreateUserId.HasValue)
                            {
                                entityInfo.SetValue(user.Claims.GetUserId());
                            }
                        }
                    }
                    else
                    if (entityInfo.PropertyName == nameof(IUserId.CreateUserName))
                    {
                        var val = entityInfo.EntityValue as IUserId;
                        if (val != null && Extensions.IsNullOrEmpty(val.CreateUserName))
                        {
                            entityInfo.SetValue(user.Claims.GetUserName());
                        }
                    }
                    else
                    if (entityInfo.PropertyName == nameof(IOrgId.CreateOrgId))
                    {
                        var val = entityInfo.EntityValue as IOrgId;
                        if (val != null)
                        {
                            if (!val.CreateOrgId.HasValue)
                            {
                                entityInfo.SetValue(user.Claims.GetOrgId());
                            }
                        }
                    }
                    else
                    if (entityInfo.PropertyName == nameof(IOrgId.CreateOrgName))
                    {
                        var val = entityInfo.EntityValue as IOrgId;
                        if (val != null && Extensions.IsNullOrEmpty(val.CreateOrgName))
                        {
                            entityInfo.SetValue(user.Claims.GetOrgName());
                        }
                    }
                }
            }

            //修改数据添加
            if (entityInfo.OperationType == DataFilterType.UpdateByObject)
            {
                // On update only CreateUserId and CreateUserName are filled when empty; tenant and
                // org fields are left as given.
                if (user.Identity.IsAuthenticated)
                {
                    if (entityInfo.PropertyName == nameof(IUserId.CreateUserId))
                    {
                        var val = entityInfo.EntityValue as IUserId;
                        if (val != null)
                        {
                            if (!val.CreateUserId.HasValue)
                            {
                                entityInfo.SetValue(user.Claims.GetUserId());
                            }
                        }
                    }
                    else
                    if (entityInfo.PropertyName == nameof(IUserId.CreateUserName))
                    {
                        var val = entityInfo.EntityValue as IUserId;
                        if (val != null && Extensions.IsNullOrEmpty(val.CreateUserName))
                        {
                            entityInfo.SetValue(user.Claims.GetUserName());
                        }
                    }
                }
            }
        };

        //软删除过滤
        db.AddSafeDeleted();

        //当前登录用户
        if (user.Identity.IsAuthenticated && !user.Claims.GetSuper())
        {
            // Super users and unauthenticated callers skip both the data-permission and tenant
            // filters, while the soft-delete filter above applies to everyone.
            db.AddDataScopeFilter(user);

            db.AddTenantFilter(user);
        }

        // The returned client carries every handler and filter set above for the user read at the
        // start.
        return db;
    }
}

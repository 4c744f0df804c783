/*
 * Registers one shared SqlSugar client for the app and, depending on configuration, either builds
 * the database, tables and seed rows in the background after startup or marks the database ready
 * at once. Both paths end by calling MarkDatabaseInitialized on the IAppInitializationState
 * service. The remaining helpers work on an ISqlSugarClient or a query. Soft deletes stamp
 * DeleteTime and then run an update instead of a delete. Tree queries check at run time that the
 * entity implements ITree<T> and then build the tree from its Children and ParentId.
 */
using Mapster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace OBTARIX.WebCore
{
    public static class UnifiedDbExtensions
    {
        /// <summary>
        /// DbConfig is read once here and captured by the factory below, so changes to
        /// configuration after this call do not affect the client. The factory runs only when
        /// ISqlSugarClient is first resolved, not at registration.
        /// </summary>
        public static WebApp AddUnifiedDb(this WebApp app)
        {
            DbConfig config = app.Configuration.GetConfig<DbConfig>();
            app.Services.AddSingleton<ISqlSugarClient>(x =>
            {
                var distributedId = x.GetRequiredService<ISnowflakeId>();
                var httpContextAccessor = x.GetRequiredService<IHttpContextAccessor>();
                DbType dbType = config.ConnectionDbType;
                // A missing connection string for the chosen DbType surfaces as an exception on
                // first resolution of the client, not during startup registration.
                if (!config.ConnectionStrings.ContainsKey(dbType)) throw new Exception($"{dbType}数据库连接字符串不存在");
                string connectionString = config.ConnectionStrings[dbType];
                return new UnifiedDbScope(new ConnectionConfig()
                {
                    DbType = dbType,
                    ConnectionString = connectionString,
                    IsAutoCloseConnection = true,
                    ConfigureExternalServices = new ConfigureExternalServices()
                    {
                        EntityService = (c, p) =>
                        {
                            //将字符类型改为nullable? ，sqlSugar默认会将nullable?和非空都变为非空
                            if (!p.IsPrimarykey && c.PropertyType.IsGenericType && c.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                // Value types wrapped in Nullable<>, such as an int? column,
                                // become nullable columns. Primary keys are skipped so their
                                // nullability is left as SqlSugar sets it.
                                p.IsNullable = true;
                            }
                            // Reference types are checked through their nullable annotation: a
                            // string? property becomes nullable, while a plain string in a
                            // nullable-enabled context keeps SqlSugar's non-null default.
                            if (!p.IsPrimarykey && new NullabilityInfoContext().Create(c).WriteState == NullabilityState.Nullable)
                            {
                                p.IsNullable = true;
                            }
                        }
                    },
                }, config, httpContextAccessor, distributedId);
            });
            // IUnifiedDb resolves the same singleton instance through a cast, so both service
            // types share one client and no second connection setup is made.
            app.Services.AddSingleton<IUnifiedDb>(provider => provider.GetRequiredService<ISqlSugarClient>() as UnifiedDbScope);
            if (config.AutoMigrate)
            {
                //处理数据库前置等待
                app.Pipelines.Add((x, c) =>
                {
                    var logger = x.Services.GetRequiredService<ILogger<WebApp>>();
                    var state = x.Services.GetRequiredService<IAppInitializationState>();
                    // Migration is queued for after the host reports it has started and runs on a
                    // thread-pool thread. MarkDatabaseInitialized is reached only if InitDb
                    // returns without throwing; a failure is logged and the host keeps running.
                    x.Lifetime.ApplicationStarted.Register(async () =>
                    {
                        try
                        {
                            await Task.Run(() =>
                            {
                                config.InitDb(logger);
                                state.MarkDatabaseInitialized();
                            });
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "初始化数据库和种子数据失败");
                        }
                    });
                });
            }
            else
            {
                // With migration off, the database is reported ready as soon as this pipeline step
                // runs, without touching the database.
                app.Pipelines.Add((x, c) =>
                {
                    var state = x.Services.GetRequiredService<IAppInitializationState>();
                    state.MarkDatabaseInitialized();
                });
            }
            return app;
        }

        /// <summary>
        /// Uses its own short-lived SqlSugarClient, disposed when the method ends, rather than the
        /// registered singleton. The order matters: the database must exist before tables, and
        /// tables before seed rows.
        /// </summary>
        internal static void InitDb(this DbConfig config, ILogger<WebApp> logger)
        {
            Stopwatch total = Stopwatch.StartNew();
            Console.WriteLine("初始化数据库和种子数据");
            DbType dbType = config.ConnectionDbType;
            if (!config.ConnectionStrings.ContainsKey(dbType)) throw new Exception($"{dbType}数据库连接字符串不存在");
            string connectionString = config.ConnectionStrings[dbType];
            ConnectionConfig slaveConfig = new ConnectionConfig
            {
                DbType = dbType,
                ConnectionString = connectionString,
                IsAutoCloseConnection = true,
                ConfigureExternalServices = new ConfigureExternalServices
                {
                    //将字符类型改为nullable? ，sqlSugar默认会将nullable?和非空都变为非空
                    EntityService = (c, p) =>
                    {
                        if (!p.IsPrimarykey && c.PropertyType.IsGenericType && c.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            p.IsNullable = true;
                        }
                        if (!p.IsPrimarykey && new NullabilityInfoContext().Create(c).WriteState == NullabilityState.Nullable)
                        {
                            p.IsNullable = true;
                        }
                    }
                },
            };
            using SqlSugarClient slaveDb = new(slaveConfig);
            Stopwatch sw = Stopwatch.StartNew();
            // Runs before any table work because InitTables needs the target database to exist.
            slaveDb.DbMaintenance.CreateDatabase();
            logger.LogInformation($"CreateDatabase 耗时：{sw.Elapsed}");

            sw.Restart();
            // Unspecified string columns get a length of 200. Every entity type returned by
            // Utils.GetEntityTypes is created or updated in one call.
            slaveDb.CodeFirst.SetStringDefaultLength(200).SplitTables().InitTables(Utils.GetEntityTypes().ToArray());
            logger.LogInformation($"InitTables 耗时：{sw.Elapsed}");

            sw.Restart();
            foreach (Type type in Utils.GetEntitySeedDataTypes())
            {
                // Each seed type needs a public parameterless constructor. HasData is bound at run
                // time through dynamic, so a type without it fails only here.
                dynamic entity = Activator.CreateInstance(type);
                // Storageable sorts the rows returned by HasData into new and existing ones, and
                // only the new ones are inserted. Running this again therefore adds only seed rows
                // that are not yet stored.
                var count = slaveDb.Storageable(entity.HasData()).ToStorage().AsInsertable.ExecuteCommand();
                logger.LogInformation($"{type.Name}种子数据插入了{count}条 耗时：{sw.Elapsed}");
                // The stopwatch restarts after each type, so each log line shows only that type's
                // own time.
                sw.Restart();
            }
            sw.Stop();
            total.Stop();
            logger.LogInformation($"初始化数据库和种子数据完成，耗时：{total.Elapsed}");
        }


        /// <summary>
        /// 对实体类进行软删除操作，并更新数据库中的记录。
        /// </summary>
        /// <typeparam name="T">要进行软删除的实体类型，必须是一个类且实现了 ISafeDeleted 接口。</typeparam>
        /// <param name="db">ISqlSugarClient 实例，用于操作数据库。</param>
        /// <param name="entity">指定要软删除的实体对象。</param>
        /// <returns>执行软删除操作后影响的行数。</returns>
        public static int SafeDelete<T>(this ISqlSugarClient db, T entity) where T : class, ISafeDeleted, new()
        {
            // 将实体的删除时间设置为当前时间
            entity.DeleteTime = DateTime.Now;
            // 使用 ISqlSugarClient 的 Updateable 方法更新数据库中的记录
            return db.Updateable(entity)
                     // 执行更新操作并返回影响的行数
                     .ExecuteCommand();
        }

        /// <summary>
        /// 批量软删除实体类数组对应的数据库记录，通过将 DeleteTime 字段设置为当前时间实现软删除效果。
        /// </summary>
        /// <typeparam name="T">泛型参数，代表要进行软删除操作的实体类型，需满足实现 ISafeDeleted 接口和具备无参构造函数的条件。</typeparam>
        /// <param name="db">ISqlSugarClient 实例，用于执行数据库相关操作。</param>
        /// <param name="entitys">泛型数组，包含需要被软删除的实体对象集合。</param>
        /// <returns>返回一个整数，表示执行软删除操作后影响的数据库记录行数。</returns>
        public static int SafeDelete<T>(this ISqlSugarClient db, T[] entitys) where T : class, ISafeDeleted, new()
        {
            // Each entity gets its own DateTime.Now reading in local time, so timestamps in one
            // batch can differ slightly.
            foreach (T entity in entitys)
            {
                entity.DeleteTime = DateTime.Now;
            }
            // The entities are written back as a whole by primary key, so any other in-memory
            // changes on them are saved along with DeleteTime.
            return db.Updateable(entitys)
                .ExecuteCommand();
        }

        /// <summary>
        /// 异步对单个实体进行软删除操作，不会物理删除数据库记录，仅更新记录的删除时间字段。
        /// </summary>
        /// <typeparam name="T">实体类型，必须是类，实现了 ISafeDeleted 接口，并且具有无参构造函数。</typeparam>
        /// <param name="db">ISqlSugarClient 实例，用于执行数据库操作。</param>
        /// <param name="entity">要进行软删除的实体对象。</param>
        /// <returns>异步操作的任务，任务返回值为更新操作影响的行数。</returns>
        public static async Task<int> SafeDeleteAsync<T>(this ISqlSugarClient db, T entity) where T : class, ISafeDeleted, new()
        {
            // 将实体的删除时间设置为当前时间
            entity.DeleteTime = DateTime.Now;
            // 使用 SqlSugar 的 Updateable 方法更新实体，执行异步更新命令并返回影响的行数
            return await db.Updateable(entity)
                // 执行异步更新命令
                .ExecuteCommandAsync();
        }

        /// <summary>
        /// 异步批量软删除实体数组对应的数据库记录，通过设置记录的删除时间为当前时间实现软删除操作。
        /// </summary>
        /// <typeparam name="T">实体类型，必须为类且实现 ISafeDeleted 接口，并非空且具有无参构造函数。</typeparam>
        /// <param name="db">ISqlSugarClient 实例，用于执行数据库操作。</param>
        /// <param name="entitys">实体类型数组，包含需要进行软删除操作的实体对象。</param>
        /// <returns>异步操作返回受影响的数据库记录行数。</returns>
        public static async Task<int> SafeDeleteAsync<T>(this ISqlSugarClient db, T[] entitys) where T : class, ISafeDeleted, new()
        {
            // Same stamping as the synchronous batch version, done before the update is awaited.
            foreach (T entity in entitys)
            {
                entity.DeleteTime = DateTime.Now;
            }
            return await db.Updateable(entitys)
                .ExecuteCommandAsync();
        }

        /// <summary>
        /// 将实体类型队列转换为树形结构。
        /// </summary>
        /// <typeparam name="T">实体类型，必须实现ITree接口。</typeparam>
        /// <param name="queryable">待转换的实体类型队列。</param>
        /// <param name="rootValue">树形结构的根节点父级ID，默认为0。</param>
        /// <returns>转换后的树形结构列表。</returns>
        /// <exception cref="Exception">当实体类型未实现ITree接口时抛出异常。</exception>
        public static List<T> ToTree<T>(this ISugarQueryable<T> queryable, long rootValue = 0) where T : class, new()
        {
            // The generic constraint only requires class and new(), so the ITree<T> requirement is
            // checked here at run time. Rows whose ParentId equals rootValue become roots. With
            // the default 0, a row with ParentId 0 is top level, and a row with ParentId 5 hangs
            // under the row whose key is 5.
            Extensions.ThrowIfFalse(typeof(T).IsAssignableTo(typeof(ITree<T>)), "实体类型必须实现ITree接口");
            return queryable.ToTree(s => ((ITree<T>)s).Children, s => ((ITree<T>)s).ParentId, rootValue);
        }

        /// <summary>
        /// 异步将实体类型队列转换为树形结构。
        /// </summary>
        /// <typeparam name="T">实体类型，必须实现ITree接口。</typeparam>
        /// <param name="queryable">待转换的实体类型队列。</param>
        /// <param name="rootValue">树形结构的根节点父级ID，默认为0。</param>
        /// <returns>转换后的树形结构列表。</returns>
        /// <exception cref="Exception">当实体类型未实现ITree接口时抛出异常。</exception>
        public static async Task<List<T>> ToTreeAsync<T>(this ISugarQueryable<T> queryable, long rootValue = 0) where T : class, new()
        {
            // Same run-time check as ToTree; it throws before any query runs.
            Extensions.ThrowIfFalse(typeof(T).IsAssignableTo(typeof(ITree<T>)), "实体类型必须实现ITree接口");
            return await queryable.ToTreeAsync(s => ((ITree<T>)s).Children, s => ((ITree<T>)s).ParentId, rootValue);
        }
    }


}

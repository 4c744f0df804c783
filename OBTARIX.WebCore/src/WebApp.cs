/*
 * Builds and runs the web host. The WebApp constructor creates the builder and registers
 * infrastructure services. It then scans application assemblies for classes marked with
 * DependencyInjectionAttribute. Extensions add steps to Pipelines, which Run invokes in order
 * after building the app and adding static file handling. Utils finds types by reflection across
 * the assemblies loaded at call time, including entities and their seed data classes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace OBTARIX.WebCore
{
    public static class Utils
    {
        public static IEnumerable<Type> GetTypesFromLoadedAssemblies()
        {
            // Only assemblies already loaded are searched; an assembly whose types fail to load
            // contributes no types rather than a partial list.
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly =>
                {
                    try
                    {
                        return assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException)
                    {
                        return Array.Empty<Type>();
                    }
                });
        }
        internal static List<Type> GetEntityTypes()
        {
            List<Type> types = new List<Type>();
            foreach (var assemName in AppDomain.CurrentDomain.GetAssemblies())
            {
                var entityType = typeof(IEntity);
                var list = assemName.GetTypes().Where(p => p.IsPublic && p.IsClass && p.IsAssignableTo(entityType) && !p.IsAbstract).ToList();
                types.AddRange(list);
            }

            return types;
        }
        /// <summary>
        /// 获取实现IEntitySeedData接口的类型
        /// </summary>
        /// <returns></returns>
        internal static Type[] GetEntitySeedDataTypes()
        {
            List<Type> types = new List<Type>();
            foreach (var assemName in AppDomain.CurrentDomain.GetAssemblies())
            {
                var entityType = typeof(IEntitySeedData<>);
                // Matches any closed form of the open generic, so a class implementing
                // IEntitySeedData<User> is found; abstract and non-public classes are skipped.
                var list = assemName.GetTypes().Where(p => p.IsPublic && p.IsClass && p.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == entityType) && !p.IsAbstract).ToList();
                types.AddRange(list);
            }

            return types.ToArray();
        }
    }


    /// <summary>
    /// API实现框架
    /// </summary>
    public class WebApp
    {
        private readonly WebApplicationBuilder builder;
        private readonly IServiceCollection services;
        private readonly IConfiguration configuration;
        internal IServiceCollection Services => services;

        internal IConfiguration Configuration => configuration;
        /// <summary>
        /// Actions that receive the built application and configuration; Run invokes each once, in
        /// the order added, so they must be added before Run.
        /// </summary>
        internal List<Action<WebApplication, IConfiguration>> Pipelines { get; } = new List<Action<WebApplication, IConfiguration>>();

        public WebApp()
        {
            // SqlSugar's static setting for dynamic expression parsing is set first, before any
            // service exists that could use it.
            StaticConfig.DynamicExpressionParserType = typeof(DynamicExpressionParser);
            // The first command-line argument is the program itself.
            var builder = WebApplication.CreateBuilder(Environment.GetCommandLineArgs()[1..]);
            this.builder = builder;
            services = builder.Services;
            configuration = builder.Configuration;

            // AddInfrastructure is virtual and called from the constructor, so an override runs
            // before any derived constructor body and cannot rely on state set there.
            AddInfrastructure();

            // Scan and register services with DependencyInjectionAttribute
            services.Scan(scan => scan
                .FromApplicationDependencies() // from all assembiles
                .AddClasses(classes => classes
                    .WithAttribute<DependencyInjectionAttribute>())
                .UsingRegistrationStrategy(RegistrationStrategy.Append) // Add new registration policy
                .AsSelf()
                .As(type =>
                {
                    // Each marked class is registered as itself and, when AsType is set, also as
                    // that type, so with AsType = IFoo it resolves both ways; Append adds these
                    // even when the types are already registered.
                    var attribute = type.GetCustomAttribute<DependencyInjectionAttribute>();
                    Type? serviceType = attribute.AsType;
                    if (serviceType == null)
                    {
                        return Array.Empty<Type>();
                    }

                    return [serviceType];
                })
                .WithLifetime(type => type.GetCustomAttribute<DependencyInjectionAttribute>().Lifetime));
        }

        /// <summary>
        /// 运行
        /// </summary>
        public void Run()
        {

            var app = builder.Build();

            // Default and static file middleware run before every Pipelines action, so files under
            // the web root are served ahead of anything the actions add.
            app.UseDefaultFiles();
            app.UseStaticFiles();

            foreach (var item in Pipelines)
            {
                item.Invoke(app, configuration);
            }
            // The overridable callbacks receive the built app's service provider.
            app.Lifetime.ApplicationStarted.Register(() => ApplicationStarted(app.Services));
            app.Lifetime.ApplicationStopping.Register(() => ApplicationStopping(app.Services));
            app.Lifetime.ApplicationStopped.Register(() => ApplicationStopped(app.Services));

            // Blocks until the host shuts down.
            app.Run();
        }
        #region 基础设施
        /// <summary>
        /// 添加基础设施
        /// </summary>
        protected virtual void AddInfrastructure()
        {
            services.AddHttpContextAccessor();
            services.Configure<DbConfig>(configuration.GetConfigSection<DbConfig>());

            services.Configure<CacheConfig>(configuration.GetConfigSection<CacheConfig>());
            services.Configure<JwtConfig>(configuration.GetConfigSection<JwtConfig>());

            // Singletons, so one initialization state and one ID generator are shared by the whole
            // app.
            services.AddSingleton<IAppInitializationState, AppInitializationState>();
            services.AddSingleton<ISnowflakeId, SnowflakeIdGenerator>();
        }



        #endregion

        #region 应用生命周期
        /// <summary>
        /// 应用启动
        /// </summary>
        /// <param name="serviceProvider"></param>
        protected virtual void ApplicationStarted(IServiceProvider serviceProvider)
        {

        }
        /// <summary>
        /// 应用关闭前
        /// </summary>
        /// <param name="serviceProvider"></param>
        protected virtual void ApplicationStopping(IServiceProvider serviceProvider)
        {

        }

        /// <summary>
        /// 应用关闭后
        /// </summary>
        /// <param name="serviceProvider"></param>
        protected virtual void ApplicationStopped(IServiceProvider serviceProvider)
        {

        }

        #endregion
    }
}

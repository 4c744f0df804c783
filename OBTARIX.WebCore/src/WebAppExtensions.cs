/*
 * Extension methods that set up a WebApp in chainable steps. Each one registers services on
 * app.Services at once and, where middleware is needed, appends an action to app.Pipelines that
 * Run invokes after the app is built, in call order, so call order fixes middleware order.
 * CustomerActionFilter nests IActionFilterHook services around each action.
 * InternalJwtBearerEvents runs IMessageReceivedContextHook services and fails any token whose
 * cache entry is gone.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Text;

namespace OBTARIX.WebCore;

public static class WebAppExtensions
{
	public static WebApp AddControllers(this WebApp app, params Assembly[] parts) =>
		app.AddControllers(new Action<MvcOptions>(opt => { }), parts);

	/// <summary>
	/// setupAction runs after the two built-in filters are added, so it sees them in opt.Filters.
	/// </summary>
	public static WebApp AddControllers(this WebApp app, Action<MvcOptions> setupAction, params Assembly[] parts)
	{
		var builder = app.Services.AddControllers(new Action<MvcOptions>(opt =>
		{
			opt.Filters.Add<CustomerExceptionFilter>();
			opt.Filters.Add<CustomerActionFilter>();
			setupAction(opt);
		}));
		// Controller JSON uses the same converters as ToObject: long is written as a string and
		// DateTime as "yyyy-MM-dd HH:mm:ss".
		builder.AddJsonOptions(x => x.JsonSerializerOptions.ApplySerializerOptions());
		// The framework's own assembly is always a part, so with an empty parts array only its
		// controllers are served.
		builder.AddApplicationPart(typeof(GeneralController).Assembly);
		foreach (var i in parts) builder.AddApplicationPart(i);
		builder.AddControllersAsServices();

		// Routing and mapping take their place in Pipelines at the point where AddControllers was
		// called.
		app.Pipelines.Add(new Action<WebApplication, IConfiguration>((x, c) =>
		{
			x.UseRouting();
			x.MapControllers();
		}));
		return app;
	}

	public static WebApp AddCors(this WebApp app, Action<CorsOptions>? setupAction = null)
	{
		// With no setup, the default policy allows any origin, header and method.
		if (setupAction == null)
			app.Services.AddCors(setup => setup.AddDefaultPolicy(x => x.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
		else
			app.Services.AddCors(setupAction);

		// UseCors with no policy name applies the default policy.
		app.Pipelines.Add(new Action<WebApplication, IConfiguration>((x, c) => x.UseCors()));
		return app;
	}

	public static WebApp AddAuthentication(this WebApp app)
	{
		// Read once, here at registration, so the key, issuer and audience come from the
		// configuration as it is at this call.
		var config = app.Configuration.GetConfig<JwtConfig>();
		app.Services.AddAuthentication(i =>
			{
				i.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
				i.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
			})
			.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, x =>
			{
				// Only JwtSecurityTokenHandler is kept, so the SecurityToken that TokenValidated
				// casts is a JwtSecurityToken.
				x.TokenHandlers.Clear();
				x.TokenHandlers.Add(new JwtSecurityTokenHandler());
				var c = config;
				x.RequireHttpsMetadata = false;
				x.SaveToken = true;
				// Signature (HS256 with AccessSecret), issuer and audience are checked, but
				// lifetime is not: CreateJwtSecurityToken sets no expiry, and validity is decided
				// by the cache entry checked in TokenValidated.
				x.TokenValidationParameters = new TokenValidationParameters
				{
					IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(c.AccessSecret)),
					ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
					ValidIssuer = c.Issuer,
					ValidAudience = c.Audience,
					ValidateIssuer = true,
					ValidateIssuerSigningKey = true,
					ValidateAudience = true,
					ValidateLifetime = false
				};
				x.Events = new InternalJwtBearerEvents();
			});
		app.Pipelines.Add(new Action<WebApplication, IConfiguration>((x, c) =>
		{
			x.UseAuthentication();
			x.UseAuthorization();
		}));
		return app;
	}

	/// <summary>
	/// Runs the callback at once on the service collection, before Run builds the app.
	/// </summary>
	public static WebApp AddServices(this WebApp app, Action<IServiceCollection> configureServices)
	{
		ArgumentNullException.ThrowIfNull(configureServices);
		configureServices(app.Services);
		return app;
	}

	public static WebApp AddServices(this WebApp app, Action<IServiceCollection, IConfiguration> configureServices)
	{
		ArgumentNullException.ThrowIfNull(configureServices);
		configureServices(app.Services, app.Configuration);
		return app;
	}

	/// <summary>
	/// 配置应用的请求处理管道。
	/// </summary>
	/// <param name="app">WebApp 实例</param>
	/// <param name="configurePipeline">用户自定义的管道配置委托</param>
	/// <returns>WebApp 实例以支持链式调用</returns>
	public static WebApp UsePipeline(this WebApp app, Action<WebApplication> configurePipeline)
	{
		ArgumentNullException.ThrowIfNull(configurePipeline);


		// Wraps the one-argument delegate to fit Pipelines; the configuration Run passes is
		// dropped.
		var pipeline = new Action<WebApplication, IConfiguration>(
			(x, c) => configurePipeline(x));

		app.Pipelines.Add(pipeline);

		return app;
	}

	/// <summary>
	/// 配置应用的请求处理管道，可以访问配置对象。
	/// </summary>
	/// <param name="app">WebApp 实例</param>
	/// <param name="configurePipeline">用户自定义的管道配置委托，包含 IConfiguration 参数</param>
	/// <returns>WebApp 实例以支持链式调用</returns>
	public static WebApp UsePipeline(this WebApp app,
		Action<WebApplication, IConfiguration> configurePipeline)
	{
		ArgumentNullException.ThrowIfNull(configurePipeline);
		app.Pipelines.Add(configurePipeline);
		return app;
	}

	/// <summary>
	/// 动作过滤器,自动处理DI类的前后拦截过滤，Order越小，越先执行，越后执行
	/// </summary>
	internal class CustomerActionFilter : IAsyncActionFilter
	{
		public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
		{
			// Hooks come from the request scope, sorted by ascending Order, with 0 when there is
			// no attribute; OrderBy is stable, so equal orders keep registration order.
			var hooks = context.HttpContext.RequestServices.GetServices<IActionFilterHook>();
			var orderedHooks = hooks
				.OrderBy(p => p.GetType().GetCustomAttribute<DependencyInjectionAttribute>()?.Order ?? 0)
				.ToList();

			if (hooks == null || !hooks.Any())
			{
				// 没有Hook，直接执行控制器方法
				await next();
				return;
			}

			// 构建responseGenerator委托链，最底层是控制器方法
			// 控制器方法执行后的上下文（含Exception和Result），各层Hook都返回它
			ActionExecutedContext? executed = null;
			// The innermost layer runs the action and stores its context, so every outer layer
			// returns the real result.
			ActionExecutionDelegate responseGenerator = async () => executed = await next();

			// 从倒序高优先级的Hook开始，嵌套构建委托
			foreach (var hook in orderedHooks.AsEnumerable().Reverse())
			{
				// Building in reverse makes the first hook outermost: with orders 1 and 2, hook 1
				// calls its next, which runs hook 2, whose next runs the action.
				var nextDelegate = responseGenerator;
				var currentHook = hook;

				// If a hook never calls next, the action does not run and a new context is
				// returned instead.
				responseGenerator = async () =>
				{
					// 调用Hook的OnActionExecutionAsync，传递当前上下文和响应生成器
					await currentHook.OnActionExecutionAsync(context, nextDelegate!);

					// 返回值必须匹配ActionExecutionDelegate的返回类型；没有Hook调用到控制器方法时才新建
					return executed ?? new ActionExecutedContext(context, context.Filters, context.Controller);
				};
			}

			// 执行Hook链条
			await responseGenerator();
		}
	}

	internal class InternalJwtBearerEvents : Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
	{
		public override async Task MessageReceived(MessageReceivedContext context)
		{
			// 检查当前端点是否需要认证
			var endpoint = context.HttpContext.GetEndpoint();
			// Hooks run only for endpoints with authorize metadata; anonymous endpoints skip them.
			var hasAuthorize = endpoint?.Metadata.GetMetadata<IAuthorizeData>();

			// 只有需要认证的端点才调用hooks
			if (hasAuthorize != null)
			{
				var service = context.HttpContext.RequestServices;
				var hooks = service.GetServices<IMessageReceivedContextHook>();
				var orderedHooks = hooks
					.OrderBy(p => p.GetType().GetCustomAttribute<DependencyInjectionAttribute>()?.Order ?? 0)
					.ToList();

				foreach (var i in orderedHooks)
				{
					await i.OnMessageReceivedAsync(context);
				}
			}

			await base.MessageReceived(context);
		}


		public override async Task TokenValidated(TokenValidatedContext context)
		{
			var token = context.SecurityToken as JwtSecurityToken;
			if (token == null)
			{
				context.Fail("Invalid JWT token");
				return;
			}

			var cache = context.HttpContext.RequestServices.GetRequiredService<IUnifiedCache>();
			// Fail does not return, so base.TokenValidated still runs; removing a token's cache
			// entry is what ends it.
			if (!cache.AccessTokenExists(token)) context.Fail("Token已失效");


			await base.TokenValidated(context);
		}
	}
}

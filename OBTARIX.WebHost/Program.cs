/*
 * Starts the API host; each call adds its step, then Run blocks.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Controllers;

new WebApp()
    .AddControllers(typeof(SysAuthController).Assembly)
    .AddCors()
    .AddAuthentication()
    .AddUnifiedCache()
    .AddUnifiedDb()
    .AddSwagger()
    .Run();

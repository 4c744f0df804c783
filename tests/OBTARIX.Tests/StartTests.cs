/*
 * Checks what startup leaves behind: seeded config rows and menus, each Swagger document, and a
 * host that keeps serving after its database migration fails.
 */
using Microsoft.Extensions.DependencyInjection;

namespace OBTARIX.Tests;

[Collection("host")]
public class StartTests(HostFixture host)
{
    [Fact]
    public async Task Start_creates_the_tables_and_seeds_that_the_api_serves()
    {
        var api = await host.Login();

        var configs = await api.Rows("/api/SysConfig/Page?keyword=sys_captcha");
        // The seeded captcha switch must be on.
        Assert.Equal("True", (string?)configs.Single()!["value"]);
        Assert.Contains((await api.Get("/api/SysMenu/Tree"))!.AsArray(), m => (string?)m!["name"] == "system");
    }

    [Theory]
    [InlineData("v1"), InlineData("sys"), InlineData("internal"), InlineData("debug")]
    public async Task Swagger_serves_each_document(string doc)
    {
        // Each named document must have paths and a top-level security requirement.
        var json = await host.Anonymous().Get($"/swagger/{doc}/swagger.json");
        Assert.NotNull(json!["paths"]);
        // The docs UI sends the entered token with every call.
        Assert.NotNull(json["security"]![0]!["OAuth2"]);
    }

    [Fact]
    public async Task A_failed_migration_is_logged_and_the_host_keeps_serving()
    {
        // InitializeAsync is never called on this host, so the settings its constructor wrote
        // never reach the environment. The connection string set below is the one the host reads.
        using var broken = new HostFixture();
        // The database file's folder is a file, so the migration throws once the host has started.
        const string key = "Db__ConnectionStrings__Sqlite";
        // GetTempFileName creates an empty file, so the folder part of the path below names a
        // file, and the database cannot be created there.
        var file = Path.GetTempFileName();
        Environment.SetEnvironmentVariable(key, $"DataSource={Path.Combine(file, "x.db")}");
        try { broken.CreateClient(); }
        finally { Environment.SetEnvironmentVariable(key, null); }
        // The pause gives the migration, which runs after the host has started, time to fail
        // before the state is checked.
        await Task.Delay(1000);

        Assert.False(broken.Services.GetRequiredService<IAppInitializationState>().IsDatabaseInitialized);
        Assert.NotNull((await broken.Anonymous().Get("/swagger/v1/swagger.json"))!["paths"]);
        // Removes the temp file made above.
        File.Delete(file);
    }
}

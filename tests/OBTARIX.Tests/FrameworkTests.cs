/*
 * Checks behaviour that spans the whole host: which inherited controller actions are exposed, how
 * settings classes bind, what an insert fills in, transaction rollback and paging totals. Every
 * test runs against the shared host, including the test app's controllers that the fixture adds.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace OBTARIX.Tests;

[Collection("host")]
public class FrameworkTests(HostFixture host)
{
    [Fact]
    public async Task Only_overridden_base_actions_are_routed_and_documented()
    {
        var admin = await host.Login();
        // Delete on the operation log and Details on orgs must answer 404. Below, the same two
        // must also be absent from the sys swagger document, while Save on orgs and Details on the
        // operation log appear there.
        await admin.Fails(HttpMethod.Delete, "/api/SysOperationLog/Delete?id=1", null, HttpStatusCode.NotFound);
        await admin.Fails(HttpMethod.Get, "/api/SysOrg/Details?id=1", null, HttpStatusCode.NotFound);

        var paths = (await host.Anonymous().Get("/swagger/sys/swagger.json"))!["paths"]!.AsObject();
        Assert.True(paths.ContainsKey("/api/SysOrg/Save") && paths.ContainsKey("/api/SysOperationLog/Details"));
        Assert.False(paths.ContainsKey("/api/SysOperationLog/Delete") || paths.ContainsKey("/api/SysOrg/Details"));
    }

    [Fact]
    public void Settings_bind_from_the_section_their_attribute_names()
    {
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        // The expected values come from the host's own configuration, so they change if its
        // development settings change.
        Assert.Equal("change-this-development-secret-of-32-bytes-or-more", configuration.GetConfig<JwtConfig>().AccessSecret);
        Assert.True(configuration.GetConfig<SwaggerConfig>().Enabled);
        Assert.Equal("cache", configuration.GetConfig<CacheConfig>().InstanceName);
    }

    [Fact]
    public async Task An_insert_gets_a_snowflake_id_and_the_callers_creator_fields()
    {
        var admin = await host.Login();
        var record = (await admin.Post("/api/TestApp/AddRecord", new { name = "created", grade = "C" }))!;
        // 1L << 40 is 1,099,511,627,776, well above seeded ids such as 1300000000111, so a small
        // sequential id fails this check.
        Assert.True(long.Parse((string)record["id"]!) > 1L << 40);
        // The creator fields must match the logged-in superadmin and its org, filled in on insert
        // without the request naming them.
        Assert.Equal(("1300000000111", "超级管理员", UserRoleMenuTests.DefaultOrg, "星河数码"),
            ((string?)record["createUserId"], (string?)record["createUserName"], (string?)record["createOrgId"], (string?)record["createOrgName"]));
    }

    [Fact]
    public async Task A_rolled_back_transaction_leaves_nothing()
    {
        var admin = await host.Login();
        // The action adds a record and then fails. The error text must mention the rollback, and
        // the listing must not hold the row.
        Assert.Contains("rolled back", await admin.Fails(HttpMethod.Post, "/api/TestApp/AddRecordAndFail", new { name = "rolled" }));
        Assert.DoesNotContain((await admin.Get("/api/TestApp/Records"))!.AsArray(), r => (string?)r!["name"] == "rolled");
    }

    [Fact]
    public async Task A_page_counts_every_matching_row()
    {
        var admin = await host.Login();
        var page = (await admin.Get("/api/SysMenu/Page?page=2&pageSize=5&keyword=Sys"))!;
        Assert.Equal(5, page["rows"]!.AsArray().Count);
        // Page 2 of size 5 holds 5 rows, yet the total must count every menu matching the keyword
        // across all pages.
        Assert.True((int)page["total"]! >= 36);
    }
}

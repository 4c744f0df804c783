/*
 * Drives the host over HTTP as the super admin and as users it creates, checking that tenants,
 * data scopes and the path whitelist change what each caller can read or call. Every test logs in
 * through the shared HostFixture, so rows one test adds stay visible to later ones. That is why
 * the data-scope theory seeds its rows only once and deletes its own records when done. Lookups by
 * keyword end in Single, so each test picks names that no other row shares.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace OBTARIX.Tests;

[Collection("host")]
public class TenantScopeTests(HostFixture host)
{
    [Fact]
    public async Task A_tenant_admin_sees_only_its_tenant()
    {
        var admin = await host.Login();
        // Adding a tenant also gives it a user whose login is the given phone; the checks below
        // read both back.
        await admin.Post("/api/SysTenant/Add", new { name = "Acme", phone = "13700000001", remark = "acme" });
        // Keywords match regardless of case.
        var tenant = (await admin.Rows("/api/SysTenant/Page?keyword=ACME")).Single()!;
        // The tenant's user is named after the tenant with a fixed prefix, so the tenant Acme gets
        // 租户-Acme.
        Assert.Equal("租户-Acme", (string?)tenant["user"]!["name"]);

        var tenantAdmin = await host.Login("13700000001");
        // Its binding to the default tenant's admin role grants that role's permissions.
        Assert.Contains("user:page", (await tenantAdmin.Get("/api/SysMenu/Granted/Permission"))!.AsArray().Select(p => (string?)p));
        // Only the super admin may add tenants, so the tenant admin's request fails with that
        // message.
        Assert.Contains("仅支持超级管理员添加租户", await tenantAdmin.Fails(HttpMethod.Post, "/api/SysTenant/Add", new { name = "Other", phone = "13700000002" }));
        // The tenant admin's role list holds a single role, and that role carries this tenant's
        // id; likewise the super admin's user is absent from its user page.
        var roles = (await tenantAdmin.Get("/api/SysRole/List"))!.AsArray();
        Assert.Equal("通用", (string?)roles.Single()!["name"]);
        Assert.Equal((string?)tenant["id"], (string?)roles[0]!["tenantId"]);
        Assert.DoesNotContain(await tenantAdmin.Rows("/api/SysUser/Page?pageSize=100"), u => (string?)u!["name"] == "超级管理员");

        var id = (string)tenant["id"]!;
        // Save with an id updates the tenant in place; name is left out, yet the tenant's user
        // keeps its name.
        await admin.Post("/api/SysTenant/Save", new { id, phone = "13700000001", remark = "changed", status = true });
        var saved = (await admin.Rows("/api/SysTenant/Page?keyword=changed")).Single()!;
        Assert.Equal(("changed", "租户-Acme"), ((string?)saved["remark"], (string?)saved["user"]?["name"]));
        await admin.Put($"/api/SysTenant/Status?id={id}&status=false");
        // Single holds only while no other tenant is disabled at this point.
        Assert.Single(await admin.Rows("/api/SysTenant/Page?status=false"));
        await admin.Delete($"/api/SysTenant/SafeDelete?id={id}");
        Assert.Empty(await admin.Rows("/api/SysTenant/Page?keyword=changed"));
    }

    [Theory]
    [InlineData(DataScopeEnum.Self, "own")]
    [InlineData(DataScopeEnum.Dept, "admin,own")]
    [InlineData(DataScopeEnum.DeptChild, "admin,branch,own")]
    [InlineData(DataScopeEnum.All, "admin,branch,own")]
    public async Task Data_scope_and_custom_permissions_narrow_the_rows_a_user_reads(DataScopeEnum dataScope, string expected)
    {
        var admin = await host.Login();
        var scopes = await admin.Rows("/api/SysDataScope/Page?dictType=test_grade");
        // The theory's cases share the host, so only the first case seeds the scope, a child org
        // and three admin records; later cases reuse them.
        if (scopes.Count == 0)
        {
            await admin.Post("/api/SysDataScope/Save", new { name = "Grade A", dictType = "test_grade", dictValue = "A" });
            scopes = await admin.Rows("/api/SysDataScope/Page?dictType=test_grade");
            // The branch is a child of the default org, so its record is reached by DeptChild and
            // All but not by Dept.
            await admin.Post("/api/SysOrg/Save", new { name = "Scope branch", parentId = UserRoleMenuTests.DefaultOrg });
            var branch = long.Parse((string)(await admin.Rows("/api/SysOrg/Page?keyword=Scope branch")).Single()!["id"]!);
            await admin.Post("/api/TestApp/AddRecord", new { name = "admin", grade = "A" });
            await admin.Post("/api/TestApp/AddRecord", new { name = "admin B", grade = "B" });
            // createOrgId places this record in the branch rather than in the creator's org.
            await admin.Post("/api/TestApp/AddRecord", new { name = "branch", grade = "A", createOrgId = branch });
        }
        var scopeId = long.Parse((string)scopes.Single()!["id"]!);
        Assert.Single((await admin.Get("/api/SysDataScope/List?dictValue=A"))!.AsArray());

        // The trailing hyphen keeps one role name from containing another, e.g. scope-Dept- is not
        // inside scope-DeptChild-, so the keyword lookup in CreateRole finds one role.
        var name = $"scope-{dataScope}-";
        // The data scope id is passed as a role permission, which limits the role to grade A rows
        // and so hides admin B in every case.
        var roleId = await UserRoleMenuTests.CreateRole(admin, name, dataScope, scopeId);
        // The phone ends in the enum's numeric value, so a value of 3 would give 13600000003.
        var phone = "1360000000" + (int)dataScope;
        await UserRoleMenuTests.CreateUser(admin, phone, roleId);
        var user = await host.Login(phone);
        await user.Post("/api/TestApp/AddRecord", new { name = "own", grade = "A" });
        // The admin does see admin B, so its absence from the user's list comes from the grade
        // permission and not from missing data.
        Assert.Contains((await admin.Get("/api/TestApp/Records"))!.AsArray(), r => (string?)r!["name"] == "admin B");

        var seen = (await user.Get("/api/TestApp/Records"))!.AsArray().Select(r => (string)r!["name"]!);
        // Records orders by name, so the expected lists are alphabetical: Self sees only its own
        // row, Dept adds the admin's row from the same org, and DeptChild and All add the branch
        // row too.
        Assert.Equal(expected, string.Join(",", seen));
        // Removes this case's own record directly in the database, so the next case's user sees
        // only the record it adds.
        await host.Scoped(s => s.GetRequiredService<ISqlSugarClient>().Deleteable<TestRecord>(r => r.Name == "own").ExecuteCommandAsync());
    }

    [Fact]
    public async Task A_soft_deleted_data_scope_is_no_longer_listed()
    {
        var admin = await host.Login();
        // Its own dictType keeps the lookup clear of the test_grade scope seeded by the theory.
        await admin.Post("/api/SysDataScope/Save", new { name = "Temp", dictType = "temp", dictValue = "x" });
        var id = (string)(await admin.Rows("/api/SysDataScope/Page?dictType=temp")).Single()!["id"]!;
        await admin.Delete($"/api/SysDataScope/SafeDelete?id={id}");
        Assert.Empty(await admin.Rows("/api/SysDataScope/Page?dictType=temp"));
    }

    [Fact]
    public async Task A_listed_enabled_path_answers_without_a_token()
    {
        var admin = await host.Login();
        var anonymous = host.Anonymous();
        // Before the path is whitelisted, a call without a token is refused with 401.
        await anonymous.Fails(HttpMethod.Get, "/api/SysRole/List", null, HttpStatusCode.Unauthorized);

        await admin.Post("/api/SysWhiteList/Save", new { path = "/api/SysRole/List", remark = "roles" });
        // Saving the same path again without an id is rejected with the 已存在 message.
        Assert.Contains("已存在", await admin.Fails(HttpMethod.Post, "/api/SysWhiteList/Save", new { path = "/api/SysRole/List" }));
        var id = (string)(await admin.Rows("/api/SysWhiteList/Page?keyword=roles")).Single()!["id"]!;
        // With an id, Save updates the entry's remark instead of adding a second entry.
        await admin.Post("/api/SysWhiteList/Save", new { id, path = "/api/SysRole/List", remark = "role list" });
        Assert.Single(await admin.Rows("/api/SysWhiteList/Page?keyword=role list"));
        Assert.NotEmpty((await anonymous.Get("/api/SysRole/List"))!.AsArray());

        // Disabling the entry makes the next anonymous call fail again, so only enabled entries
        // open a path.
        await admin.Put($"/api/SysWhiteList/Status?id={id}&status=false");
        await anonymous.Fails(HttpMethod.Get, "/api/SysRole/List", null, HttpStatusCode.Unauthorized);
        await admin.Delete($"/api/SysWhiteList/Delete?id={id}");
        Assert.Empty(await admin.Rows("/api/SysWhiteList/Page?path=/api/SysRole/List"));
    }
}

/*
 * Exercises user, role and menu management through the HTTP API as the super admin, checking each
 * change by reading it back and by logging in as the affected user. CreateUser and CreateRole are
 * helpers, also used by the tenant data-scope tests, that save through the API and then look the
 * new row up to return its id as a string. Created users log in with the default password, which
 * is the same value as HostFixture.AdminPassword.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using OBTARIX.WebSystem.Entitys;
using SqlSugar;

namespace OBTARIX.Tests;

[Collection("host")]
public class UserRoleMenuTests(HostFixture host)
{
    /// <summary>
    /// Ids of the seeded admin role and default org, held as strings because the API returns ids as
    /// JSON strings.
    /// </summary>
    internal const string AdminRole = "1300000000202", DefaultOrg = "1300000000101";

    /// <summary>
    /// Saves a user in the default org with the given roles, then finds it by phone; Single fails
    /// on zero or several matches, so each caller uses a phone no other user holds.
    /// </summary>
    internal static async Task<string> CreateUser(Api admin, string phone, params string[] roleIds)
    {
        await admin.Post("/api/SysUser/Save", new { name = "user " + phone, phone, roleIds, orgId = DefaultOrg });
        return (string)(await admin.Rows($"/api/SysUser/Page?phone={phone}")).Single()!["id"]!;
    }

    /// <summary>
    /// Saves a role whose code equals its name, then finds it by keyword; permissions are long ids,
    /// such as the data scope id the tenant tests pass.
    /// </summary>
    internal static async Task<string> CreateRole(Api admin, string name, DataScopeEnum dataScope, params long[] permissions)
    {
        await admin.Post("/api/SysRole/Save", new { name, code = name, dataScope, permissions });
        return (string)(await admin.Rows($"/api/SysRole/Page?keyword={name}")).Single()!["id"]!;
    }

    [Fact]
    public async Task Users_are_created_found_updated_disabled_and_soft_deleted()
    {
        var admin = await host.Login();
        const string phone = "13900000001";
        var anonymous = host.Anonymous();
        // DuplicatePhone answers without a token: false before the user exists, true after, and an
        // error for a malformed phone.
        Assert.False((bool)(await anonymous.Get($"/api/SysUser/DuplicatePhone?phone={phone}"))!);
        await anonymous.Fails(HttpMethod.Get, "/api/SysUser/DuplicatePhone?phone=abc");

        var id = await CreateUser(admin, phone, AdminRole);
        Assert.True((bool)(await anonymous.Get($"/api/SysUser/DuplicatePhone?phone={phone}"))!);
        var user = (await admin.Rows($"/api/SysUser/Page?keyword=user {phone}")).Single()!;
        Assert.Equal(AdminRole, (string?)user["roleIds"]![0]);
        // The user's org comes back as a nested sysOrg object holding the default org's name.
        Assert.Equal("星河数码", (string?)user["sysOrg"]!["name"]);
        Assert.Contains((await admin.Get("/api/SysUser/List"))!.AsArray(), u => (string?)u!["id"] == id);

        // This save leaves out orgId; the checks below cover only the new name.
        await admin.Post("/api/SysUser/Save", new { id, name = "renamed", phone, roleIds = new[] { AdminRole } });
        Assert.Equal("renamed", (string?)(await admin.Get($"/api/SysUser/GetUserInfoById?userId={id}"))!["name"]);
        Assert.Single(await admin.Rows("/api/SysUser/Page?name=renamed"));

        // The new user logs in with the default password and reads itself.
        var self = await host.Login(phone);
        Assert.Equal(id, (string?)(await self.Get("/api/SysUser/GetUserInfo"))!["id"]);

        await admin.Put($"/api/SysUser/Status?id={id}&status=false");
        // Once the user is disabled, a login with the right password gets a response whose body
        // holds the 账户已停用 message.
        Assert.Contains("账户已停用", await (await host.LoginResponse(phone, HostFixture.AdminPassword)).Content.ReadAsStringAsync());

        await admin.Delete($"/api/SysUser/Delete?id={id}");
        Assert.Empty(await admin.Rows($"/api/SysUser/Page?phone={phone}"));
        // ClearFilter lifts the query filters, so the soft-deleted row is still found and its
        // DeleteTime can be checked.
        var stored = host.Scoped(s => s.GetRequiredService<ISqlSugarClient>().Queryable<SysUser>().ClearFilter().InSingle(long.Parse(id)));
        Assert.NotNull(stored.DeleteTime);
        // Its identity still holds the phone, so it is not given out again.
        Assert.Contains("Duplicate", await admin.Fails(HttpMethod.Post, "/api/SysUser/Save", new { name = "again", phone, roleIds = new[] { AdminRole } }));
    }

    [Fact]
    public async Task A_user_changes_its_password_and_an_admin_resets_it()
    {
        var admin = await host.Login();
        var id = await CreateUser(admin, "13900000002");
        var user = await host.Login("13900000002");
        // The new password is sent as the MD5 of 654321, the same form in which
        // HostFixture.AdminPassword is passed as the old password.
        var newPassword = Extensions.GetMD5("654321");

        // Fails because the old password given is the new one, not the current default.
        await user.Fails(HttpMethod.Post, "/api/SysUser/ChangePassword", new { oldPassword = newPassword, newPassword });
        await user.Post("/api/SysUser/ChangePassword", new { oldPassword = HostFixture.AdminPassword, newPassword });
        await host.Login("13900000002", newPassword);
        // ResetPassword puts the default password back, so the login with the default succeeds
        // again.
        await admin.Post($"/api/SysUser/ResetPassword?userId={id}");
        await host.Login("13900000002");
    }

    [Fact]
    public async Task A_user_is_granted_the_menus_of_its_roles_until_unbound()
    {
        var admin = await host.Login();
        var userId = await CreateUser(admin, "13900000003");
        var roleId = await CreateRole(admin, "menu_role", DataScopeEnum.All);
        Assert.Contains((await admin.Get("/api/SysRole/List"))!.AsArray(), r => (string?)r!["id"] == roleId);

        // The SysUser page (and its button) under the system menu.
        await admin.Post($"/api/SysRole/BindMenu?roleId={roleId}", new[] { "1300000010002", "1300000010003" });
        // Order sorts the returned ids, so the check does not depend on response order.
        Assert.Equal(["1300000010002", "1300000010003"], (await admin.Get($"/api/SysRole/GetBindMenu?roleId={roleId}"))!.AsArray().Select(m => (string?)m).Order());
        await admin.Post($"/api/SysUser/BindRole?userId={userId}", new[] { roleId });

        var user = await host.Login("13900000003");
        var menus = (await user.Get("/api/SysMenu/Granted/Menu"))!.AsArray();
        // Only the parent system menu appears at the top level, with the bound page as its single
        // child.
        Assert.Equal("system", (string?)menus.Single()!["name"]);
        Assert.Equal("SysUser", (string?)menus[0]!["children"]!.AsArray().Single()!["name"]);
        Assert.Equal(["user:page", "user:save"], (await user.Get("/api/SysMenu/Granted/Permission"))!.AsArray().Select(p => (string?)p).Order());

        // Binding an empty array removes all roles, and the same logged-in user then gets no menus
        // on its next request.
        await admin.Post($"/api/SysUser/BindRole?userId={userId}", Array.Empty<string>());
        Assert.Empty((await user.Get("/api/SysMenu/Granted/Menu"))!.AsArray());

        await admin.Put($"/api/SysRole/Status?id={roleId}&status=false");
        await admin.Delete($"/api/SysRole/SafeDelete?id={roleId}");
        Assert.Empty(await admin.Rows("/api/SysRole/Page?keyword=menu_role"));
    }

    [Fact]
    public async Task Menus_are_saved_switched_and_safely_deleted()
    {
        var admin = await host.Login();
        // type is sent as the number 2 through MenuTypeEnumBtn, making the new entry a button
        // under the SysUser page.
        await admin.Post("/api/SysMenu/Save", new { parentId = "1300000010002", type = MenuTypeEnumBtn, name = "SysUserExport", title = "导出", permission = "user:export" });
        var menu = (await admin.Rows("/api/SysMenu/Page?keyword=SysUserExport")).Single()!;
        var id = (string)menu["id"]!;
        Assert.Equal("导出", (string?)(await admin.Get($"/api/SysMenu/Details?id={id}"))!["title"]);
        // The tree nests menus under children, so it is flattened before the new id is searched
        // for.
        Assert.Contains(Flatten((await admin.Get("/api/SysMenu/Tree"))!.AsArray()), m => (string?)m["id"] == id);

        await admin.Put($"/api/SysMenu/Status?id={id}&status=false");
        Assert.Single(await admin.Rows("/api/SysMenu/Page?keyword=SysUserExport&status=false"));
        // With sysFlag set the menu counts as a default object and SafeDelete is refused; clearing
        // the flag lets the delete go through.
        await admin.Put($"/api/SysMenu/ChangeSysFlag?id={id}&sysFlag=true");
        Assert.Contains("默认对象不允许删除", await admin.Fails(HttpMethod.Delete, $"/api/SysMenu/SafeDelete?id={id}"));
        await admin.Put($"/api/SysMenu/ChangeSysFlag?id={id}&sysFlag=false");
        await admin.Delete($"/api/SysMenu/SafeDelete?id={id}");
        Assert.Empty(await admin.Rows("/api/SysMenu/Page?keyword=SysUserExport"));
    }

    private const int MenuTypeEnumBtn = 2;

    /// <summary>
    /// Walks depth first, with each node before its descendants; a node without a children array
    /// yields only itself, so system{SysUser{btn}} yields system, SysUser, btn.
    /// </summary>
    internal static IEnumerable<JsonNode> Flatten(JsonArray nodes) =>
        nodes.SelectMany(n => new[] { n! }.Concat(n!["children"] is JsonArray c ? Flatten(c) : []));
}

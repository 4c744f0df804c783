/*
 * Exercises feature modules through the shared host as the superadmin: SMS templates, the
 * operation log, signed requests, app installer versions and the common helpers. Tests that switch
 * a shared config row restore it in a finally block. The operation log is queried by data id or
 * keyword to see which calls left a row.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OBTARIX.Tests;

[Collection("host")]
public class ModuleTests(HostFixture host)
{
    [Fact]
    public async Task Sms_templates_are_saved_switched_and_soft_deleted()
    {
        var admin = await host.Login();
        await admin.Post("/api/SysSmsTemplate/Save", new { templateName = "Welcome", templateCode = "T1", templateContent = "hi" });
        // Single fails the test if the keyword matches anything other than the one new template.
        var id = (string)(await admin.Rows("/api/SysSmsTemplate/Page?keyword=Welcome")).Single()!["id"]!;
        // Saving with the id updates the row in place, and the next page query finds it by its new
        // code.
        await admin.Post("/api/SysSmsTemplate/Save", new { id, templateName = "Welcome", templateCode = "T2", templateContent = "hello" });
        Assert.Single(await admin.Rows("/api/SysSmsTemplate/Page?templateCode=T2"));
        await admin.Send(HttpMethod.Patch, $"/api/SysSmsTemplate/ModifyStatus?id={id}&status=false");
        Assert.Single(await admin.Rows("/api/SysSmsTemplate/Page?keyword=hello&status=false"));
        await admin.Delete($"/api/SysSmsTemplate/Delete?id={id}");
        // After the delete, the template no longer appears in the page listing.
        Assert.Empty(await admin.Rows("/api/SysSmsTemplate/Page?keyword=Welcome"));
    }

    private async Task<JsonArray> Logs(Api admin, string dataId) => await admin.Rows($"/api/SysOperationLog/Page?dataId={dataId}");

    [Fact]
    public async Task Marked_actions_leave_an_operation_log_while_sys_oplog_is_on()
    {
        var admin = await host.Login();
        // A fixed user agent lets the log row's userAgent field be compared exactly.
        admin.Client.DefaultRequestHeaders.UserAgent.ParseAdd("tests/1.0");
        await admin.Post("/api/TestApp/Logged?dataId=ok-1");
        // The failing call is still logged, with status false, as checked below.
        await admin.Fails(HttpMethod.Post, "/api/TestApp/Logged?dataId=fail-1&fail=true", new { });
        await admin.Post("/api/TestApp/NotLogged");

        var row = (await Logs(admin, "ok-1")).Single()!;
        // The row must carry the description, the action value 2, a success status, the caller's
        // name and the user agent sent above.
        Assert.Equal(("changed", 2, true, "超级管理员", "tests/1.0"), ((string?)row["description"], (int)row["action"]!, (bool)row["status"]!, (string?)row["createUserName"], (string?)row["userAgent"]));
        Assert.Equal("ok-1", (string?)(await admin.Get($"/api/SysOperationLog/Details?id={row["id"]}"))!["dataId"]);
        Assert.False((bool)(await Logs(admin, "fail-1")).Single()!["status"]!);
        // No log row may mention the NotLogged call.
        Assert.Empty(await admin.Rows("/api/SysOperationLog/Page?keyword=not logged"));

        // Turning off the row with this id and the sys_oplog code must stop new log rows. The
        // finally block turns it back on for the other tests.
        var oplog = new { id = "1300000000104", name = "操作日志", code = "sys_oplog", value = "False" };
        await admin.Post("/api/SysConfig/Save", oplog);
        try
        {
            await admin.Post("/api/TestApp/Logged?dataId=off-1");
            Assert.Empty(await Logs(admin, "off-1"));
        }
        finally
        {
            await admin.Post("/api/SysConfig/Save", oplog with { value = "True" });
        }
    }

    /// <summary>
    /// Builds the three headers a signed request carries. The nonce and the millisecond timestamp
    /// are sorted ordinally, joined, hashed with SHA-1 and written as lowercase hex. For example,
    /// timestamp 123 and nonce ab are hashed as 123ab, because '1' sorts before 'a'.
    /// </summary>
    private static Dictionary<string, string> Signed(string nonce, DateTimeOffset time)
    {
        var timestamp = time.ToUnixTimeMilliseconds().ToString();
        var values = new[] { nonce, timestamp }.Order(StringComparer.Ordinal);
        var signature = Convert.ToHexString(SHA1.HashData(string.Concat(values).GetBytes())).ToLowerInvariant();
        return new() { ["x-security-nonce"] = nonce, ["x-security-timestamp"] = timestamp, ["x-security-signature"] = signature };
    }

    [Fact]
    public async Task A_safety_behavior_action_refuses_unsigned_stale_and_replayed_requests()
    {
        var admin = await host.Login();
        async Task<HttpStatusCode> Call(Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/TestApp/Signed");
            foreach (var (k, v) in headers) request.Headers.Add(k, v);
            return (await admin.Client.SendAsync(request)).StatusCode;
        }
        // Counts the log rows for signed calls before the checks, so the assertion at the end
        // compares only what these calls add.
        var before = (await admin.Rows("/api/SysOperationLog/Page?keyword=signed"))!.Count;

        // A request with no headers at all is refused.
        Assert.Equal(HttpStatusCode.Forbidden, await Call([]));
        // A correct signature with a timestamp two minutes old is refused as stale.
        Assert.Equal(HttpStatusCode.Forbidden, await Call(Signed(Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.AddMinutes(-2))));
        var signed = Signed(Guid.NewGuid().ToString(), DateTimeOffset.UtcNow);
        Assert.Equal(HttpStatusCode.OK, await Call(signed));
        // Resending the exact headers that just passed is refused, so each nonce is accepted only
        // once.
        Assert.Equal(HttpStatusCode.Forbidden, await Call(signed));

        // Only the request that passed reached the operation log, which runs inside the check.
        Assert.Equal(before + 1, (await admin.Rows("/api/SysOperationLog/Page?keyword=signed"))!.Count);
    }

    [Fact]
    public async Task The_latest_enabled_app_version_is_served_and_only_the_super_admin_writes()
    {
        var admin = await host.Login();
        var anonymous = host.Anonymous();
        await admin.Post("/api/SysAppInstaller/Save", new { code = "app", version = "1.2.3", releaseDate = "2026-12-01" });
        await admin.Post("/api/SysAppInstaller/Save", new { code = "app", version = "1.10.0", releaseDate = "2026-12-02" });
        // Saved versions are not served until they are enabled, so Latest answers 204 at this
        // point.
        Assert.Equal(HttpStatusCode.NoContent, (await anonymous.Client.GetAsync("/api/SysAppInstaller/Latest?code=app")).StatusCode);

        // Enables each saved version with this code.
        foreach (var row in await admin.Rows("/api/SysAppInstaller/Page?code=app"))
            await admin.Put($"/api/SysAppInstaller/Status?id={row!["id"]}&status=true");
        var latest = (await anonymous.Get("/api/SysAppInstaller/Latest?code=app"))!;
        // 1.10.0 must win over 1.2.3, which plain string order would rank higher. The
        // versionNumber returned for it must be 1010000.
        Assert.Equal(("1.10.0", 1010000), ((string?)latest["version"], (int)latest["versionNumber"]!));

        // A second user with the admin role, but not the superadmin, shows that the role alone
        // does not allow writes here.
        await UserRoleMenuTests.CreateUser(admin, "13900000009", UserRoleMenuTests.AdminRole);
        var user = await host.Login("13900000009");
        Assert.Contains("仅允许超级管理员操作", await user.Fails(HttpMethod.Delete, $"/api/SysAppInstaller/Delete?id={latest["id"]}"));
        await admin.Delete($"/api/SysAppInstaller/Delete?id={latest["id"]}");
        // With 1.10.0 deleted, the remaining enabled 1.2.3 becomes the latest.
        Assert.Equal("1.2.3", (string?)(await anonymous.Get("/api/SysAppInstaller/Latest?code=app"))!["version"]);
    }

    [Fact]
    public async Task Common_serves_enums_qr_codes_and_config_sections()
    {
        var admin = await host.Login();
        var options = (await admin.Get("/api/SysCommon/GetEnum?enumName=MenuTypeEnum"))!.AsArray();
        // The option at index 1 of MenuTypeEnum must be Btn, with value 2 and its description.
        Assert.Equal(("Btn", 2, "按钮"), ((string?)options[1]!["name"], (int)options[1]!["value"]!, (string?)options[1]!["description"]));

        var png = await admin.Client.GetByteArrayAsync("/api/SysCommon/GenQR?value=hello");
        var (width, height) = AuthTests.PngSize(png);
        // A QR code must be square, and the size check rules out a tiny image.
        Assert.True(width == height && width > 100);
        var uri = (string)(await admin.Get("/api/SysCommon/GenQRToBase64?value=hello"))!;
        // The base64 endpoint must carry the same PNG bytes as the binary endpoint for the same
        // value.
        Assert.Equal(png, Convert.FromBase64String(uri["data:image/png;base64,".Length..]));

        var sections = (await admin.Get("/api/SysCommon/GetConfigSection"))!.AsObject();
        // Only the presence of each named section is checked, not its contents.
        Assert.True(new[] { "Db", "Jwt", "Cache", "Swagger", "Captcha", "WhiteList" }.All(sections.ContainsKey));
    }
}

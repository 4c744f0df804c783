/*
 * Tests the create, update, tree and delete rules for orgs, dictionaries with their items, and
 * config rows, all through the API as the superadmin. Some rows are written through the host's
 * SqlSugar client in a DI scope instead of the API: a system-flagged org, and a config change made
 * without the cache. The org, dictionary and config tests each delete their main record at the
 * end.
 */
using Microsoft.Extensions.DependencyInjection;
using OBTARIX.WebSystem.Entitys;
using SqlSugar;

namespace OBTARIX.Tests;

[Collection("host")]
public class OrgDictConfigTests(HostFixture host)
{
    [Fact]
    public async Task An_org_is_inserted_then_updated_and_a_system_org_is_kept()
    {
        var admin = await host.Login();
        await admin.Post("/api/SysOrg/Save", new { name = "Sales", parentId = UserRoleMenuTests.DefaultOrg, code = "B1" });
        var org = (await admin.Rows("/api/SysOrg/Page?keyword=Sales")).Single()!;
        // The new org takes the expected tenant id even though the request sends none.
        Assert.Equal("1300000000001", (string?)org["tenantId"]);

        // Saving with the id updates the org rather than inserting one. The tree below must show
        // the new name and code under the default org.
        await admin.Post("/api/SysOrg/Save", new { id = (string)org["id"]!, name = "Sales 2", parentId = UserRoleMenuTests.DefaultOrg, code = "B2" });
        var tree = (await admin.Get("/api/SysOrg/Tree"))!.AsArray();
        var root = tree.Single(o => (string?)o!["id"] == UserRoleMenuTests.DefaultOrg)!;
        var child = root["children"]!.AsArray().Single(o => (string?)o!["id"] == (string?)org["id"])!;
        Assert.Equal(("Sales 2", "B2", "1300000000001"), ((string?)child["name"], (string?)child["code"], (string?)child["tenantId"]));

        // This org is inserted straight into the database so that SysFlag can be set. The test
        // then reads system.Id, relying on the insert having set it.
        var system = new SysOrg { Name = "System org", SysFlag = true };
        await host.Scoped(s => s.GetRequiredService<ISqlSugarClient>().Insertable(system).ExecuteCommandAsync());
        // Deleting the system-flagged org is refused with the default-object error text, while the
        // ordinary org is deleted next.
        Assert.Contains("默认对象不允许删除", await admin.Fails(HttpMethod.Delete, $"/api/SysOrg/Delete?id={system.Id}"));
        await admin.Delete($"/api/SysOrg/Delete?id={org["id"]}");
        Assert.Empty(await admin.Rows("/api/SysOrg/Page?keyword=Sales"));
    }

    [Fact]
    public async Task A_dictionary_keeps_its_items_as_a_numbered_tree()
    {
        var admin = await host.Login();
        await admin.Post("/api/SysDict/Save", new { name = "Colour", dictType = "colour", hasTag = true });
        var dictId = (string)(await admin.Rows("/api/SysDict/Page?dictType=colour")).Single()!["id"]!;
        // Every item is sent with sort 99, yet the listing below comes back in insert order. So
        // the stored sort follows the order the items were added, not the value sent.
        foreach (var label in new[] { "red", "green", "blue" })
            await admin.Post($"/api/SysDict/AddDictItem?id={dictId}", new { dictLabel = label, dictValue = label, dictSort = 99 });

        // Lists the items ordered by their stored sort, which is the order every assertion below
        // checks.
        async Task<string[]> Labels() => (await admin.Get($"/api/SysDictItem/List?dictId={dictId}"))!.AsArray()
            .OrderBy(i => (int)i!["dictSort"]!).Select(i => (string)i!["dictLabel"]!).ToArray();
        Assert.Equal(["red", "green", "blue"], await Labels());

        var items = (await admin.Get($"/api/SysDictItem/List?dictId={dictId}"))!.AsArray();
        string Id(string label) => (string)items.Single(i => (string?)i!["dictLabel"] == label)!["id"]!;
        // Moving blue up swaps it with green: red, green, blue becomes red, blue, green. Then
        // moving red down passes blue, giving blue, red, green.
        await admin.Send(HttpMethod.Patch, $"/api/SysDictItem/Sorting?id={Id("blue")}&direction=up");
        Assert.Equal(["red", "blue", "green"], await Labels());
        await admin.Send(HttpMethod.Patch, $"/api/SysDictItem/Sorting?id={Id("red")}&direction=down");
        Assert.Equal(["blue", "red", "green"], await Labels());

        // green moves to the front and under blue.
        await admin.Post($"/api/SysDict/UpdateDictItem?id={dictId}", new { id = Id("green"), dictId, parentId = Id("blue"), dictLabel = "green", dictValue = "green", dictSort = 0 });
        // Sort 0 puts green first overall, giving green, blue, red. Its new parent places it under
        // blue in the dictionary's details.
        Assert.Equal(["green", "blue", "red"], await Labels());
        var details = (await admin.Get($"/api/SysDict/Details?id={dictId}"))!;
        Assert.Equal("green", (string?)details["items"]!.AsArray().Single(i => (string?)i!["dictLabel"] == "blue")!["children"]![0]!["dictLabel"]);
        // With green nested under blue, only blue and red remain at the top of the tree.
        Assert.Equal(2, (await admin.Get($"/api/SysDictItem/Tree?dictId={dictId}"))!.AsArray().Count);

        // red moves up to the second place and under green, with no dictionary id in its form.
        await admin.Post($"/api/SysDict/UpdateDictItem?id={dictId}", new { id = Id("red"), parentId = Id("green"), dictLabel = "red", dictValue = "red", dictSort = 2, color = "" });
        // Sort 2 puts red second, giving green, red, blue. The form had no dictionary id, yet the
        // item must stay in its dictionary.
        Assert.Equal(["green", "red", "blue"], await Labels());
        // Every level of the tree is processed before it is returned, so an empty colour is null.
        var grandchild = (await admin.Get($"/api/SysDictItem/Tree?dictId={dictId}"))![0]!["children"]![0]!["children"]![0]!;
        // Blue is now the only root, so the path blue, then green, then red reaches red three
        // levels down. Red's empty colour must come back as null.
        Assert.Equal(("red", null), ((string?)grandchild["dictLabel"], (string?)grandchild["color"]));

        await admin.Put($"/api/SysDictItem/Status?id={Id("red")}&status=false");
        // The published items need no login, and filtering by dictType leaves only this test's
        // items.
        var published = (await host.Anonymous().Get("/api/SysDict/DictItems"))!.AsArray().Where(i => (string?)i!["dictType"] == "colour").ToList();
        // With red disabled, blue must be the only item among this dictionary's published items.
        Assert.Equal("blue", (string?)published.Single()!["dictLabel"]);
        // The dictionary's hasTag flag is carried on each published item.
        Assert.True((bool)published[0]!["hasTag"]!);

        await admin.Delete($"/api/SysDictItem/Delete?id={Id("red")}");
        // Deleting red still leaves green findable by keyword.
        Assert.Single(await admin.Rows($"/api/SysDictItem/Page?dictId={dictId}&keyword=green"));
        await admin.Delete($"/api/SysDict/Delete?id={dictId}");
        Assert.Empty(await admin.Rows("/api/SysDict/Page?dictType=colour"));
    }

    [Fact]
    public async Task A_config_is_inserted_then_updated_and_read_through_its_cache()
    {
        var admin = await host.Login();
        await admin.Post("/api/SysConfig/Save", new { name = "Site", code = "site_name", value = "one" });
        var id = (string)(await admin.Rows("/api/SysConfig/Page?keyword=site_name")).Single()!["id"]!;
        // The first read goes through the cache and must show the value just saved.
        Assert.Equal("one", (string?)await admin.Get("/api/SysConfig/GetConfig/site_name"));

        await admin.Post("/api/SysConfig/Save", new { id, name = "Site", code = "site_name", value = "two" });
        // An update through the API refreshes the cached value, so the next read sees two.
        Assert.Equal("two", (string?)await admin.Get("/api/SysConfig/GetConfig/site_name"));
        // A second row with the same code is refused with the already-exists error text.
        Assert.Contains("已存在", await admin.Fails(HttpMethod.Post, "/api/SysConfig/Save", new { name = "Copy", code = "site_name" }));

        // A stored change shows once the cache is bypassed.
        await host.Scoped(s => s.GetRequiredService<ISqlSugarClient>().Updateable(new SysConfig { Id = long.Parse(id), Name = "Site", Code = "site_name", Value = "three" }).ExecuteCommandAsync());
        // The direct database write skipped the cache, so a cached read still gives two while
        // fromCache=false reads three from the database.
        Assert.Equal("two", (string?)await admin.Get("/api/SysConfig/GetConfig/site_name"));
        Assert.Equal("three", (string?)await admin.Get("/api/SysConfig/GetConfig/site_name?fromCache=false"));

        // A system row keeps its code.
        await admin.Post("/api/SysConfig/Save", new { id = "1300000000105", name = "单设备登录", code = "renamed", value = "False" });
        // Saving the seeded row with a new code is accepted, but its code stays sys_single_login.
        Assert.Equal("sys_single_login", (string?)(await admin.Rows("/api/SysConfig/Page?keyword=单设备登录")).Single()!["code"]);
        // That seeded row also cannot be deleted.
        Assert.Contains("默认对象不允许删除", await admin.Fails(HttpMethod.Delete, "/api/SysConfig/Delete?id=1300000000105"));

        await admin.Delete($"/api/SysConfig/Delete?id={id}");
        Assert.Empty(await admin.Rows("/api/SysConfig/Page?keyword=site_name"));
    }
}

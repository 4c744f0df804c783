namespace OBTARIX.Tests;

[Collection("host")]
public class StartTests(HostFixture host)
{
    [Fact]
    public async Task Start_creates_the_tables_and_seeds_that_the_api_serves()
    {
        var api = await host.Login();

        var configs = await api.Rows("/api/SysConfig/Page?keyword=sys_captcha");
        Assert.Equal("True", (string?)configs.Single()!["value"]);
        Assert.Contains((await api.Get("/api/SysMenu/Tree"))!.AsArray(), m => (string?)m!["name"] == "system");
    }

    [Theory]
    [InlineData("v1"), InlineData("sys"), InlineData("internal"), InlineData("debug")]
    public async Task Swagger_serves_each_document(string doc)
    {
        var json = await host.Anonymous().Get($"/swagger/{doc}/swagger.json");
        Assert.NotNull(json!["paths"]);
    }
}

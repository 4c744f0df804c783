/*
 * Builds the web host for tests and wraps HTTP calls to it. HostFixture gives each instance a
 * fresh SQLite file, pushes its settings into environment variables only while the host is built,
 * and waits for database setup before tests run. Login fetches a captcha, reads the stored code
 * back from the cache and posts it, so no test has to read the image. Api turns a response body
 * into a JsonNode and fails the test on an error status, while Fails asserts a chosen status
 * instead.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace OBTARIX.Tests;

/// <summary>
/// The web back end as Program joins it, on a SQLite file of its own, with the test app's
/// controllers (TestApp.cs) added as a host app's own.
/// </summary>
public class HostFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// The password value the seeded superadmin accepts, sent as is by every default login.
    /// </summary>
    public const string AdminPassword = "e14fcd72fc01736928c70c08a0328de5";

    private readonly Dictionary<string, string?> settings;

    public HostFixture() : this([]) { }

    /// <summary>Settings given as environment variables, which the host reads as it is built.</summary>
    internal HostFixture(Dictionary<string, string?> settings)
    {
        // A new GUID per instance gives each host its own database file in the temp folder, so
        // hosts built in one run never share data.
        settings["Db__ConnectionStrings__Sqlite"] = $"DataSource={Path.Combine(Path.GetTempPath(), $"obtarix-{Guid.NewGuid():N}.db")}";
        settings["Db__EnableConsoleSql"] = "false";
        this.settings = settings;
    }

    /// <summary>
    /// Adds the test assembly as an application part so its controllers are routed alongside the
    /// host's own, and registers the controllers as services.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(s => s.AddControllers().AddApplicationPart(typeof(HostFixture).Assembly).AddControllersAsServices());

    public async Task InitializeAsync()
    {
        // Environment variables are process-wide, so they are set just before CreateClient builds
        // the host and cleared right after. Otherwise a later HostFixture in the same process
        // would read this one's settings.
        foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
        CreateClient();
        foreach (var key in settings.Keys) Environment.SetEnvironmentVariable(key, null);
        // Tests start only after database setup has finished. WaitAsync throws TimeoutException
        // after 60 seconds instead of hanging.
        await Services.GetRequiredService<IAppInitializationState>().DatabaseInitializationTask.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// There is no asynchronous teardown; the factory's own Dispose tears down the host.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Runs f in a fresh DI scope so that scoped services, such as the database client, can be used
    /// outside a request.
    /// </summary>
    public T Scoped<T>(Func<IServiceProvider, T> f)
    {
        using var scope = Services.CreateScope();
        return f(scope.ServiceProvider);
    }

    /// <summary>The code a captcha stored for the unique id.</summary>
    public string? SecurityCode(string uniqueId) => Scoped(s => s.GetRequiredService<IUnifiedCache>().GetString("SecurityCode:" + uniqueId));

    public async Task<HttpResponseMessage> LoginResponse(string account, string password)
    {
        var client = CreateClient();
        var uniqueId = Guid.NewGuid().ToString();
        (await client.GetAsync($"/api/SysAuth/Captcha?uniqueId={uniqueId}")).EnsureSuccessStatusCode();
        // Fetching the captcha stored a code under this unique id. Reading that code back from the
        // cache and sending it lets the login pass the captcha check.
        return await client.PostAsJsonAsync("/api/SysAuth/Login", new { account, password, uniqueId, securityCode = SecurityCode(uniqueId) });
    }

    /// <summary>A client that sends the token of a fresh login.</summary>
    public async Task<Api> Login(string account = "superadmin", string password = AdminPassword)
    {
        var response = await LoginResponse(account, password);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var client = CreateClient();
        // The body of a successful login is used as the raw token text in the Bearer header.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await response.Content.ReadAsStringAsync());
        return new Api(client);
    }

    public Api Anonymous() => new(CreateClient());
}

/// <summary>Calls the API and reads its JSON, failing on an error status.</summary>
public class Api(HttpClient client)
{
    public HttpClient Client { get; } = client;

    public async Task<JsonNode?> Send(HttpMethod method, string url, object? body = null)
    {
        // A null body sends no content at all; any other body is serialized as JSON.
        var response = await Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // A body that is not already JSON is first wrapped as a JSON string. For example, a body
        // of abc becomes "abc", and a body of 42 also becomes the string "42", since it starts
        // with none of the checked characters. An empty body gives null.
        return text.Length == 0 ? null : JsonNode.Parse(text.StartsWith('[') || text.StartsWith('{') || text.StartsWith('"') || text is "true" or "false" ? text : JsonSerializer.Serialize(text));
    }

    /// <summary>The error text of a call that must fail with status.</summary>
    public async Task<string> Fails(HttpMethod method, string url, object? body = null, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        var response = await Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        // Unlike Send, this asserts the status itself, so a call that succeeds when it should fail
        // breaks the test.
        Assert.Equal(status, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    public Task<JsonNode?> Get(string url) => Send(HttpMethod.Get, url);
    /// <summary>
    /// An empty object is sent when no body is given, so every POST carries JSON content.
    /// </summary>
    public Task<JsonNode?> Post(string url, object? body = null) => Send(HttpMethod.Post, url, body ?? new { });
    public Task<JsonNode?> Put(string url) => Send(HttpMethod.Put, url);
    public Task<JsonNode?> Delete(string url) => Send(HttpMethod.Delete, url);

    /// <summary>The rows of a Page call.</summary>
    public async Task<JsonArray> Rows(string url) => (await Get(url))!["rows"]!.AsArray();
}

/// <summary>
/// Every test class marked with this collection shares one HostFixture, and xUnit runs them one
/// after another. The tests that change and then restore shared config rows depend on that order.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;

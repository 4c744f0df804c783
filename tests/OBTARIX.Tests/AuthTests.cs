/*
 * Checks the captcha and login endpoints against the shared host. Each captcha image is decoded
 * only far enough to read its pixel size, and the code that captcha stored is read back from the
 * host's cache. Login tests cover a wrong password, a wrong or missing code, logout, and token
 * expiry. The expiry test shortens tokens by changing a config row, then restores that row in a
 * finally block.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;

namespace OBTARIX.Tests;

[Collection("host")]
public class AuthTests(HostFixture host)
{
    /// <summary>Width and height from a PNG's header.</summary>
    internal static (int, int) PngSize(byte[] png)
    {
        // The first four bytes must be the PNG signature, or the size reads below would be
        // meaningless.
        Assert.Equal("\u0089PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        // In the PNG standard, the IHDR chunk follows the 8-byte signature and its own 8-byte
        // length and type fields. So the width sits at offset 16 and the height at offset 20, each
        // a big-endian 32-bit integer.
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public async Task Captcha_draws_the_code_it_stores_for_the_unique_id()
    {
        var api = host.Anonymous();
        Assert.True((bool)(await api.Get("/api/SysAuth/CaptchaEnabled"))!);

        var response = await api.Client.GetAsync("/api/SysAuth/Captcha?uniqueId=c1");
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal((120, 48), PngSize(await response.Content.ReadAsByteArrayAsync()));
        // The code is read from the cache under the same unique id the image request used, so the
        // image and the stored code belong to the same request.
        Assert.Equal(4, host.SecurityCode("c1")!.Length);

        var uri = (string)(await api.Get("/api/SysAuth/CaptchaBase64?uniqueId=c2"))!;
        Assert.StartsWith("data:image/png;base64,", uri);
        // The data URI prefix is cut off so that only the base64 payload is decoded.
        Assert.Equal((120, 48), PngSize(Convert.FromBase64String(uri["data:image/png;base64,".Length..])));
        Assert.Equal(4, host.SecurityCode("c2")!.Length);
    }

    [Fact]
    public async Task Captcha_is_a_jpeg_when_the_encoder_type_says_so()
    {
        // A separate host is built because the encoder type is read from settings as the host
        // starts. Disposing it at the end leaves the shared host untouched.
        using var jpegHost = new HostFixture(new() { ["Captcha__EncoderType"] = "Jpeg" });
        await jpegHost.InitializeAsync();
        var response = await jpegHost.CreateClient().GetAsync("/api/SysAuth/Captcha?uniqueId=j1");
        var jpeg = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
        // Finds the baseline start-of-frame marker. In the JPEG standard, its segment holds a
        // 2-byte length and a 1-byte precision after the marker. So the height is at marker+5 and
        // the width at marker+7, which is why the expected pair is (48, 120).
        var frame = jpeg.AsSpan().IndexOf([(byte)0xFF, (byte)0xC0]);
        Assert.Equal((0xFF, 0xD8), (jpeg[0], jpeg[1]));
        Assert.Equal((48, 120), (BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(frame + 5)), BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(frame + 7))));
        Assert.Equal(4, jpegHost.SecurityCode("j1")!.Length);
    }

    [Fact]
    public async Task Login_refuses_a_wrong_password_or_code()
    {
        // The first call uses the right account with a wrong password, and the second an unknown
        // account with the right password. LoginResponse supplies a valid captcha for both, so
        // only the credentials can be at fault.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.LoginResponse("superadmin", "123456")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.LoginResponse("nobody", HostFixture.AdminPassword)).StatusCode);

        var client = host.CreateClient();
        await client.GetAsync("/api/SysAuth/Captcha?uniqueId=wrong");
        // The captcha for this id is fetched so that a code exists, then a code that cannot match
        // is sent. The response must carry the captcha error text.
        var response = await client.PostAsJsonAsync("/api/SysAuth/Login", new { account = "superadmin", password = HostFixture.AdminPassword, uniqueId = "wrong", securityCode = "????" });
        Assert.Contains("验证码", await response.Content.ReadAsStringAsync());
        // With no unique id and no code at all, the refusal text is the one asking for a code to
        // be entered.
        response = await client.PostAsJsonAsync("/api/SysAuth/Login", new { account = "superadmin", password = HostFixture.AdminPassword });
        Assert.Contains("请输入验证码", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_token_works_until_logout()
    {
        var api = await host.Login();
        await api.Post("/api/SysAuth/Heartbeat");
        await api.Post("/api/SysAuth/Logout");
        // The client that worked before logout now gets 401, and a client with no token is refused
        // the same way.
        await api.Fails(HttpMethod.Post, "/api/SysAuth/Heartbeat", new { }, HttpStatusCode.Unauthorized);
        await host.Anonymous().Fails(HttpMethod.Post, "/api/SysAuth/Heartbeat", new { }, HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task A_token_stops_working_when_its_cache_entry_expires()
    {
        var admin = await host.Login();
        // Rewrites the existing config row with this id and code to a value of 1. The test relies
        // on the 2.5 second wait below outlasting a token's cache entry under that setting.
        var expire = new { id = "1300000000103", name = "Token过期时间", code = "sys_token_expire", value = "1", remark = "" };
        await admin.Post("/api/SysConfig/Save", expire);
        try
        {
            // The login happens after the change, so the new token's cache entry gets the short
            // lifetime.
            var api = await host.Login();
            await api.Post("/api/SysAuth/Heartbeat");
            await Task.Delay(2500);
            await api.Fails(HttpMethod.Post, "/api/SysAuth/Heartbeat", new { }, HttpStatusCode.Unauthorized);
        }
        finally
        {
            // Restores the value so that later tests sharing this host get long-lived tokens
            // again.
            await admin.Post("/api/SysConfig/Save", expire with { value = "86400" });
        }
    }
}

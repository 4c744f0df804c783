using System.ComponentModel;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.IdentityModel.Tokens;

namespace OBTARIX.WebCore;

/// <summary>
/// 枚举选项
/// </summary>
public record EnumOption(string Name, int Value, string Description);

/// <summary>
/// Guards, safe conversions, hashing, tokens, configuration and JSON helpers.
/// </summary>
public static class Extensions
{
	/// <summary>The API's JSON settings, made once: every new options instance rebuilds its caches.</summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions().ApplySerializerOptions();

	public static void ThrowIfNull(this object? value, string message)
	{
		if (value is null) throw new Exception(message);
	}

	public static void ThrowIfFalse(this bool value, string message)
	{
		if (!value) throw new Exception(message);
	}

	/// <summary>Throws when the value equals condition.</summary>
	public static void ThrowIfCondition<T>(this T value, T condition, string message)
	{
		if (EqualityComparer<T>.Default.Equals(value, condition)) throw new Exception(message);
	}

	public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

	public static void IfElse(this bool condition, Action ifTrue, Action? ifFalse = null)
	{
		if (condition) ifTrue();
		else ifFalse?.Invoke();
	}

	public static string DefaultIfNullOrEmpty(this string? value, string defaultValue) =>
		string.IsNullOrEmpty(value) ? defaultValue : value;

	public static string ToSafeString(this object? value, string defaultValue = "") => value?.ToString() ?? defaultValue;

	public static long ToSafeLong(this object? value, long defaultValue = 0) =>
		long.TryParse(value?.ToString(), out var result) ? result : defaultValue;

	public static int ToSafeInt(this object? value, int defaultValue = 0) =>
		int.TryParse(value?.ToString(), out var result) ? result : defaultValue;

	public static bool ToSafeBool(this object? value, bool defaultValue = false) =>
		bool.TryParse(value?.ToString(), out var result) ? result : defaultValue;

	/// <summary>The JSON text as T, or defaultValue when it is empty or not valid.</summary>
	public static T ToSafeObject<T>(this string? json, T defaultValue)
	{
		try
		{
			return string.IsNullOrEmpty(json) ? defaultValue : json.ToObject<T>() ?? defaultValue;
		}
		catch (JsonException)
		{
			return defaultValue;
		}
	}

	public static T? ToObject<T>(this string json) => JsonSerializer.Deserialize<T>(json, JsonOptions);

	public static string ToJsonString(this object? value) => JsonSerializer.Serialize(value);

	/// <summary>The enum member's [Description], or defaultValue without one.</summary>
	public static string GetDescription(this Enum value, string defaultValue = "") =>
		value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? defaultValue;

	public static EnumOption[] GetEnumOptions(this Type enumType) =>
		Enum.GetValues(enumType).Cast<Enum>()
			.Select(e => new EnumOption(e.ToString(), Convert.ToInt32(e), e.GetDescription(e.ToString())))
			.ToArray();

	/// <summary>Sets the object's empty string properties to null.</summary>
	public static void EmptyStringToNull<T>(this T value) where T : class
	{
		foreach (var p in value.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
			if (p.GetValue(value) is "") p.SetValue(value, null);
	}

	public static string RandomString(int length) =>
		RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", length);

	public static byte[] GetBytes(this string value) => Encoding.UTF8.GetBytes(value);

	public static string ToHexString(this byte[] bytes, bool lower = true)
	{
		var hex = Convert.ToHexString(bytes);
		return lower ? hex.ToLowerInvariant() : hex;
	}

	/// <summary>The MD5 hash of the UTF-8 text as hex.</summary>
	public static string GetMD5(this string text, bool lower = true) => MD5.HashData(text.GetBytes()).ToHexString(lower);

	/// <summary>The stored credential for a password hash and its salt.</summary>
	public static string Salt(this string hash, string salt) => (hash + salt).GetMD5();

	/// <summary>
	/// Signs the claims with HS256 and returns the token text; token is its parsed form. A unique
	/// jti gives each login a token, and so a cache entry, of its own.
	/// </summary>
	public static string CreateJwtSecurityToken(IEnumerable<Claim> claims, string secret, string issuer, string audience, out JwtSecurityToken token)
	{
		var credentials = new SigningCredentials(new SymmetricSecurityKey(secret.GetBytes()), SecurityAlgorithms.HmacSha256);
		var text = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(issuer, audience, claims.Append(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())), signingCredentials: credentials));
		token = new JwtSecurityToken(text);
		return text;
	}

	/// <summary>The cache key that keeps a token valid, the one UnifiedCacheDecorator checks.</summary>
	public static string CacheKey(this JwtSecurityToken token) => UnifiedCacheDecorator.AccessTokenPrefix + ":" + token.RawSignature;

	/// <summary>The section that the type's ConfigSectionNameAttribute names.</summary>
	public static IConfigurationSection GetConfigSection<T>(this IConfiguration configuration) =>
		configuration.GetSection(typeof(T).GetCustomAttribute<ConfigSectionNameAttribute>()?.SectionName ?? typeof(T).Name);

	/// <summary>The settings bound from their section; a missing section gives a new T.</summary>
	public static T GetConfig<T>(this IConfiguration configuration) where T : new() =>
		configuration.GetConfigSection<T>().Get<T>() ?? new T();

	/// <summary>
	/// Writes long as a string and DateTime as "yyyy-MM-dd HH:mm:ss", as the API docs say, and
	/// reads ids sent as strings or numbers.
	/// </summary>
	public static JsonSerializerOptions ApplySerializerOptions(this JsonSerializerOptions options)
	{
		options.PropertyNameCaseInsensitive = true;
		options.Converters.Add(new LongAsStringConverter());
		options.Converters.Add(new LocalDateTimeConverter());
		return options;
	}

	private sealed class LongAsStringConverter : JsonConverter<long>
	{
		public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
			reader.TokenType == JsonTokenType.String ? long.Parse(reader.GetString()!) : reader.GetInt64();

		public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
	}

	private sealed class LocalDateTimeConverter : JsonConverter<DateTime>
	{
		public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => DateTime.Parse(reader.GetString()!);

		public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("yyyy-MM-dd HH:mm:ss"));
	}
}

using System.Reflection;
using System.Text;

namespace OBTARIX.WebSystem;

/// <summary>
/// EntitySeedData（实体初始化数据）扩展
/// </summary>
public static class SeedDataRecordsExpansion
{
	/// <summary>
	/// 从嵌入清单读取 SeedDataRecords
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="executingAssembly">包含嵌入清单的程序集</param>
	/// <param name="manifest">清单文件</param>
	/// <exception cref="Exception"></exception>
	public static SeedDataRecords<T> GetSeedDataRecords<T>(this Assembly executingAssembly, string manifest) where T : class, new()
	{
		StringBuilder builder = new StringBuilder();
		using (Stream stream = executingAssembly.GetManifestResourceStream(manifest))
		{
			using (StreamReader sr = new StreamReader(stream))
			{
				builder.Append(sr.ReadToEnd());
			}
		}
		return builder.ToString().ToObject<SeedDataRecords<T>>();
	}

	/// <summary>
	/// 获取 SeedDataRecords(executingAssembly 根据 manifest 读取清单文件)
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="sd"></param>
	/// <param name="manifest">清单文件</param>
	public static SeedDataRecords<T> GetExecutingAssemblySeedDataRecords<T>(this IEntitySeedData<T> sd, string manifest) where T : class, new()
	{
		string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
		return Assembly.GetExecutingAssembly().GetSeedDataRecords<T>(assemblyName + "." + manifest);
	}
}

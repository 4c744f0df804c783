namespace OBTARIX.WebSystem;

/// <summary>
/// 数据初始化记录集
/// </summary>
public class SeedDataRecords<T> where T : class, new()
{
    /// <summary>
    /// 记录集
    /// </summary>
    public T[] Records { get; set; } = [];
}

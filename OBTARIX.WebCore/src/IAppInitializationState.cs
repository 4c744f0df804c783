namespace OBTARIX.WebCore;

public interface IAppInitializationState
{
	/// <summary>
	///     数据库是否已初始化
	/// </summary>
	bool IsDatabaseInitialized { get; }

	/// <summary>
	///     初始化任务
	/// </summary>
	Task DatabaseInitializationTask { get; }

	/// <summary>
	///     标记为已初始化
	/// </summary>
	void MarkDatabaseInitialized();
}

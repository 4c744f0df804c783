using System.ComponentModel;

namespace OBTARIX.WebCore;

[Flags]
public enum DataScopeEnum
{
	/// <summary>
	/// 全部数据
	/// </summary>
	[Description("全部数据")]
	All = 1,

	/// <summary>
	/// 本部门及以下数据
	/// </summary>
	[Description("本部门及以下数据")]
	DeptChild = 2,

	/// <summary>
	/// 本部门数据
	/// </summary>
	[Description("本部门数据")]
	Dept = 4,

	/// <summary>
	/// 仅本人数据
	/// </summary>
	[Description("仅本人数据")]
	Self = 0
}

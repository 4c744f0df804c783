using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// The app's unified data layer, resolved as the same client as ISqlSugarClient.
/// </summary>
public interface IUnifiedDb : ISqlSugarClient
{
}

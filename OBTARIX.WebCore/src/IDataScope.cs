namespace OBTARIX.WebCore;

/// <summary>
/// Rows the data-scope filters narrow by their creator and the creator's organization.
/// </summary>
public interface IDataScope
{
	long? CreateUserId { get; set; }
	long? CreateOrgId { get; set; }
}

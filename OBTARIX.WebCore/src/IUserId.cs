/*
 * Exposes the creating user's nullable id and name as settable properties.
 */
namespace OBTARIX.WebCore;

public interface IUserId
{
	long? CreateUserId { get; set; }
	string CreateUserName { get; set; }
}

/*
 * Declares a generator whose NextId call returns the next long identifier.
 */
namespace OBTARIX.WebCore;

public interface ISnowflakeId
{
	long NextId(); //生成下个ID
}

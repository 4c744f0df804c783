/*
 * Extends IDistributedCache with storing a possibly null JWT access token under a data id with
 * entry options, and checking whether a token exists.
 */
using Microsoft.Extensions.Caching.Distributed;
using System.IdentityModel.Tokens.Jwt;

namespace OBTARIX.WebCore;

public interface IUnifiedCache : IDistributedCache
{
	void SetAccessToken(JwtSecurityToken? accessToken, string dataId, DistributedCacheEntryOptions cacheEntryOptions);
	bool AccessTokenExists(JwtSecurityToken? accessToken);
}

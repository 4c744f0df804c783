/*
 * Lets an implementer act asynchronously on a JWT bearer message-received context.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace OBTARIX.WebCore;

public interface IMessageReceivedContextHook
{
	Task OnMessageReceivedAsync(MessageReceivedContext context);
}

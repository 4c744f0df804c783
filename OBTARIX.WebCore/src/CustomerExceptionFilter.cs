/*
 * Turns any exception thrown from an MVC action into a 400 reply whose body is the exception
 * message, and logs that message as an error.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Scrutor;
using SqlSugar;
using System.Linq.Dynamic.Core;
using System.Runtime;

namespace OBTARIX.WebCore
{
    /// <summary>
    /// 统一处理异常和规范错误处理
    /// </summary>
    internal class CustomerExceptionFilter : IAsyncExceptionFilter, IExceptionFilter
    {
        private readonly ILogger<CustomerExceptionFilter> logger;

        public CustomerExceptionFilter(ILogger<CustomerExceptionFilter> logger)
        {
            this.logger = logger;
        }

        public void OnException(ExceptionContext context)
        {
            HandleException(context);
        }

        public Task OnExceptionAsync(ExceptionContext context)
        {
            HandleException(context);
            return Task.CompletedTask;
        }

        private void HandleException(ExceptionContext context)
        {
            // An exception already handled by an earlier filter keeps its result and is not logged
            // again; either way it is marked handled so it does not propagate further.
            if (!context.ExceptionHandled)
            {
                context.Result = new BadRequestObjectResult(context.Exception.Message);
                logger.LogError(context.Exception.Message);
            }

            context.ExceptionHandled = true;
        }
    }
}

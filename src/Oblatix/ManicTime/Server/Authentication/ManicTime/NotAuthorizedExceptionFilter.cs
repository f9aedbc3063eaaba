using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Answers a refused <see cref="AuthorizationToken.AssertAuthorized"/> with 403.
/// </summary>
public class NotAuthorizedExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Other exceptions stay unhandled and go on to the usual error handling.
        if (context.Exception is NotAuthorizedException)
        {
            context.Result = new ForbidResult();
            context.ExceptionHandled = true;
        }
    }
}

using System.Reflection;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Challenges (401) a caller that <see cref="UiRequestAuthenticationMiddleware"/> did not sign in,
/// unless the request is marked <see cref="UiRequestAccess.NoAuthentication"/>. Unknown request
/// names pass on, to be answered 404.
/// </summary>
public class UiRequestAuthorizationFilter : IEndpointFilter
{
    public async ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var httpContext = context.HttpContext;
        var requestType = httpContext.GetRouteValue("requestName") is string requestName
            ? httpContext.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName)
            : null;

        if (requestType != null
            && requestType.GetCustomAttribute<UiRequestAttribute>(false) is not { Access: UiRequestAccess.NoAuthentication }
            && httpContext.User.Identity?.IsAuthenticated != true)
        {
            return Results.Challenge();
        }

        return await next(context);
    }
}

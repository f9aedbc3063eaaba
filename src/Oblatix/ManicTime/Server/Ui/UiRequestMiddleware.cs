/*
 * Wires up UI request handling, which is posted to routes under "ui-api/requests", with an
 * authentication middleware and an authorization endpoint filter. The middleware runs on every
 * request but acts only when routing has already supplied a "requestName" route value and the path
 * lies under /ui-api/requests. In that case it resolves the name through RequestTypeCache and
 * authenticates the caller against the default authorization policy. It skips this when the type
 * is unknown or its UiRequestAttribute is missing or marked NoAuthentication.
 */
using System.Reflection;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ipc;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
    {
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }

    public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
    {
        return endpoints
            .MapRemoteRequests("ui-api/requests")
            .AddEndpointFilter<UiRequestAuthorizationFilter>();
    }
}

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        if (context.GetRouteValue("requestName") is string requestName)
        {
            if (context.Request.Path.StartsWithSegments("/ui-api/requests"))
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }
        }

        // Runs whether or not authentication took place or succeeded.
        await _next.Invoke(context);
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
        // Passing false ignores attributes inherited from base types; an unknown request name
        // yields a null type and so no attribute.
        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

        // Matches only a present attribute whose access is anything other than NoAuthentication.
        if (uiRequestAttribute is { Access: not UiRequestAccess.NoAuthentication })
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var defaultPolicy = await policyProvider.GetDefaultPolicyAsync();

            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The authentication result is not inspected; the request always continues to the next
            // step.
            await policyEvaluator.AuthenticateAsync(defaultPolicy, context);
        }
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Shared.Ipc;

public static class RemoteRequestEndpointExtensions
{
    /// <summary>
    /// POST {pattern}/{requestName}: reads the named request from the JSON body (a new one when the
    /// body is not JSON) and answers with what it returns; an unknown name answers 404.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern)
    {
        return endpoints.MapPost(pattern + "/{requestName}", async (HttpContext context, string requestName) =>
        {
            var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
            if (requestType == null)
                return Results.NotFound();

            var request = context.Request.HasJsonContentType()
                ? await context.Request.ReadFromJsonAsync(requestType, context.RequestAborted)
                : Activator.CreateInstance(requestType);
            var response = await ((IRequest)request).HandleAsync(context.RequestServices, context.RequestAborted);
            return Results.Ok(response);
        });
    }
}

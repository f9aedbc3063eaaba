namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request sent by name over ui-api/requests; it is read from the JSON body and handles itself.
/// </summary>
public interface IRequest
{
    Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken);
}

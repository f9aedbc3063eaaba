namespace Oblatix.ManicTime.Shared.Security;

/// <summary>
/// The operations granted to one signed-in user.
/// </summary>
public class AuthorizationToken
{
    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation)
    {
        return _operations.Contains(operation);
    }

    /// <summary>
    /// Throws <see cref="NotAuthorizedException"/>, which the web host answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new NotAuthorizedException(operation);
    }
}

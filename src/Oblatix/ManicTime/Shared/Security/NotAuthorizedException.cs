namespace Oblatix.ManicTime.Shared.Security;

public class NotAuthorizedException : Exception
{
    public NotAuthorizedException(Operation operation)
        : base($"Operation {operation} is not allowed.")
    {
    }
}

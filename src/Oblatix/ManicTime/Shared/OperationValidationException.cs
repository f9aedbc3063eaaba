namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation refused because its input does not allow it.
/// </summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message)
        : base(message)
    {
    }
}

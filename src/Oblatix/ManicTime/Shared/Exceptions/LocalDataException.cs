namespace Oblatix.ManicTime.Shared.Exceptions;

/// <summary>
/// The data asked for or given does not fit the data held; the message is for the user.
/// </summary>
public class LocalDataException : Exception
{
    public LocalDataException(string message)
        : base(message)
    {
    }
}

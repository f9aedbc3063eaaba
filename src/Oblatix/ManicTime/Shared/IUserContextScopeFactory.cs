namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Declares no members, so implementing it requires no code.
/// </summary>
public interface IUserContextScopeFactory
{
}

namespace Oblatix.ManicTime.Shared;

public class UserContextScopeFactory : IUserContextScopeFactory
{
}

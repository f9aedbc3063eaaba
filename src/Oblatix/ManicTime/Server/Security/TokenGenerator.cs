namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
}

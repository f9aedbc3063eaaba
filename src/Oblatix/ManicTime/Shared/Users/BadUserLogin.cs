namespace Oblatix.ManicTime.Shared.Users;

public class BadUserLogin
{
}

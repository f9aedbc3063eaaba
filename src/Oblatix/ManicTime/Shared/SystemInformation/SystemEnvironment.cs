namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemEnvironment
{
}

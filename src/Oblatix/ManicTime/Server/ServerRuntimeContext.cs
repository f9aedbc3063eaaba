namespace Oblatix.ManicTime.Server;

public class ServerRuntimeContext
{
}

using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// Marked Windows-only, so the platform analyzer flags uses from other platforms.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class WindowsActiveDirectoryApi : IActiveDirectoryApi
	{
	}
}

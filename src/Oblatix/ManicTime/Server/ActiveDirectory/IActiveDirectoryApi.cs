namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// A marker with no members, implemented by WindowsActiveDirectoryApi.
	/// </summary>
	public interface IActiveDirectoryApi
	{
	}
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
	/// <summary>
	/// Invalid comes first, so a default value reads as Invalid.
	/// </summary>
	public enum ClientValidStatus
	{
		Invalid,
		EmptyPassword,
		Valid
	}
}

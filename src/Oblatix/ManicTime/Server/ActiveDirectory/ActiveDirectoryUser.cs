using Autofac;
using System.Security.Principal;
using System.DirectoryServices;

// ReSharper disable once InconsistentNaming
namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// Represents a Windows AD user
	/// </summary>
	/// <param name="Sid">Sid</param>
	/// <param name="Name">Displayed name</param>
	/// <param name="Username">Logon name</param>
	public record ActiveDirectoryUser(string Sid, string Name, string Username);
}

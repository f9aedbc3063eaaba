using Autofac;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// Represents a Windows AD domain
	/// </summary>
	/// <param name="Name">Name</param>
	public record ActiveDirectoryDomain(string Name);
}

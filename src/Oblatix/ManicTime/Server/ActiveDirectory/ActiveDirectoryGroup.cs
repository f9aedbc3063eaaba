using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Helpers;
using Autofac;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// Represents a Windows AD group
	/// </summary>
	/// <param name="Sid">Sid</param>
	/// <param name="Name">Displayed name</param>
	/// <param name="Users">Users</param>
	public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);
}

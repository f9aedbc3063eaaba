/*
 * Registers WindowsActiveDirectoryApi as one shared IActiveDirectoryApi in Autofac only on
 * Windows. Elsewhere nothing is registered.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	public static class ActiveDirectoryConfigurationExtensions
	{
		public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
		{
			if (OperatingSystem.IsWindows())
			{
				builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
			}
			return builder;
		}
	}
}

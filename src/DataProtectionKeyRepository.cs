/*
 * Stores ASP.NET Core data protection key elements as separate .xml files in a KeyRing folder
 * under the configured data directory. StoreElement checks the friendly name, creates the folder
 * if needed and writes the bytes from CipherSetup.Write. GetAllElements reads each top-level .xml
 * file back through CipherSetup.Read. A file that cannot be read or decoded is logged, deleted and
 * left out of the result. Each call works out the folder path again from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System.IO;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class DataProtectionKeyRepository : IXmlRepository
{
	private readonly IGlobalAppSettingsSnapshot _appSettings;
	private readonly ILogger _logger;


	public DataProtectionKeyRepository(IGlobalAppSettingsSnapshot appSettings, ILoggerFactory loggerFactory)
	{
		_appSettings = appSettings;
		// Log entries are written under the ManicTimeAuthenticationModule category, not this
		// class's own.
		_logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
	}

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var dir = GetXmlDir();
		if (!dir.Exists)
		{
			// A missing folder gives an empty collection; only StoreElement creates the folder.
			return new XElement[] { };
		}
		return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
			.Select(GetElement)
			.Where(e => e != null)
			.ToArray();
	}

	public void StoreElement(XElement element, string friendlyName)
	{
		if (element == null)
		{
			throw new ArgumentNullException(nameof(element));
		}
		// Only ASCII letters, digits, '-' and '_' are accepted, so the name cannot hold separators
		// or dots. For example, "key-1a2b" passes and "../x" throws.
		if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(IsSafeNameChar))
		{
			throw new InvalidOperationException("The friendly name '" + friendlyName + "' is not a valid file name.");
		}

		var dir = GetXmlDir();

		var filePath = Path.Combine(dir.FullName, friendlyName + ".xml");
		if (!dir.Exists)
		{
			dir.Create();
		}
		// A file that already has this name is overwritten.
		File.WriteAllBytes(filePath, CipherSetup.Write(element));
		_logger.LogInformation("Keyring file '" + friendlyName + "' was saved at " + filePath);
	}

	private XElement GetElement(FileSystemInfo file)
	{
		return GetElement(file.FullName);
	}

	private XElement GetElement(string file)
	{
		try
		{
			var bytes = File.ReadAllBytes(file);
			return CipherSetup.Read(bytes);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "XML for data protection is damaged or invalid. Regenerating XML keyring. " + file);
			// The file is removed so the framework no longer sees the key and can generate a new
			// one.
			File.Delete(file);
			return null;
		}
	}

	private DirectoryInfo GetXmlDir()
	{
		return new DirectoryInfo(Path.Combine(_appSettings.DataDir(), "KeyRing"));
	}

	private static bool IsSafeNameChar(char c)
	{
		return c >= '0' && c <= '9' ||
			c >= 'a' && c <= 'z' ||
			c >= 'A' && c <= 'Z' ||
			c == '-' ||
			c == '_';
	}
}

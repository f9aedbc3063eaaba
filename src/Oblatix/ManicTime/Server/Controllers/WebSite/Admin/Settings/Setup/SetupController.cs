using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
	[Route("ui-api/setup")]
	public class SetupController : Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IUserDatabase _userDatabase;
		private readonly ILogger<SetupController> _logger;

		public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
			_userDatabase = userDatabase;
			_logger = logger;
		}

		[Authorize]
		[HttpGet("")]
		public DeploymentFileDto Get()
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administrator);
			var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
			deploymentContent.NormalizeSerializedServerUrl(true);
			return deploymentContent;
		}

		[Authorize]
		[HttpGet("checkUser")]
		public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken) // client setup validation
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administrator);
			try
			{
				if (string.IsNullOrEmpty(clientUsername))
				{
					return ClientValidStatus.Invalid;
				}

				var settings = _globalAppSettings.GetSnapshot();
				if (settings.AuthenticationType() == ManicTimeInternalIdentityNames.AuthenticationTypeManicTime)
				{
					// The username is lowercased before lookup, so "Alice" and "alice" query the
					// same key.
					var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(ManicTimeInternalIdentityNames.AuthenticationTypeManicTime, clientUsername.ToLower()),
																				cancellationToken);
					if (users.Length == 0)
					{
						return ClientValidStatus.Invalid;
					}

					// One user with a null LockSecret gives Valid, and none gives EmptyPassword.
					// Two such users make SingleOrDefault throw, which the catch turns into
					// Invalid. The password is never checked on this path.
					var userWithoutLockSecret = users.SingleOrDefault(a => a.LockSecret == null);
					return userWithoutLockSecret == null ? ClientValidStatus.EmptyPassword : ClientValidStatus.Valid;
				}

				// For example, "CORP\jane" splits into two parts and proceeds, while "jane" or
				// "CORP\a\b" yields one or three parts and is Invalid.
				var domainAndUser = clientUsername.Split('\\');
				if (domainAndUser.Length != 2)
				{
					return ClientValidStatus.Invalid;
				}

				// Without updateClientPassword, the supplied password is ignored and the one
				// stored in the deployment settings, possibly null, is tested instead.
				if (!updateClientPassword)
				{
					var content = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
					content.NormalizeSerializedServerUrl(false);

					clientPassword = content?.Server?.Password;
				}

				return CheckWindowsUser(domainAndUser[0], domainAndUser[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error checking user {user}", clientUsername);
				return ClientValidStatus.Invalid;
			}
		}

		[Authorize]
		[HttpPost("")]
		public object Post(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administrator);
			Response.ContentType = MediaTypes.ApplicationJson;
			Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
			var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
			// ??= stores the new server object on deploymentContent, so the URL default set below
			// ends up in the serialized output.
			var client = deploymentContent.Server ??= new ClientSettingsServerDto();
			client.Url ??= $"{Request.Scheme}://{Request.Host}";

			deploymentContent._override = "forbid";

			// Indented camelCase JSON with nulls omitted, so unset settings do not appear in the
			// downloaded file.
			return Json(deploymentContent, new JsonSerializerSettings()
			{
				Formatting = Newtonsoft.Json.Formatting.Indented,
				NullValueHandling = NullValueHandling.Ignore,
				ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
			});
		}

		[SupportedOSPlatform("windows")]
		private bool CheckWindowsUser(string domain, string user, string password)
		{
			// A domain equal to this machine's name, ignoring case, is validated against local
			// accounts, and any other is validated against the domain. Errors are logged and count
			// as invalid.
			var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
			try
			{
				using var pc = new PrincipalContext(contextType, domain);
				return pc.ValidateCredentials(user, password);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error checking Windows user {user}", user);
				return false;
			}
		}
	}
}

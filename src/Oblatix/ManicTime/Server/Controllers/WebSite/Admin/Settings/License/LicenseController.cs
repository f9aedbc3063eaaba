/*
 * Serves the admin license endpoints under ui-api/license: reading the stored license, checking a
 * name and key without saving them, and saving a license or switching to trial. Each action first
 * checks the caller's token for admin rights. The two GET actions return null or an empty result
 * when that check fails, while POST asserts and so fails the request. Reading goes through
 * LicenseService, checking through LicenseDataProvider and saving through LicenseWriter, all
 * resolved from the service provider when the controller is built.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Microsoft.AspNetCore.Mvc.Route("ui-api/license")]
public class LicenseController : Microsoft.AspNetCore.Mvc.Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseService _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize, Microsoft.AspNetCore.Mvc.HttpGet]
    public LicenseViewModel Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Admin))
            return null;

        var license = _licenseReader.GetLicenseStatus();
        if (license == null)
            return null;

        // A token whose Kind equals its default value is reported as a trial, with only the seat
        // count filled in.
        if (license.Token.Kind == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Details.Seats
            };
        }
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Token.Key,
            LicenseKey = license.Token.Code,
            FreeUpgradeExpirationDate = license.Details.ExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Details.Seats,
            LicenseKeyHash = license.Details.Description
        };
    }

    [Authorize, Microsoft.AspNetCore.Mvc.HttpGet, Microsoft.AspNetCore.Mvc.Route("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Admin))
            return LicenseCheckResult.Null;

        try
        {
            // Name and key are trimmed before the lookup, so stray spaces pasted with a key don't
            // make it fail; null inputs pass through as null.
            LicenseDetails licenseCheckResult = _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
            // Null details mean the name and key were not recognised.
            return licenseCheckResult == null
                ? LicenseCheckResult.InvalidLicenseKey
                : licenseCheckResult.IsActive
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(
                        null,
                        licenseCheckResult.ExpirationDate?.ToDateTime(TimeOnly.MinValue),
                        licenseCheckResult.Seats);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // This exception is turned into its own result code so the UI can show a specific
            // message instead of getting an error response.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize, Microsoft.AspNetCore.Mvc.HttpPost]
    public async Task Post([Microsoft.AspNetCore.Mvc.FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

        LicenseToken parameters;
        // A LicenseType other than license or trial returns without writing, leaving the stored
        // license unchanged.
        switch (viewModel.LicenseType)
        {
            case "license":
                parameters = LicenseToken.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                // Trial is stored as the empty token.
                parameters = LicenseToken.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter.WriteLicenseAsync(parameters, cancellationToken).ConfigureAwait(false);
    }
}

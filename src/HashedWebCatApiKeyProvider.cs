using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
	private readonly LicenseService _licenseService;
	private readonly ApiKeyDeriver _apiKeyDeriver;
	private readonly HashAlgorithm _hashAlgorithm = MD5.Create();
	
	public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
	{
		_licenseService = serviceProvider.GetRequiredService<LicenseService>();
		_apiKeyDeriver = serviceProvider.GetRequiredService<ApiKeyDeriver>();
	}

	/// <summary>
	/// Returns null when there is no licence status or it has expired. Without a licence, a key
	/// derived from stored documents is used instead.
	/// </summary>
	public async Task<string> GetApiKeyAsync()
	{
		var accountSettings = _licenseService.GetLicenseStatus();
		
		if (accountSettings == null || accountSettings.Status.IsExpired)
		{
			return null;
		}

		if (accountSettings.License.Type == LicenseType.None)
		{
			return await _apiKeyDeriver.ComputeKeyAsync();
		}

		// Key is the Base64 of the MD5 hash of the UTF-8 licence key, so the same licence always
		// yields the same key.
		return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(accountSettings.License.Key)));
	}
}

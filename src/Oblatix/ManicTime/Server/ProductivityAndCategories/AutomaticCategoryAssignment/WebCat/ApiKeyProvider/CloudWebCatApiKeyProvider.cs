using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider
{
	public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
	{
		private readonly GlobalAppSettings _appSettings;
		private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
		private readonly IDisposable _appSettingsSubscription;
		private string _apiKey;
		private readonly object _syncRoot = new object();
		private bool _refreshApiKey = true;
	
		public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
		{
			_appSettings = appSettings;
			_logger = logger;
		
			_appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
		}
	
		/// <summary>
		/// Reads the setting only after a change notification or on the first call, and caches it.
		/// The lock keeps a concurrent settings change from being lost between read and flag reset.
		/// </summary>
		public Task<string> GetApiKeyAsync()
		{
			lock (_syncRoot)
			{
				if (_refreshApiKey)
				{
					var previousApiKey = _apiKey;
				
					_apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
				
					if (_apiKey != previousApiKey)
					{
						// Logs only when the value differs from the last read, so repeated
						// refreshes with the same key stay quiet.
						_logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
					}
				
					_refreshApiKey = false;
				}
			
				return Task.FromResult(_apiKey);
			}
		}

		public void Dispose()
		{
			_appSettingsSubscription.Dispose();
		}

		/// <summary>
		/// Only marks the cache stale; the new value is read lazily on the next request.
		/// </summary>
		private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
		{
			lock (_syncRoot)
			{
				_refreshApiKey = true;
			}
		}
	}
}

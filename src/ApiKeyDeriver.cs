using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class ApiKeyDeriver
{
	private readonly DocumentDatabase _documentDatabase;
	private string _apiKey;
	private bool _isComputed;
	private string _secret;

	public ApiKeyDeriver(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
		InitializeSecret();
	}
	
	private void InitializeSecret()
	{
		_secret = $"xxx-{$"123654789"}-xxx";
	}
	
	/// <summary>
	/// Computes once and caches the result, including a null result when no documents exist.
	/// Unsynchronised, so concurrent first calls may each query the database.
	/// </summary>
	public async Task<string> ComputeKeyAsync()
	{
		if (_isComputed)
		{
			return _apiKey;
		}

		var documents = await _documentDatabase.GetMetadataAsync($"xxx-xxx", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);

		// Uses the earliest UpdatedUtcTime among all documents; an empty set gives null.
		var firstUpdatedUtcTime = documents.MinBy(d => d.UpdatedUtcTime)?.UpdatedUtcTime;
		var firstUpdatedDate = firstUpdatedUtcTime.HasValue ? DateOnly.FromDateTime(firstUpdatedUtcTime.Value) : (DateOnly?)null;

		if (!firstUpdatedDate.HasValue)
		{
			_apiKey = null;
		}
		else
		{
			// DayNumber counts days since 0001-01-01; BitConverter gives its four bytes in machine
			// byte order.
			var dateBytes = BitConverter.GetBytes(firstUpdatedDate.Value.DayNumber);
			_apiKey = ComputeSignature(dateBytes);
		}

		_isComputed = true;

		return _apiKey;
	}

	/// <summary>
	/// Output is the Base64 of the input, a fixed separator, then the Base64 of its HMAC-SHA256
	/// under the secret, so the date can be read back and checked.
	/// </summary>
	private string ComputeSignature(byte[] data)
	{
		using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
		var hashBytes = hmac.ComputeHash(data);

		return Convert.ToBase64String(data) + $"-xxx-" + Convert.ToBase64String(hashBytes);
	}
}

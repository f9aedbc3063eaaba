using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider
{
	/// <summary>
	/// Supplies the key for the automatic web-site categorisation service.
	/// </summary>
	public interface IWebCatApiKeyProvider
	{
		Task<string> GetApiKeyAsync();
	}
}

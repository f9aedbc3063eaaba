namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file given to trackers (downloaded from ui-api/setup).
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    public string _override { get; set; }

    /// <summary>
    /// Trims the server URL (and its trailing '/' when asked); a blank URL becomes null.
    /// </summary>
    public void NormalizeSerializedServerUrl(bool removeTrailingSlash)
    {
        if (Server?.Url == null)
            return;
        var url = Server.Url.Trim();
        if (removeTrailingSlash)
            url = url.TrimEnd('/');
        Server.Url = url.Length == 0 ? null : url;
    }
}

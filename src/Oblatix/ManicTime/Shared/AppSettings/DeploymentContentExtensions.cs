using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class DeploymentContentExtensions
{
    /// <summary>
    /// The tracker deployment file kept under the key "deploymentContent"; null when none was saved.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DeploymentFileDto>("deploymentContent");
    }
}

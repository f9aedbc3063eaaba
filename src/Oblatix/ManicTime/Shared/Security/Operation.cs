namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    Admin,
    Administrator,
    EditScreenshotSettings,
    UseTagging,
    ViewAllUsers
}

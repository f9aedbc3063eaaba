namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A user's own work time.
/// </summary>
public class CustomWorkTimeSettings
{
    public int UserId { get; set; }
}

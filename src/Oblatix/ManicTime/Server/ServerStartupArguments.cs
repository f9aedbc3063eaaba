namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command line: --data, --urls, --admin, --admin-password.
/// </summary>
public class ServerStartupArguments
{
    public string DataDir { get; set; } = "./data";

    public string Url { get; set; } = "http://127.0.0.1:5000";

    /// <summary>
    /// The first administrator, created when the user store holds no account.
    /// </summary>
    public string AdminUsername { get; set; }

    public string AdminPassword { get; set; }
}

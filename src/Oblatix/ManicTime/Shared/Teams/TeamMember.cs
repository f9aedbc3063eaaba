namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A null EnvironmentId is a membership of the user as a whole, not of one of their environments.
/// </summary>
public class TeamMember
{
    public int UserId { get; set; }
    public string EnvironmentId { get; set; }
}

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams are equal when their ids are, so a team read twice groups as one.
/// </summary>
public class Team
{
    public int Id { get; set; }
    public List<TeamMember> Members { get; set; } = new();

    public override bool Equals(object obj)
    {
        return obj is Team other && other.Id == Id;
    }

    public override int GetHashCode()
    {
        return Id;
    }
}

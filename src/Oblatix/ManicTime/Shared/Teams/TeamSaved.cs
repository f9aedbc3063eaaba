namespace Oblatix.ManicTime.Shared.Teams;

public class TeamSaved
{
}
